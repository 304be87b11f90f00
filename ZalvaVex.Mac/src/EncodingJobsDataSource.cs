/*
 * Feeds the export jobs table from a list of job view models. The data source reports how many
 * rows there are, and the delegate builds a new view for each cell on every call. Both classes
 * keep the very list reference passed to them, so adding or removing jobs in that list changes
 * what the table shows at its next reload. Neither class reloads the table itself.
 */
using System;
using System.Collections.Generic;
using AppKit;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Mac
{
    /// <summary>
    /// The export jobs table: one row a job.
    /// </summary>
    public class EncodingJobsDataSource : NSTableViewDataSource
    {
        readonly List<EncodingJobViewModel> Jobs;

        public EncodingJobsDataSource(List<EncodingJobViewModel> jobs)
        {
            Jobs = jobs;
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return Jobs.Count;
        }
    }

    /// <summary>
    /// A job's row: its title and status, its progress, and a button that cancels or removes it.
    /// </summary>
    public class EncodingJobsDelegate : NSTableViewDelegate
    {
        readonly List<EncodingJobViewModel> Jobs;

        public EncodingJobsDelegate(List<EncodingJobViewModel> jobs)
        {
            Jobs = jobs;
        }

        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // The row indexes the shared list directly, so the list must still hold that row when
            // the table asks for it.
            var job = Jobs[(int)row];
            switch (tableColumn.Identifier)
            {
                case "PercentDone":
                    // A MaxValue of 1 makes PercentDone a fraction: 0.5 shows the bar half filled.
                    return new NSProgressIndicator { Indeterminate = false, MaxValue = 1, DoubleValue = job.PercentDone };
                case "ButtonText":
                    var button = new NSButton { Title = job.ButtonText };
                    // The button calls Cancel on its job whatever its title says.
                    button.Activated += (sender, e) => job.Cancel();
                    return button;
                default:
                    return new NSTextField
                    {
                        Editable = false,
                        Bordered = false,
                        StringValue = tableColumn.Identifier == "StatusTitle" ? job.StatusTitle : job.StatusBody
                    };
            }
        }
    }
}

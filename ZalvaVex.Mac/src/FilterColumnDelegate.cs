/*
 * Builds the cells of a column filter list, a checkbox column and a value column, and keeps the
 * ViewController's FilterColumnCriteria list in step with which values are checked. The criteria
 * are synced both while rows are drawn and when a checkbox is clicked. A click keeps the special
 * entries "(All)", "(Empty)" and "(Not Empty)" exclusive of the other values. It then reloads the
 * table so the checkboxes redraw from the updated IsChecked flags.
 */
using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using NLog;
using ObjCRuntime;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac
{
    public class FilterColumnDelegate : NSTableViewDelegate
    {
        private const string CellIdentifier = "PlayCell";
        FilterColumnDataSource DataSource;
        ViewController ViewController;
        NSTableView TableView;
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public string CurrentColumn;
        public FilterColumnDelegate(ViewController viewController, FilterColumnDataSource dataSource)
        {
            DataSource = dataSource;
            ViewController = viewController;

        }
        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            try
            {
                if (TableView == null)
                {
                    TableView = tableView;
                }

                if (tableColumn.Identifier == "CheckColumn")
                {
                    var button = tableView.MakeView(CellIdentifier, this) as NSButton;

                    if (button == null)
                    {
                        button = new NSButton();
                        button.Alignment = NSTextAlignment.Center;
                        button.SetButtonType(NSButtonType.Switch);

                    }
                    // The checkbox title carries its row index so the click handler can find the
                    // matching FilterColumnData again; target, action and title are set on both
                    // new and reused buttons.
                    button.Target = this;
                    button.Action = new Selector("onFilterCheckBoxClicked:");
                    button.Title = row.ToString();
                    // Drawing a row also updates the criteria: a checked value is added when no
                    // entry with the same Value exists, and an unchecked one is removed, so the
                    // list follows IsChecked whenever rows are redrawn.
                    if (DataSource.Data[(int)row].IsChecked)
                    {
                        button.State = NSCellStateValue.On;

                        if (!ViewController.FilterColumnCriteria.Any(x => x.Value == DataSource.Data[(int)row].Value))
                        {
                            ViewController.FilterColumnCriteria.Add(DataSource.Data[(int)row]);
                        }
                    }
                    else
                    {
                        button.State = NSCellStateValue.Off;
                        if (ViewController.FilterColumnCriteria.Any(x => x.Value == DataSource.Data[(int)row].Value))
                        {
                            ViewController.FilterColumnCriteria.Remove(DataSource.Data[(int)row]);
                        }
                    }
                    return button;
                }
                else
                {
                    var textView = tableView.MakeView(CellIdentifier, this) as NSTextField;
                    if (textView == null)
                    {
                        textView = new NSTextField();
                        textView.Identifier = CellIdentifier;
                        textView.BackgroundColor = NSColor.Clear;
                        textView.Bordered = false;
                        textView.Selectable = false;
                        textView.Editable = false;
                    }

                    // A null Data list shows an empty string instead of being indexed.
                    textView.StringValue = DataSource.Data == null ? "" : DataSource.Data[(int)row].Value;

                    return textView;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown to the table view.
                Logger.Error(ex);
                throw;
            }
        }
        [Action("onFilterCheckBoxClicked:")]
        public void FilterCheckBoxClicked(NSObject sender)
        {
            NSButton button = (NSButton)sender;
            // Recovers the row from the title set in GetViewForItem.
            var row = Convert.ToInt32(button.Title);
            var data = DataSource.Data[row];
            if (button.State == NSCellStateValue.On)
            {
                data.IsChecked = true;

                // Checking a special entry unchecks every other row and drops its value from the
                // criteria; checking "(Empty)", for example, clears "(All)", "(Not Empty)" and
                // every ordinary value.
                if (data.Value == "(All)" || data.Value == "(Empty)" || data.Value == "(Not Empty)")
                {
                    foreach (var x in DataSource.Data)
                    {
                        if (x.Value != data.Value)
                        {
                            x.IsChecked = false;
                            var itemtoremove = ViewController.FilterColumnCriteria.FirstOrDefault(xx => xx.Value == x.Value);
                            if (itemtoremove != null)
                            {
                                ViewController.FilterColumnCriteria.Remove(itemtoremove);
                            }

                        }
                    }
                }
                else
                {
                    // Checking an ordinary value unchecks the special entries, which this loop
                    // expects in the first rows; it scans at most three rows and stops at the
                    // first non-special value. With rows "(All)", "(Empty)", "Red", checking "Red"
                    // clears rows 0 and 1 and breaks at row 2.
                    for (int i = 0; i < 3; i++)
                    {
                        if (!new string[] { "(All)", "(Empty)", "(Not Empty)" }.Contains(DataSource.Data[i].Value))
                        {
                            break;
                        }
                        else
                        {
                            DataSource.Data[i].IsChecked = false;
                            var itemtoremove = ViewController.FilterColumnCriteria.FirstOrDefault(xx => xx.Value == DataSource.Data[i].Value);
                            if (itemtoremove != null)
                            {
                                ViewController.FilterColumnCriteria.Remove(itemtoremove);
                            }
                        }
                    }
                }
                // Reloads the table so the checkboxes cleared above redraw unchecked; the check
                // below adds the clicked value only if no entry with the same Value is already
                // present.
                DataSource.ReloadData();

                if (ViewController.FilterColumnCriteria.FirstOrDefault(x => x.Value == data.Value) == null)
                {
                    ViewController.FilterColumnCriteria.Add(data);
                }
            }
            else if (button.State == NSCellStateValue.Off)
            {
                // Unchecking removes the first criteria entry whose Value matches.
                data.IsChecked = false;

                var itemtoremove = ViewController.FilterColumnCriteria.FirstOrDefault(x => x.Value == data.Value);
                if (itemtoremove != null)
                {
                    ViewController.FilterColumnCriteria.Remove(itemtoremove);
                }

            }

        }
        public override void SelectionDidChange(NSNotification notification)
        {

        }
    }
}

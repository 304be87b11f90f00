/*
 * Supplies read-only text cells for a table listing FieldsDataSource fields by name, the same way
 * FieldsDelegate does but without widening columns or handling selection changes.
 */
using System;
using AppKit;
using Foundation;
using NLog;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Events;

namespace ZalvaVex.Mac
{
    public class MergeFieldDelegate : NSTableViewDelegate
    {
        private const string CellIdentifier = "FieldCell";
        FieldsDataSource DataSource;
        public event EventHandler<FieldChangedEventArgs> SelectedFieldChanged;
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public MergeFieldDelegate(FieldsDataSource datasource)
        {
            DataSource = datasource;
        }
        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            var view = tableView.MakeView(CellIdentifier, this) as NSTextField;
            if (view == null)
            {
                view = new NSTextField();
                view.Identifier = CellIdentifier;
                view.BackgroundColor = NSColor.Clear;
                view.Bordered = false;
                view.Selectable = false;
                view.Editable = false;
            }

            // Only the FieldName column gets its text set; cells for other columns are returned
            // without assigning text.
            if (tableColumn.Identifier == "FieldName")
            {
                view.StringValue = DataSource.Fields[Convert.ToInt32(row)].FieldName;
            }

            return view;
        }
    }
}

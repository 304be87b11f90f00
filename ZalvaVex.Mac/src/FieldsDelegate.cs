/*
 * Supplies the cells for a table listing FieldsDataSource fields and turns selection changes into
 * SelectedFieldChanged events carrying the chosen field's name and type. Rows are read by index
 * from the shared data source, so it must already hold the list the table is showing.
 */
using AppKit;
using Foundation;
using System;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Events;
using NLog;
using CoreGraphics;
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Mac
{
    public class FieldsDelegate : NSTableViewDelegate
    {
        private const string CellIdentifier = "FieldCell";
        FieldsDataSource DataSource;
        private FieldsViewController MainController;
        public event EventHandler<FieldChangedEventArgs> SelectedFieldChanged;
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public FieldsDelegate(FieldsDataSource datasource, FieldsViewController mainView)
        {
            DataSource = datasource;
            MainController = mainView;
        }
        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Reuses a cell registered under the FieldCell identifier when the table has one;
            // otherwise it builds a borderless, non-editable label and tags it with that
            // identifier so later calls can reuse it.
            var view = tableView.MakeView(FieldsDelegate.CellIdentifier, this) as NSTextField;
            if (view == null)
            {
                view = new NSTextField();
                view.Identifier = FieldsDelegate.CellIdentifier;
                view.BackgroundColor = NSColor.Clear;
                view.Bordered = false;
                view.Selectable = false;
                view.Editable = false;
            }

            if (tableColumn.Identifier == "FieldName")
            {
                view.StringValue = DataSource.Fields[Convert.ToInt32(row)].FieldName;
            }

            // Widens the column to fit the text plus 8 points of padding; a 100-point column
            // holding text 120 points wide becomes 128, and the column is never shrunk here.
            if (tableColumn.Width < view.AttributedStringValue.Size.Width)
            {
                tableColumn.Width = view.AttributedStringValue.Size.Width + 8;
            }

            return view;
        }

        public override void SelectionDidChange(NSNotification notification)
        {
            try
            {
                NSTableView table = (NSTableView)notification.Object;

                // With no selection the event still fires, with a null name and String as the
                // type, so listeners can clear their state.
                if (table.SelectedRowCount == 0)
                {
                    SelectedFieldChanged?.Invoke(this, new FieldChangedEventArgs(null, UnboundColumnType.String));

                    return;
                }
                else
                {
                    string selectedfieldname = DataSource.Fields[Convert.ToInt32(table.SelectedRow)].FieldName;
                    UnboundColumnType selectedfieldtype = DataSource.Fields[Convert.ToInt32(table.SelectedRow)].FieldType;

                    SelectedFieldChanged?.Invoke(this, new FieldChangedEventArgs(selectedfieldname, selectedfieldtype));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so an exception here never leaves the
                // selection callback.
                Logger.Error(ex);
            }

        }

    }
}

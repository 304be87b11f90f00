/*
 * Lets the user reorder a list of angle names in a sheet and reports accept or cancel to the
 * presenter. The controller is its own table data source and delegate, and table rows map
 * one-to-one to the Angles list. The up and down buttons move the selected entry within that list,
 * reload the table and reselect the moved row. Callers read the new order from Angles after
 * SheetAccepted. LoadData may run before or after the view exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;

namespace ZalvaVex.Mac
{
    [Register("SortAnglesViewController")]
    public class SortAnglesViewController : NSViewController, INSTableViewDataSource, INSTableViewDelegate
    {

        public SortAnglesViewController(IntPtr handle) : base(handle)
        {

        }

        public System.EventHandler SheetAccepted;
        public System.EventHandler SheetCanceled;

        /// <summary>
        /// Reuse identifier given to every cell created here, so MakeView can hand back earlier
        /// cells.
        /// </summary>
        private const string CellIdentifier = "AngleCell";

        /// <summary>
        /// Row i of the table shows Angles[i]. The move buttons reorder this list in place.
        /// </summary>
        public List<string> Angles { get; set; }

        public NSViewController Presentor { get; set; }

        [Outlet]
        private NSTableView AnglesTableView { get; set; }

        [Outlet]
        private NSButton DownButtonOutlet { get; set; }

        [Outlet]
        private NSButton UpButtonOutlet { get; set; }

        public void LoadData(IEnumerable<string> angles)
        {
            // The input is copied into a new list, so later moves don't reorder the caller's
            // sequence.
            Angles = angles.ToList();

            // Before the view is loaded the outlet is null. In that case the table picks up the
            // data when it first asks for its row count.
            if (AnglesTableView != null)
            {
                AnglesTableView.ReloadData();
            }
        }

        public override void ViewWillAppear()
        {
            // The wiring is repeated on each appearance, which happens after the outlets are
            // connected.
            AnglesTableView.Delegate = this;
            AnglesTableView.DataSource = this;
        }

        [Export("tableView:viewForTableColumn:row:")]
        public NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // A reused cell keeps its earlier setup; only a newly created cell is configured as a
            // plain, non-editable label.
            NSTextField cellView = (NSTextField)tableView.MakeView(CellIdentifier, this);

            if (cellView == null)
            {
                cellView = new NSTextField();
                cellView.Identifier = CellIdentifier;
                cellView.BackgroundColor = NSColor.Clear;
                cellView.Bordered = false;
                cellView.Selectable = false;
                cellView.Editable = false;
            }

            // Only the AngleName column is filled; any other column gets the cell unchanged.
            if (tableColumn.Identifier == "AngleName")
            {
                cellView.StringValue = Angles[Convert.ToInt32(row)];

            }

            // The column widens to fit the text plus 8 points but never shrinks. For example, a
            // 120-point string in a 100-point column sets the width to 128.
            if (tableColumn.Width < cellView.AttributedStringValue.Size.Width)
            {
                tableColumn.Width = cellView.AttributedStringValue.Size.Width + 8;
            }

            return cellView;
        }

        [Export("numberOfRowsInTableView:")]
        public nint GetRowCount(NSTableView tableView)
        {
            // Angles must be set before the table asks for rows, or this throws on the null list.
            return Angles.Count;
        }

        [Export("tableViewSelectionDidChange:")]
        public void SelectionDidChange(NSNotification notification)
        {
            // Both move buttons follow the selection. The limits at the first and last row are
            // handled inside the actions.
            if (AnglesTableView.SelectedRowCount > 0)
            {
                DownButtonOutlet.Enabled = true;
                UpButtonOutlet.Enabled = true;
            }
            else
            {
                DownButtonOutlet.Enabled = false;
                UpButtonOutlet.Enabled = false;
            }
        }

        [Action("DownButtonAction:")]
        void DownButtonAction(NSObject sender)
        {
            try
            {
                // With no selection SelectedRow is -1, so the list lookup throws and the catch
                // turns the click into a no-op.
                int rowIndex = Convert.ToInt32(AnglesTableView.SelectedRow);
                string angleName = Angles[rowIndex];

                // The move happens only when a row exists below. For example, in [A, B, C] with B
                // selected, B is removed and reinserted at index 2, giving [A, C, B] with row 2
                // selected.
                if (rowIndex > -1 && AnglesTableView.SelectedRow + 1 < Angles.Count)
                {
                    Angles.RemoveAt(rowIndex);
                    Angles.Insert(rowIndex + 1, angleName);
                    AnglesTableView.ReloadData();
                    AnglesTableView.SelectRow(rowIndex + 1, false);
                }

            }
            catch
            {
                // ignore
            }
        }

        [Action("UpButtonAction:")]
        void UpButtonAction(NSObject sender)
        {
            try
            {
                int rowIndex = Convert.ToInt32(AnglesTableView.SelectedRow);
                string angleName = Angles[rowIndex];

                // Mirror of the down move: the entry moves to index rowIndex - 1, and the top row
                // stays where it is.
                if (rowIndex > -1 && AnglesTableView.SelectedRow - 1 >= 0)
                {
                    Angles.RemoveAt(rowIndex);
                    Angles.Insert(rowIndex - 1, angleName);
                    AnglesTableView.ReloadData();
                    AnglesTableView.SelectRow(rowIndex - 1 , false);
                }
                
            }
            catch
            {
                // ignore
            }
        }

        [Action("OkButtonAction:")]
        void OkButtonAction(NSObject sender)
        {
            RaiseSheetAccepted();
            Presentor.DismissViewController(this);
        }

        [Action("CancelButtonAction:")]
        void CancelButtonAction(NSObject sender)
        {
            RaiseSheetCanceled();
            Presentor.DismissViewController(this);
        }

        internal void RaiseSheetAccepted()
        {
            SheetAccepted?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseSheetCanceled()
        {
            SheetCanceled?.Invoke(this, EventArgs.Empty);
        }

        void ReleaseDesignerOutlets()
        {
            if (AnglesTableView != null)
            {
                AnglesTableView.Dispose();
                AnglesTableView = null;
            }

            if (UpButtonOutlet != null)
            {
                UpButtonOutlet.Dispose();
                UpButtonOutlet = null;
            }

            if (DownButtonOutlet != null)
            {
                DownButtonOutlet.Dispose();
                DownButtonOutlet = null;
            }
        }

    }
}

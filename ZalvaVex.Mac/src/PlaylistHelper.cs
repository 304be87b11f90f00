/*
 * Table and header view subclasses for the playlist table. The table view's empty KeyDown keeps
 * key presses from reaching the base table handling. The header view builds its context menu per
 * click. It returns no menu when there are no plays, when the PlaylistMenuDelegate says it cannot
 * open, or for the first two columns. Otherwise it records the clicked column on the delegate and
 * enables menu items by position from the column, the sort, the filter state and whether the
 * column can be filtered.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using System;
using ZalvaVex.Mac.Events;
using Timer = System.Timers.Timer;

namespace ZalvaVex.Mac
{
    [Register("TempoTableView")]
    public class TempoTableView :NSTableView
    {
        public TempoTableView(IntPtr handle) : base(handle)
        {
        }

        public override void KeyDown(NSEvent theEvent)
        {
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
    [Register("TempoTableHeaderView")]
    public class TempoTableHeaderView : NSTableHeaderView
    {
        public TempoTableHeaderView(IntPtr handle) : base(handle)
        {
        }

        public override NSMenu MenuForEvent(NSEvent theEvent)
        {
            try
            {
                var menu = base.MenuForEvent(theEvent);

                // Returning null shows no menu; this line also relies on the menu's delegate being
                // a PlaylistMenuDelegate.
                if (((PlaylistDataSource)TableView.DataSource).AllPlays.Count < 1 || !(menu.Delegate as PlaylistMenuDelegate).CanOpenMenu)
                {
                    return null;
                }

                var clickedcolumn = GetColumn(ConvertPointFromView(theEvent.LocationInWindow, null));

                // GetColumn gives -1 when the point hits no column, so this check also covers
                // clicks outside every column.
                if (clickedcolumn <= 1)
                {
                    return null;
                }

                (menu.Delegate as PlaylistMenuDelegate).ClickedColumn = clickedcolumn;

                var column = TableView.TableColumns()[(long)clickedcolumn] as Mac.Models.MacTempoColumn;

                // Menu items are addressed by fixed position, so reordering the menu's items
                // changes which item each check toggles.
                if (column.MarkUndefined)
                {
                    menu.Items[7].Enabled = true;
                }
                else
                {
                    menu.Items[7].Enabled = false;
                }

                if (TableView.SortDescriptors.Length == 0)
                {
                    menu.Items[2].Enabled = false;
                }
                else
                {
                    menu.Items[2].Enabled = true;
                }

                var dataSource = TableView.DataSource as PlaylistDataSource;

                if (dataSource.IsDataFiltered)
                {
                    menu.Items[5].Enabled = true;
                }
                else
                {
                    menu.Items[5].Enabled = false;
                }

                if (dataSource.CanFilterColumn(column.Title))
                {
                    // Before the menu is returned, a LoadFilterData message naming the column is
                    // sent to the main view controller.
                    TempoMessenger.SendNotification(this, new Message(Command.LoadFilterData, column.Title), "mainviewcontroller");

                    menu.Items[4].Enabled = true;
                }
                else
                {
                    menu.Items[4].Enabled = false;
                }

                return menu;
            }
            catch (Exception ex)
            {
                // Any failure is logged and no menu is shown.
                NLogger.Logger.Error(ex);
                return null;
            }
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}

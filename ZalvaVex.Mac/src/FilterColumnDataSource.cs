/*
 * Holds the checkbox rows of a column filter list and lets code outside the table ask it to
 * redraw.
 */
using System;
using AppKit;
using Foundation;
using System.Collections.Generic;

namespace ZalvaVex.Mac
{
    public class FilterColumnDataSource : NSTableViewDataSource
    {
        private NSTableView TableView;
        public List<FilterColumnData> Data { get; set; } = new List<FilterColumnData>();
        public FilterColumnDataSource()
        {
        }
        public override nint GetRowCount(NSTableView tableView)
        {
            // The table view is captured on its first row-count request; until then ReloadData has
            // no table to refresh and does nothing.
            if (TableView == null)
            {
                TableView = tableView;
            }
            return Data.Count;
        }
        public void ReloadData()
        {
            if (TableView != null)
            {
                TableView.ReloadData();
            }
            
        }
    }

    /// <summary>
    /// One filter entry: the displayed value and whether its checkbox is on.
    /// </summary>
    public class FilterColumnData
    {
        public bool IsChecked { get; set; }
        public string Value { get; set; }
    }
}

/*
 * Backs a table view with an in-memory list of TempoColumn fields; the row count is the list
 * length, and callers fill Fields directly.
 */
using AppKit;
using NLog;
using System;
using System.Collections.Generic;
using ZalvaVex.Core;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac
{
    public class FieldsDataSource : NSTableViewDataSource
    {
        public List<TempoColumn> Fields = new List<TempoColumn>();

        public override nint GetRowCount(NSTableView tableView)
        {
            return Fields.Count;
        }

        /// <summary>
        /// Uses List.IndexOf, so the match is by Equals and the result is -1 when the field is not
        /// in the list.
        /// </summary>
        public int GetRowIndex(TempoColumn field)
        {
            return Fields.IndexOf(field);
        }

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}

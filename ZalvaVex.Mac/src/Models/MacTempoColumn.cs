/*
 * A table column whose identifier and title are both the given name. It also carries a data type,
 * an undefined-marking flag, and sorted and filtered flags that start false.
 */
using AppKit;
using Foundation;
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Mac.Models
{
    public class MacTempoColumn : NSTableColumn
    {
        public UnboundColumnType ColumnDataType { get; set; }
        public bool MarkUndefined { get; set; }
        public bool IsSorted { get; set; } = false;
        public bool IsFiltered { get; set; } = false;


        public MacTempoColumn(string name, UnboundColumnType dataType, bool markUndefined)
        {
            Identifier = name;
            Title = name;
            ColumnDataType = dataType;
            MarkUndefined = markUndefined;

            // Header clicks sort by the key equal to the column name, starting in ascending order.
            SortDescriptorPrototype = new NSSortDescriptor(name, true);
        }
    }
}

/*
 * Describes one playlist column. It records the play data field the column shows, its value type,
 * whether it is visible, its place in the order, and whether it can be edited or is flagged as
 * undefined.
 */
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Core.Models
{
    /// <summary>
    /// A playlist column (a play data field), as saved in tempocolumns.json.
    /// </summary>
    public class TempoColumn
    {
        public string FieldName { get; set; }
        public UnboundColumnType FieldType { get; set; }
        public bool IsVisible { get; set; }
        public int Index { get; set; }
        public bool AllowEditing { get; set; }
        public bool MarkUndefined { get; set; }
        /// <summary>
        /// The constructor does not set this, so every new column starts as true.
        /// </summary>
        public bool ShowInColumnChooser { get; set; } = true;

        /// <summary>
        /// allowEditing defaults to true and markUndefined to false, so a four-argument call gives
        /// an editable, defined column.
        /// </summary>
        public TempoColumn(string fieldName, UnboundColumnType fieldType, bool isVisible, int index, bool allowEditing = true, bool markUndefined = false)
        {
            FieldName = fieldName;
            FieldType = fieldType;
            IsVisible = isVisible;
            Index = index;
            AllowEditing = allowEditing;
            MarkUndefined = markUndefined;
        }
    }
}

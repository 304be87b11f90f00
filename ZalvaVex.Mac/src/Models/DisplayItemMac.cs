using System.Collections.Generic;
using System.Linq;
using Foundation;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac.Models
{
    /// <summary>
    /// A library item as the outline holds it, with its children.
    /// </summary>
    public class DisplayItemMac : NSObject
    {
        public DisplayItem Item { get; }
        public List<DisplayItemMac> Children { get; set; } = new List<DisplayItemMac>();
        public string Name => Item.Name;
        public ObjectType DocumentType => Item.DocumentType;
        public bool IsDownloaded => Item.IsDownloaded;

        public DisplayItemMac(DisplayItem item)
        {
            Item = item;
        }

        /// <summary>
        /// Builds the tree of a flat list of items linked by ParentId; returns the items whose parent is not in the list.
        /// </summary>
        public static List<DisplayItemMac> BuildTree(IEnumerable<DisplayItem> items)
        {
            var nodes = items.Select(i => new DisplayItemMac(i)).ToList();
            var byId = nodes.ToDictionary(n => n.Item.Id);
            foreach (var node in nodes.Where(n => byId.ContainsKey(n.Item.ParentId)))
            {
                byId[node.Item.ParentId].Children.Add(node);
            }
            return nodes.Where(n => !byId.ContainsKey(n.Item.ParentId)).ToList();
        }
    }
}

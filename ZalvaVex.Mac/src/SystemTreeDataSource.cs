/*
 * Feeds a tree of folders and files to an NSOutlineView from the SystemTree list of DisplayItemMac
 * items, and can reorder that tree. The outline view asks for counts, children and expandability,
 * with a null item meaning the root, so top-level entries come from SystemTree and deeper ones
 * from each item's Children. SortData rebuilds the top level into name-ordered groups and hands
 * each entry's children to SortChildrenData, which recurses through every level below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Mac
{
    public class SystemTreeDataSource : NSOutlineViewDataSource
    {
        /// <summary>
        /// Top-level entries; SortData assigns a new list here, so references held to the old list
        /// do not see the sorted order.
        /// </summary>
        public List<DisplayItemMac> SystemTree = new List<DisplayItemMac>();
        public SystemTreeDataSource()
        {
        }
        // Get number of children for an item in the outline view.
        public override nint GetChildrenCount(NSOutlineView outlineView, NSObject item)
        {
            // A null item stands for the root, giving SystemTree.Count; any other item is cast to
            // DisplayItemMac.
            return item == null ? SystemTree.Count : ((DisplayItemMac)item).Children.Count;
        }
        // Return each child object for an item in the outline view (based on index).
        public override NSObject GetChild(NSOutlineView outlineView, nint childIndex, NSObject item)
        {
            return item == null ? SystemTree[Convert.ToInt32(childIndex)] : ((DisplayItemMac)item).Children[Convert.ToInt32(childIndex)];
        }
        // Return if an item can be expanded in the outline view.
        public override bool ItemExpandable(NSOutlineView outlineView, NSObject item)
        {
            // For the root, the answer depends only on the first top-level entry's children.
            return item == null ? SystemTree[0].Children.Any() : ((DisplayItemMac)item).Children.Any();
        }

        /// <summary>
        /// Position among top-level entries only; a nested or absent item gives -1.
        /// </summary>
        public nint GetIndexForItem(DisplayItemMac item) { return SystemTree.IndexOf(item); }

        /// <summary>
        /// Rebuilds the top level in three groups, each ordered by Name: folders, then files, then
        /// cloud folders, and entries of any other DocumentType are left out. Example: [File b,
        /// CloudFolder c, Folder z, File a] becomes [Folder z, File a, File b, CloudFolder c].
        /// </summary>
        internal void SortData()
        {
            try
            {
                var sortedTree = new List<DisplayItemMac>();

                if (SystemTree.Any(x => x.DocumentType == ObjectType.Folder))
                {
                    var dataView = SystemTree.Where(x => x.DocumentType == ObjectType.Folder).OrderBy(y => y.Name);
                    if (dataView != null)
                    {
                        foreach (var dataRow in dataView)
                        {
                            // Each entry's children are replaced by their sorted list before the
                            // group is added.
                            if (dataRow.Children.Any())
                            {
                                dataRow.Children = SortChildrenData(dataRow);
                            }
                        }
                        sortedTree.AddRange(dataView);
                    }
                }

                if (SystemTree.Any(x => x.DocumentType == ObjectType.File))
                {
                    var dataView = SystemTree.Where(x => x.DocumentType == ObjectType.File).OrderBy(y => y.Name);
                    if (dataView != null)
                    {
                        foreach (var dataRow in dataView)
                        {
                            if (dataRow.Children.Any())
                            {
                                dataRow.Children = SortChildrenData(dataRow);
                            }
                        }
                        sortedTree.AddRange(dataView);
                    }
                }

                if (SystemTree.Any(x => x.DocumentType == ObjectType.CloudFolder))
                {
                    var dataView = SystemTree.Where(x => x.DocumentType == ObjectType.CloudFolder).OrderBy(y => y.Name);
                    foreach (var dataRow in dataView)
                    {
                        if (dataRow.Children.Any())
                        {
                            dataRow.Children = SortChildrenData(dataRow);
                        }
                    }
                    sortedTree.AddRange(dataView);
                }
                SystemTree = sortedTree;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Returns a new list of the item's children: folders first, then files and cloud files
        /// mixed together, each group ordered by Name, with every child's own children sorted
        /// recursively. Children of other types, such as cloud folders, are not included.
        /// </summary>
        internal List<DisplayItemMac> SortChildrenData(DisplayItemMac displayItem)
        {
            try
            {
                var dataTableView = new List<DisplayItemMac>();
                if (displayItem.Children.Any(x => x.DocumentType == ObjectType.Folder))
                {
                    var dataView = displayItem.Children.Where(x => x.DocumentType == ObjectType.Folder).OrderBy(y => y.Name);

                    foreach (var dataRow in dataView)
                    {
                        dataRow.Children = SortChildrenData(dataRow);
                    }
                    dataTableView.AddRange(dataView);
                }

                if (displayItem.Children.Any(x => x.DocumentType == ObjectType.File || x.DocumentType == ObjectType.CloudFile))
                {
                    var dataView = displayItem.Children.Where(x => x.DocumentType == ObjectType.File || x.DocumentType == ObjectType.CloudFile).OrderBy(y => y.Name);

                    foreach (var dataRow in dataView)
                    {
                        dataRow.Children = SortChildrenData(dataRow);
                    }
                    dataTableView.AddRange(dataView);
                }
                return dataTableView;
            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}

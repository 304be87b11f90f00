/*
 * Rebuilds the outline view's context menu each time it opens, so that only actions fitting the
 * clicked item remain. The full set of menu items is captured from the outline view's menu when
 * the delegate is created and serves as the template. On opening, the menu is emptied and refilled
 * from that set. It is then trimmed by identifier according to the clicked item's DocumentType,
 * its download state and how many rows are selected.
 */
using System;
using AppKit;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Mac
{
    public class SystemTreeMenuDelegate : NSMenuDelegate
    {
        private NSOutlineView OutlineView;

        /// <summary>
        /// Captured once in the constructor; items added to the menu later are dropped at the next
        /// opening, because the menu is emptied and refilled from this array.
        /// </summary>
        private NSMenuItem[] MenuItems;

        public SystemTreeMenuDelegate(NSOutlineView outlineView)
        {
            OutlineView = outlineView;
            MenuItems = outlineView.Menu.Items;
        }

        public override void MenuWillOpen(NSMenu menu)
        {
            try
            {
                menu.RemoveAllItems();
                // The menu stays empty when nothing is selected or when the clicked row is not the
                // table's SelectedRow, so right-clicking outside the selection shows no actions.
                if (OutlineView.SelectedRowCount <= 0 || OutlineView.SelectedRow != OutlineView.ClickedRow)
                {
                    return;
                }

                // Loops index MenuItems rather than the menu, so removing items from the menu does
                // not shift the positions being checked.
                var length = MenuItems.Length;

                for (var x = 0; x < MenuItems.Length; x++)
                {
                    menu.AddItem(MenuItems[x]);
                }

                // The clicked row's type decides which items stay, and items are removed by the
                // same objects that were just added.
                var item = (DisplayItemMac)OutlineView.ItemAtRow(Convert.ToInt32(OutlineView.ClickedRow));
                var objectType = item.DocumentType;
                switch (objectType)
                {
                    // Cloud files keep open and separator1, keep download only while not
                    // downloaded, keep deletelocally only while downloaded, and lose every other
                    // item.
                    case ObjectType.CloudFile:
                        for (var x = 0; x < length; x++)
                        {
                            switch (MenuItems[x].Identifier)
                            {
                                case "open":
                                    break;
                                case "separator1":
                                    break;
                                case "download":
                                    if (item.IsDownloaded)
                                    {
                                        menu.RemoveItem(MenuItems[x]);
                                    }
                                    break;
                                case "deletelocally":
                                    if (!item.IsDownloaded)
                                    {
                                        menu.RemoveItem(MenuItems[x]);
                                    }
                                    break;
                                default:
                                    menu.RemoveItem(MenuItems[x]);
                                    break;
                            }
                        }
                        break;

                    case ObjectType.File:
                        for (var x = 0; x < length; x++)
                        {
                            switch (MenuItems[x].Identifier)
                            {
                                case "separator1":
                                    break;
                                case "rename":
                                    break;
                                case "delete":
                                    break;
                                // For local files, playasplaylist stays only when more than one
                                // row is selected, because continue skips its removal. Open is
                                // removed once more than one row is selected, and rename, delete
                                // and separator1 always stay.
                                case "playasplaylist":
                                    if (OutlineView.SelectedRowCount != 1)
                                    {
                                        continue;
                                    }
                                    menu.RemoveItem(MenuItems[x]);
                                    break;
                                case "open":
                                    if (OutlineView.SelectedRowCount > 1)
                                    {
                                        menu.RemoveItem(MenuItems[x]);
                                    }
                                    break;
                                default:
                                    menu.RemoveItem(MenuItems[x]);
                                    break;
                            }
                        }
                        break;

                    case ObjectType.CloudFolder:
                        {
                            for (var y = 0; y < length; y++)
                            {
                                // Cloud folders offer only addlibraries and refreshlibrary.
                                if (MenuItems[y].Identifier != "addlibraries" && MenuItems[y].Identifier != "refreshlibrary")
                                {
                                    menu.RemoveItem(MenuItems[y]);
                                }
                            }
                        }
                        break;

                    // Folders keep the identifiers listed below (playlist, new folder, rename,
                    // delete, the import items and three separators); anything else is removed.
                    case ObjectType.Folder:
                        for (var x = 0; x < length; x++)
                        {
                            switch (MenuItems[x].Identifier)
                            {
                                case "playasplaylist":
                                    break;
                                case "newfolder":
                                    break;
                                case "separator1":
                                    break;
                                case "separator2":
                                    break;
                                case "rename":
                                    break;
                                case "delete":
                                    break;
                                case "separator3":
                                    break;
                                case "importfile":
                                    break;
                                case "importzipfile":
                                    break;
                                case "importextractedzip":
                                    break;
                                default:
                                    menu.RemoveItem(MenuItems[x]);
                                    break;
                            }
                        }
                        break;

                    default:
                        // Any other type gets an empty menu.
                        menu.RemoveAllItems();
                        break;
                }
            }
            catch (Exception) { }
        }

        public override void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
        {

        }
    }
}

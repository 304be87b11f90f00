/*
 * Builds the cells of the file tree outline and keeps its selection to one kind of item. Each cell
 * is an icon plus a name; the icon depends on the item's DocumentType and, for cloud files, on
 * whether the file is downloaded. After a selection change, rows whose type differs from the first
 * selected row are dropped from the selection.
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


    public class SystemTreeDelegate : NSOutlineViewDelegate
    {
        /// <summary>
        /// Reuse identifier for this outline's cell views.
        /// </summary>
        private const string CellIdentifier = "FileNameCell";

        private SystemTreeDataSource DataSource;

        public SystemTreeDelegate(SystemTreeDataSource datasource)
        {
            DataSource = datasource;
        }

        public override NSView GetView(NSOutlineView outlineView, NSTableColumn tableColumn, NSObject item)
        {
            var dataItem = item as DisplayItemMac;
            // This pattern allows you reuse existing views when they are no longer in use.
            // If the returned view is null, you instance up a new view
            // If a non-null view is returned, you modify it enough to reflect the new data
            NSTableCellView view = (NSTableCellView)outlineView.MakeView(CellIdentifier, this);
            // A new cell gets a 16 by 16 image at the left and a text field starting 20 points in
            // that widens with the column; recycled cells already have both.
            if (view == null)
            {
                view = new NSTableCellView { Identifier = CellIdentifier };

                view.ImageView = new NSImageView(new CoreGraphics.CGRect(0, 0, 16, 16));
                view.AddSubview(view.ImageView);
                view.TextField = new NSTextField(new CoreGraphics.CGRect(20, 0, 200, 16));
                view.TextField.AutoresizingMask = NSViewResizingMask.WidthSizable;
                view.AddSubview(view.TextField);
                view.TextField.BackgroundColor = NSColor.Clear;
                view.TextField.Bordered = false;
                view.TextField.Selectable = false;
                view.TextField.Editable = false;
            }



            // Folders and cloud folders get fixed icons; a cloud file shows the downloaded icon
            // only when IsDownloaded is true, and a local file always shows the plain media icon.
            switch (dataItem.DocumentType)
            {
                case ObjectType.CloudFolder:
                    view.ImageView.Image = NSImage.ImageNamed("cloud");
                    break;
                case ObjectType.Folder:
                    view.ImageView.Image = NSImage.ImageNamed("NSFolder");
                    break;
                case ObjectType.CloudFile:
                case ObjectType.File:
                    if (dataItem.DocumentType == ObjectType.CloudFile && dataItem.IsDownloaded)
                    {
                        view.ImageView.Image = NSImage.ImageNamed("mediaFileDownloaded");
                    }
                    else
                    {
                        view.ImageView.Image = NSImage.ImageNamed("mediaFile");
                    }
                    break;
            }

            // Only the FileName column receives the item's name.
            if (tableColumn.Identifier == "FileName")
            {
                view.TextField.StringValue = dataItem.Name;
            }
            return view;
        }

        /// <summary>
        /// Narrows a mixed selection to rows sharing the DocumentType of the lowest-index selected
        /// row: folders at rows 1 and 4 with a file at row 3 leave rows 1 and 4 selected. Any
        /// exception is ignored, and the selection stays as it was.
        /// </summary>
        public override void SelectionDidChange(NSNotification notification)
        {
            try
            {
                var outlineView = (NSOutlineView)notification.Object;
                var dictionary = new Dictionary<nuint, DisplayItemMac>();
                foreach (var row in outlineView.SelectedRows)
                {
                    dictionary.Add(row, (DisplayItemMac) outlineView.ItemAtRow(Convert.ToInt32(row)));
                }
                var clickedItem = (DisplayItemMac)outlineView.ItemAtRow(Convert.ToInt32(outlineView.SelectedRows.FirstIndex));
                var selected = dictionary.Where(x => x.Value.DocumentType == clickedItem.DocumentType);
                var indexSet = new NSMutableIndexSet();
                foreach (var item in selected)
                {
                    indexSet.Add(item.Key);
                }
                // Replaces the whole selection instead of extending it.
                outlineView.SelectRows(indexSet, false);
            }
            catch (Exception)
            {
                return;
            }

        }

    }
}

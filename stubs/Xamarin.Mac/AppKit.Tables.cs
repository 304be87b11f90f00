// Stands in for Apple's bindings (Xamarin.Mac): AppKit's tables and outlines, headless. A table asks
// its data source for the rows and its delegate for each cell's view; selection changes tell the delegate.
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public interface INSTableViewDataSource { }
    public interface INSTableViewDelegate { }

    public class NSTableViewDataSource : NSObject, INSTableViewDataSource
    {
        [Export("numberOfRowsInTableView:")]
        public virtual nint GetRowCount(NSTableView tableView) => 0;
        [Export("tableView:sortDescriptorsDidChange:")]
        public virtual void SortDescriptorsChanged(NSTableView tableView, NSSortDescriptor[] oldDescriptors) { }
    }

    public class NSTableViewDelegate : NSObject, INSTableViewDelegate
    {
        [Export("tableView:viewForTableColumn:row:")]
        public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
        [Export("tableView:shouldReorderColumn:toColumn:")]
        public virtual bool ShouldReorder(NSTableView tableView, nint columnIndex, nint newColumnIndex) => true;
        [Export("selectionShouldChangeInTableView:")]
        public virtual bool SelectionShouldChange(NSTableView tableView) => true;
        [Export("tableViewSelectionDidChange:")]
        public virtual void SelectionDidChange(NSNotification notification) { }
        [Export("tableViewSelectionIsChanging:")]
        public virtual void SelectionIsChanging(NSNotification notification) { }
        [Export("tableViewColumnDidMove:")]
        public virtual void ColumnDidMove(NSNotification notification) { }
    }

    public class NSTableColumn : NSObject
    {
        public NSTableColumn() { }
        public NSTableColumn(string identifier) { Identifier = identifier; Title = identifier; }
        public string Identifier { get; set; }
        public string Title { get => HeaderCell.Title; set => HeaderCell.Title = value; }
        public double Width { get; set; } = 100;
        public bool Hidden { get; set; }
        public NSTableHeaderCell HeaderCell { get; } = new NSTableHeaderCell();
        public NSSortDescriptor SortDescriptorPrototype { get; set; }
        public NSTableView TableView { get; internal set; }
    }

    public class NSTableHeaderView : NSView
    {
        public NSTableHeaderView() { }
        public NSTableHeaderView(IntPtr handle) : base(handle) { }
        public NSTableView TableView { get; set; }
        public virtual NSMenu MenuForEvent(NSEvent theEvent) => Menu;
        /// <summary>Headless: a point's X is the index of the column it falls on.</summary>
        public nint GetColumn(CoreGraphics.CGPoint point) => (nint)point.X;
    }

    public class NSTableView : NSControl
    {
        readonly List<NSTableColumn> columns = new List<NSTableColumn>();
        readonly Dictionary<(int, string), NSView> views = new Dictionary<(int, string), NSView>();
        NSMutableIndexSet selection = new NSMutableIndexSet();
        NSSortDescriptor[] sortDescriptors = new NSSortDescriptor[0];
        NSTableHeaderView headerView;

        public NSTableView() { }
        public NSTableView(IntPtr handle) : base(handle) { }

        public INSTableViewDataSource DataSource { get; set; }
        public INSTableViewDelegate Delegate { get; set; }
        public NSTableHeaderView HeaderView { get => headerView; set { headerView = value; if (value != null) value.TableView = this; } }
        public bool AllowsMultipleSelection { get; set; } = true;
        public nint ClickedRow { get; set; } = -1;

        public NSTableColumn[] TableColumns() => columns.ToArray();
        public void AddColumn(NSTableColumn column) { column.TableView = this; columns.Add(column); }
        public void RemoveColumn(NSTableColumn column) => columns.Remove(column);

        public void MoveColumn(nint oldIndex, nint newIndex)
        {
            if (Delegate != null && !(bool)(Runtime.Send(Delegate, "tableView:shouldReorderColumn:toColumn:", this, oldIndex, newIndex) ?? true)) return;
            var column = columns[(int)oldIndex];
            columns.RemoveAt((int)oldIndex);
            columns.Insert((int)newIndex, column);
            Runtime.Send(Delegate, "tableViewColumnDidMove:", new NSNotification("NSTableViewColumnDidMoveNotification", this));
        }

        public virtual nint RowCount => DataSource == null ? 0 : (nint)(Runtime.Send(DataSource, "numberOfRowsInTableView:", this) ?? (nint)0);

        /// <summary>Drops the cached cell views; the next GetView asks the delegate again.</summary>
        public virtual void ReloadData()
        {
            views.Clear();
            var count = RowCount;
            var kept = new NSMutableIndexSet();
            foreach (var row in selection.Where(r => (nint)r < count)) kept.Add(row);
            selection = kept;
        }

        /// <summary>The view of a cell, made by the delegate.</summary>
        public NSView GetView(nint column, nint row, bool makeIfNecessary)
        {
            var key = ((int)row, columns[(int)column].Identifier);
            if (!views.TryGetValue(key, out var view) && makeIfNecessary)
            {
                view = Runtime.Send(Delegate, "tableView:viewForTableColumn:row:", this, columns[(int)column], row) as NSView;
                if (view != null) { views[key] = view; AddSubview(view); }
            }
            return view;
        }

        /// <summary>
        /// Always gives null in this stub, where AppKit's MakeView returns a reusable view or one
        /// made from the nib registered for that identifier.
        /// </summary>
        public NSView MakeView(string identifier, NSObject owner) => null;

        public nint ColumnForView(NSView view)
        {
            foreach (var pair in views) if (pair.Value == view) return columns.FindIndex(c => c.Identifier == pair.Key.Item2);
            return -1;
        }

        public NSSortDescriptor[] SortDescriptors
        {
            get => sortDescriptors;
            set
            {
                var old = sortDescriptors;
                sortDescriptors = value ?? new NSSortDescriptor[0];
                if (DataSource != null) Runtime.Send(DataSource, "tableView:sortDescriptorsDidChange:", this, old);
            }
        }

        /// <summary>What a click on a column header does: sorts by it, or flips its direction.</summary>
        public void ClickHeader(NSTableColumn column)
        {
            var prototype = column.SortDescriptorPrototype;
            if (prototype == null) return;
            var current = sortDescriptors.FirstOrDefault(d => d.Key == prototype.Key);
            var first = current == null ? prototype : new NSSortDescriptor(current.Key, !current.Ascending);
            SortDescriptors = new[] { first }.Concat(sortDescriptors.Where(d => d.Key != prototype.Key)).ToArray();
        }

        public nint SelectedRow => selection.Count == 0 ? -1 : (nint)selection.FirstIndex;
        public nint SelectedRowCount => (nint)selection.Count;
        public NSIndexSet SelectedRows => selection;

        public void SelectRow(nint row, bool byExtendingSelection) => SelectRows(new NSIndexSet(row), byExtendingSelection);

        public virtual void SelectRows(NSIndexSet indexes, bool byExtendingSelection)
        {
            var next = new NSMutableIndexSet();
            if (byExtendingSelection) foreach (var i in selection) next.Add(i);
            foreach (var i in indexes) if ((nint)i >= 0 && (nint)i < RowCount) next.Add(i);
            if (next.SequenceEqual(selection)) return;
            selection = next;
            SelectionDidChange();
        }

        /// <summary>What a mouse click on a row does: the delegate may refuse, hears the change begin, then end.</summary>
        public void ClickRow(nint row, bool extend = false)
        {
            ClickedRow = row;
            if (Delegate != null && !(bool)(Runtime.Send(Delegate, "selectionShouldChangeInTableView:", this) ?? true)) return;
            Runtime.Send(Delegate, "tableViewSelectionIsChanging:", new NSNotification("NSTableViewSelectionIsChangingNotification", this));
            SelectRows(new NSIndexSet(row), extend);
        }

        protected virtual void SelectionDidChange() =>
            Runtime.Send(Delegate, "tableViewSelectionDidChange:", new NSNotification("NSTableViewSelectionDidChangeNotification", this));

        /// <summary>
        /// Does nothing in this stub, where AppKit scrolls the enclosing scroll view until the row
        /// is visible.
        /// </summary>
        public void ScrollRowToVisible(nint row) { }
    }

    public class NSOutlineViewDataSource : NSObject, INSTableViewDataSource
    {
        public virtual nint GetChildrenCount(NSOutlineView outlineView, NSObject item) => 0;
        public virtual NSObject GetChild(NSOutlineView outlineView, nint childIndex, NSObject item) => null;
        public virtual bool ItemExpandable(NSOutlineView outlineView, NSObject item) => false;
    }

    public class NSOutlineViewDelegate : NSObject, INSTableViewDelegate
    {
        public virtual NSView GetView(NSOutlineView outlineView, NSTableColumn tableColumn, NSObject item) => null;
        [Export("outlineViewSelectionDidChange:")]
        public virtual void SelectionDidChange(NSNotification notification) { }
    }

    /// <summary>Rows are the items that the data source gives, the children of expanded items following their parent.</summary>
    public class NSOutlineView : NSTableView
    {
        readonly HashSet<NSObject> expanded = new HashSet<NSObject>();
        List<NSObject> rows = new List<NSObject>();

        public NSOutlineView() { }
        public NSOutlineView(IntPtr handle) : base(handle) { }

        NSOutlineViewDataSource Source => DataSource as NSOutlineViewDataSource;

        public override nint RowCount => rows.Count;

        public override void ReloadData()
        {
            rows = new List<NSObject>();
            if (Source != null) AddChildren(null);
            base.ReloadData();
        }

        void AddChildren(NSObject parent)
        {
            for (nint i = 0; i < Source.GetChildrenCount(this, parent); i++)
            {
                var child = Source.GetChild(this, i, parent);
                rows.Add(child);
                if (expanded.Contains(child)) AddChildren(child);
            }
        }

        public NSObject ItemAtRow(nint row) => row >= 0 && row < rows.Count ? rows[(int)row] : null;
        public nint RowForItem(NSObject item) => rows.IndexOf(item);

        public void ExpandItem(NSObject item, bool expandChildren = false)
        {
            if (item == null || !Source.ItemExpandable(this, item)) return;
            expanded.Add(item);
            if (expandChildren) for (nint i = 0; i < Source.GetChildrenCount(this, item); i++) ExpandItem(Source.GetChild(this, i, item), true);
            ReloadData();
        }

        /// <summary>The view of an item's cell, made by the delegate.</summary>
        public NSView GetView(NSTableColumn column, NSObject item) => (Delegate as NSOutlineViewDelegate)?.GetView(this, column, item);

        protected override void SelectionDidChange() =>
            Runtime.Send(Delegate, "outlineViewSelectionDidChange:", new NSNotification("NSOutlineViewSelectionDidChangeNotification", this));
    }

    public class NSTableCellView : NSView
    {
        public NSImageView ImageView { get; set; }
        public NSTextField TextField { get; set; }
    }

    public class NSPopUpButton : NSButton
    {
        readonly NSMenu menu = new NSMenu();
        public NSPopUpButton() { }
        public NSPopUpButton(IntPtr handle) : base(handle) { }
        public nint IndexOfSelectedItem { get; private set; } = -1;

        public NSMenuItem[] Items() => menu.Items;
        public void AddItem(string title)
        {
            menu.AddItem(new NSMenuItem(title));
            if (IndexOfSelectedItem < 0) IndexOfSelectedItem = 0;
        }
        public NSMenuItem SelectedItem => IndexOfSelectedItem < 0 ? null : menu.Items[(int)IndexOfSelectedItem];
        public string TitleOfSelectedItem => SelectedItem?.Title;
        public void SelectItem(nint index) => IndexOfSelectedItem = index;
        public void SelectItem(string title) => IndexOfSelectedItem = Array.FindIndex(menu.Items, i => i.Title == title);
        public bool SelectItemWithTag(nint tag)
        {
            var index = Array.FindIndex(menu.Items, i => i.Tag == tag);
            if (index >= 0) IndexOfSelectedItem = index;
            return index >= 0;
        }
    }
}

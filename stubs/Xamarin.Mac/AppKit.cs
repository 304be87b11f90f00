// Stands in for Apple's bindings (Xamarin.Mac): AppKit, headless. Views keep their state; tables and
// outlines ask their data source and delegate for rows and views; menus call their delegate and run
// an item's action. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public enum NSAlertStyle { Warning = 0, Informational = 1, Critical = 2 }
    public enum NSTextAlignment { Left = 0, Right = 1, Center = 2 }
    [Flags] public enum NSViewResizingMask { NotSizable = 0, WidthSizable = 2 }
    public enum NSCellStateValue { Mixed = -1, Off = 0, On = 1 }
    public enum NSButtonType { MomentaryPushIn = 7, Switch = 3 }

    public class NSResponder : NSObject
    {
        public NSResponder() { }
        public NSResponder(IntPtr handle) : base(handle) { }
        public virtual void KeyDown(NSEvent theEvent) { }
        public virtual void MouseDown(NSEvent theEvent) { }
    }

    public class NSEvent : NSObject
    {
        public CGPoint LocationInWindow { get; set; }
        public string Characters { get; set; }
        public ushort KeyCode { get; set; }
    }

    public class NSColor : NSObject
    {
        public string Name { get; }
        NSColor(string name) { Name = name; }
        public static NSColor Clear { get; } = new NSColor("clear");
        public static NSColor Red { get; } = new NSColor("red");
    }

    public class NSImage : NSObject
    {
        public string Name { get; }
        NSImage(string name) { Name = name; }
        /// <summary>An image of the app's Resources folder, or a system image by its NS name.</summary>
        public static NSImage ImageNamed(string name) =>
            name.StartsWith("NS") || System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", name + ".png")) ? new NSImage(name) : null;
    }

    public class NSAttributedString : NSObject
    {
        public string Value { get; }
        public NSAttributedString(string value) { Value = value ?? ""; }
        /// <summary>
        /// A fixed estimate of 7 points a character by 16 high, where AppKit measures the string
        /// with its fonts.
        /// </summary>
        public CGSize Size => new CGSize(Value.Length * 7, 16);
    }

    public class NSView : NSResponder
    {
        public NSView() { }
        public NSView(IntPtr handle) : base(handle) { }
        public NSView(CGRect frame) { Frame = frame; }
        public CGRect Frame { get; set; }
        public string Identifier { get; set; }
        public bool Hidden { get; set; }
        public NSMenu Menu { get; set; }
        public NSView Superview { get; private set; }
        public List<NSView> Subviews { get; } = new List<NSView>();
        NSWindow window;
        public NSWindow Window { get => window ?? Superview?.Window; internal set => window = value; }
        public NSViewResizingMask AutoresizingMask { get; set; }

        public void AddSubview(NSView view)
        {
            // Unlike AppKit, this stub does not take the view out of its previous superview's
            // Subviews, so a moved view stays listed under both parents.
            view.Superview = this;
            Subviews.Add(view);
        }

        /// <summary>
        /// Returns the point unchanged, where AppKit converts it from the other view's coordinate
        /// system into this one's.
        /// </summary>
        public CGPoint ConvertPointFromView(CGPoint point, NSView view) => point;
    }

    public class NSCell : NSObject
    {
        public NSFormatter Formatter { get; set; }
        public bool Highlighted { get; set; }
        public string Title { get; set; }
    }

    public class NSTableHeaderCell : NSCell { }

    public class NSControl : NSView
    {
        public NSControl() { }
        public NSControl(IntPtr handle) : base(handle) { }
        public NSControl(CGRect frame) : base(frame) { }
        string stringValue = "";
        public NSCell Cell { get; } = new NSCell();
        public virtual string StringValue { get => stringValue; set => stringValue = value ?? ""; }
        public double DoubleValue { get => double.TryParse(StringValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; set => StringValue = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        public int IntValue { get => (int)DoubleValue; set => StringValue = value.ToString(); }
        public NSAttributedString AttributedStringValue => new NSAttributedString(StringValue);
        public bool Enabled { get; set; } = true;
        public NSTextAlignment Alignment { get; set; }
        public nint Tag { get; set; }
        public NSObject Target { get; set; }
        public Selector Action { get; set; }
        public event EventHandler Activated;

        /// <summary>What a click does: the Activated handlers, then the action sent to the target or, without one, to the window's controllers.</summary>
        public virtual void PerformClick(NSObject sender)
        {
            Activated?.Invoke(this, EventArgs.Empty);
            if (Action != null) NSApplication.SendAction(Action, Target, this);
        }
    }

    public class NSTextFieldDelegate : NSObject
    {
        public virtual bool DoCommandBySelector(NSControl control, NSTextView textView, Selector commandSelector) => false;
        public virtual void EditingBegan(NSNotification notification) { }
        public virtual void EditingEnded(NSNotification notification) { }
    }

    public class NSText : NSView { }
    public class NSTextView : NSText { }

    public class NSTextField : NSControl
    {
        public NSTextField() { }
        public NSTextField(IntPtr handle) : base(handle) { }
        public NSTextField(CGRect frame) : base(frame) { }
        public NSColor BackgroundColor { get; set; }
        public bool Bordered { get; set; }
        public bool Selectable { get; set; }
        public bool Editable { get; set; }
        public NSTextFieldDelegate Delegate { get; set; }
        public event EventHandler Changed;

        /// <summary>
        /// An edit as a person makes it: the text replaces the old one key by key, each key kept only
        /// where the cell's formatter accepts it; where no key is kept the old text stays.
        /// </summary>
        public void Edit(string text)
        {
            Delegate?.EditingBegan(new NSNotification("NSControlTextDidBeginEditingNotification", this));
            string typed = text.Length == 0 ? "" : null;
            foreach (var key in text)
            {
                var next = (typed ?? "") + key;
                if (Cell.Formatter == null || Cell.Formatter.IsPartialStringValid(next, out _, out _)) typed = next;
            }
            if (typed != null)
            {
                StringValue = typed;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            Delegate?.EditingEnded(new NSNotification("NSControlTextDidEndEditingNotification", this));
        }
    }

    public class NSButton : NSControl
    {
        public NSButton() { }
        public NSButton(IntPtr handle) : base(handle) { }
        public string Title { get; set; }
        public NSCellStateValue State { get; set; }
        public new int IntValue { get => (int)State; set => State = (NSCellStateValue)value; }
        public NSButtonType ButtonType { get; private set; }
        public void SetButtonType(NSButtonType type) => ButtonType = type;

        public override void PerformClick(NSObject sender)
        {
            if (ButtonType == NSButtonType.Switch) State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
            base.PerformClick(sender);
        }
    }

    public class NSSlider : NSControl
    {
        public NSSlider() { }
        public NSSlider(IntPtr handle) : base(handle) { }
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 1;

        /// <summary>Headless drag: the knob goes to the event's X, as a value, and the action is sent.</summary>
        public override void MouseDown(NSEvent theEvent)
        {
            DoubleValue = theEvent.LocationInWindow.X;
            PerformClick(this);
        }
    }

    public class NSProgressIndicator : NSView
    {
        public NSProgressIndicator() { }
        public NSProgressIndicator(IntPtr handle) : base(handle) { }
        public bool Animating { get; private set; }
        public bool Indeterminate { get; set; } = true;
        public double DoubleValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public void StartAnimation(NSObject sender) => Animating = true;
        public void StopAnimation(NSObject sender) => Animating = false;
    }

    public class NSImageView : NSView
    {
        public NSImageView() { }
        public NSImageView(CGRect frame) : base(frame) { }
        public NSImage Image { get; set; }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem() { }
        public NSMenuItem(string title) { Title = title; }
        /// <summary>
        /// The key equivalent is ignored here, where AppKit stores it on the item as its shortcut.
        /// </summary>
        public NSMenuItem(string title, Selector action, string keyEquivalent) { Title = title; Action = action; }
        public static NSMenuItem SeparatorItem => new NSMenuItem { IsSeparatorItem = true };
        public string Title { get; set; }
        public string Identifier { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Hidden { get; set; }
        public bool IsSeparatorItem { get; set; }
        public nint Tag { get; set; }
        public NSObject Target { get; set; }
        public Selector Action { get; set; }
        public NSMenu Menu { get; internal set; }
        public NSMenu Submenu { get; set; }
        public event EventHandler Activated;

        internal void Perform()
        {
            Activated?.Invoke(this, EventArgs.Empty);
            if (Action != null) NSApplication.SendAction(Action, Target, this);
        }
    }

    public class NSMenuDelegate : NSObject
    {
        public virtual void MenuWillOpen(NSMenu menu) { }
        public virtual void MenuWillHighlightItem(NSMenu menu, NSMenuItem item) { }
    }

    public class NSMenu : NSObject
    {
        readonly List<NSMenuItem> items = new List<NSMenuItem>();
        public NSMenu() { }
        public NSMenu(string title) { Title = title; }
        public string Title { get; set; }
        public NSMenuDelegate Delegate { get; set; }
        public NSMenuItem[] Items => items.ToArray();
        public nint Count => items.Count;

        public void AddItem(NSMenuItem item) { item.Menu = this; items.Add(item); }
        public void RemoveItem(NSMenuItem item) => items.Remove(item);
        public void RemoveAllItems() => items.Clear();

        /// <summary>What opening the menu does: its delegate prepares the items.</summary>
        public void Open() => Delegate?.MenuWillOpen(this);

        public void PerformActionForItem(nint index)
        {
            var item = items[(int)index];
            if (item.Enabled) item.Perform();
        }
    }

    public class NSScreen : NSObject
    {
        public string LocalizedName { get; }
        NSScreen(string name) { LocalizedName = name; }
        /// <summary>
        /// A single fixed screen, so Screens always holds one entry, where AppKit lists the
        /// displays actually attached.
        /// </summary>
        public static NSScreen MainScreen { get; } = new NSScreen("Display");
        public static NSScreen[] Screens => new[] { MainScreen };
    }

    public class NSAlert : NSObject
    {
        readonly List<string> buttons = new List<string>();
        public NSAlertStyle AlertStyle { get; set; }
        public string MessageText { get; set; }
        public string InformativeText { get; set; }
        public void AddButton(string title) => buttons.Add(title);

        /// <summary>Prints the alert and reads the chosen button's title or number on stdin; an empty line or the end of input picks the first.</summary>
        public nint RunModal()
        {
            var titles = buttons.Count == 0 ? new List<string> { "OK" } : buttons;
            Console.WriteLine($"[{AlertStyle} alert] {MessageText}");
            Console.WriteLine(InformativeText);
            Console.WriteLine("Buttons: " + string.Join(", ", titles.Select((t, i) => $"{i + 1}) {t}")));
            var answer = Console.In.ReadLine()?.Trim();
            var index = titles.FindIndex(t => string.Equals(t, answer, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && int.TryParse(answer, out var number) && number >= 1 && number <= titles.Count) index = number - 1;
            // 1000 plus the button's index follows AppKit's numbering, with 1000 for the first
            // button; an answer that matches no title or number also gives 1000.
            return 1000 + Math.Max(index, 0);
        }
    }

    public class NSSavePanel : NSObject
    {
        public static NSSavePanel SavePanel => new NSSavePanel();
        public string Prompt { get; set; }
        public string Message { get; set; }
        public string NameFieldStringValue { get; set; }
        public bool CanCreateDirectories { get; set; }
        public NSUrl Url => Urls.FirstOrDefault();
        public NSUrl[] Urls { get; protected set; } = new NSUrl[0];

        /// <summary>Prints the prompt and reads one path a line on stdin until an empty line; the end of input cancels.</summary>
        public nint RunModal()
        {
            Console.WriteLine($"[{GetType().Name}] {Message ?? Prompt ?? "Choose"}: one path a line, an empty line to finish");
            var paths = new List<string>();
            string line;
            // The save panel here accepts several paths, where AppKit's save panel gives exactly
            // one URL.
            while ((line = Console.In.ReadLine()) != null && line.Trim().Length > 0)
            {
                paths.Add(line.Trim());
            }
            if (line == null && paths.Count == 0) return 0;
            Urls = paths.Select(NSUrl.FromFilename).ToArray();
            return paths.Count > 0 ? 1 : 0;
        }
    }

    public class NSOpenPanel : NSSavePanel
    {
        public static NSOpenPanel OpenPanel => new NSOpenPanel();
        public bool CanChooseFiles { get; set; } = true;
        public bool CanChooseDirectories { get; set; }
        /// <summary>
        /// Ignored by RunModal, as are CanChooseFiles and CanChooseDirectories: every path typed is
        /// kept, even with several lines while this is false, where AppKit limits the choice.
        /// </summary>
        public bool AllowsMultipleSelection { get; set; }
    }
}

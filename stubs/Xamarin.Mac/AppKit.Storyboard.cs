// Stands in for Apple's bindings (Xamarin.Mac): a storyboard loader for the plain storyboard XML the
// app ships. Each element with an id becomes an object: its customClass (a class registered with
// [Register]) or the AppKit class its element names. Outlets set properties, actions set a control's
// target and selector, and segues make and show their destination.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public class NSStoryboard : NSObject
    {
        static readonly Dictionary<string, Type> ElementTypes = new Dictionary<string, Type>
        {
            ["customObject"] = typeof(NSObject), ["windowController"] = typeof(NSWindowController), ["window"] = typeof(NSWindow),
            ["viewController"] = typeof(NSViewController), ["view"] = typeof(NSView), ["textField"] = typeof(NSTextField),
            ["button"] = typeof(NSButton), ["popUpButton"] = typeof(NSPopUpButton), ["slider"] = typeof(NSSlider),
            ["progressIndicator"] = typeof(NSProgressIndicator), ["tableView"] = typeof(NSTableView), ["outlineView"] = typeof(NSOutlineView),
            ["tableColumn"] = typeof(NSTableColumn), ["tableHeaderView"] = typeof(NSTableHeaderView), ["menu"] = typeof(NSMenu),
            ["menuItem"] = typeof(NSMenuItem), ["playerView"] = typeof(AVKit.AVPlayerView), ["wkWebView"] = typeof(WebKit.WKWebView),
            ["imageView"] = typeof(NSImageView),
        };

        static readonly Dictionary<string, Type> Registered = AppDomain.CurrentDomain.GetAssemblies()
            .Concat(new[] { Assembly.GetEntryAssembly() }).Where(a => a != null).Distinct()
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .Select(t => (Type: t, Register: t.GetCustomAttribute<RegisterAttribute>(false)))
            .Where(t => t.Register != null)
            .GroupBy(t => t.Register.Name).ToDictionary(g => g.Key, g => g.First().Type);

        readonly XDocument document;

        NSStoryboard(XDocument document) { this.document = document; }

        /// <summary>
        /// The bundle argument is ignored, and the plain .storyboard XML is read from the app's
        /// base directory. AppKit loads the compiled storyboard from the given bundle, or from the
        /// main bundle for null.
        /// </summary>
        public static NSStoryboard FromName(string name, NSObject bundle) =>
            new NSStoryboard(XDocument.Load(Path.Combine(AppContext.BaseDirectory, name + ".storyboard")));

        public NSMenu MainMenu { get; private set; }

        public NSObject InstantiateInitialController() =>
            InstantiateScene(Element(document.Root.Attribute("initialViewController").Value));

        /// <summary>
        /// An unknown identifier throws InvalidOperationException here, where AppKit raises an
        /// Objective-C exception.
        /// </summary>
        public NSObject InstantiateControllerWithIdentifier(string identifier) =>
            InstantiateScene(document.Descendants().First(e => (string)e.Attribute("storyboardIdentifier") == identifier));

        /// <summary>The application scene's delegate, with the main menu it holds.</summary>
        internal NSApplicationDelegate InstantiateApplicationDelegate()
        {
            var application = document.Descendants("application").FirstOrDefault();
            if (application == null) return null;
            var objects = new Dictionary<string, object>();
            var scene = application.Parent;
            foreach (var element in scene.Elements()) Create(element, objects);
            MainMenu = application.Element("menu") is XElement menu ? (NSMenu)objects[(string)menu.Attribute("id")] : null;
            foreach (var element in scene.Descendants().Where(e => e.Attribute("id") != null)) Connect(element, objects, null);
            return objects.Values.OfType<NSApplicationDelegate>().FirstOrDefault();
        }

        XElement Element(string id) => document.Descendants().First(e => (string)e.Attribute("id") == id);

        NSObject InstantiateScene(XElement controllerElement)
        {
            var objects = new Dictionary<string, object>();
            var controller = (NSObject)New(controllerElement);
            objects[(string)controllerElement.Attribute("id")] = controller;
            if (controller is NSViewController viewController)
            {
                viewController.Storyboard = this;
                viewController.SceneElement = controllerElement;
                viewController.LoadViewAction = () =>
                {
                    foreach (var child in controllerElement.Elements().Where(e => e.Name != "connections")) Create(child, objects);
                    if (controllerElement.Element("view") is XElement root) viewController.View = (NSView)objects[(string)root.Attribute("id")];
                    foreach (var element in controllerElement.DescendantsAndSelf().Where(e => e.Attribute("id") != null)) Connect(element, objects, controller);
                };
            }
            else if (controller is NSWindowController windowController)
            {
                windowController.Storyboard = this;
                windowController.Window = new NSWindow { WindowController = windowController, Identifier = (string)controllerElement.Element("window")?.Attribute("identifier") };
                var content = controllerElement.Element("connections")?.Elements("segue").FirstOrDefault(s => (string)s.Attribute("kind") == "relationship");
                if (content != null) windowController.Window.ContentViewController = (NSViewController)InstantiateScene(Element((string)content.Attribute("destination")));
            }
            return controller;
        }

        static object New(XElement element)
        {
            var customClass = (string)element.Attribute("customClass");
            var type = customClass != null && Registered.TryGetValue(customClass, out var registered) ? registered : ElementTypes[element.Name.LocalName];
            var withHandle = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(IntPtr) });
            return withHandle != null ? withHandle.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true);
        }

        /// <summary>Makes the element's object and those of its children, and joins them as views, columns and menu items.</summary>
        static void Create(XElement element, Dictionary<string, object> objects, object parent = null)
        {
            object made = null;
            var id = (string)element.Attribute("id");
            if (id != null && element.Name != "connections" && ElementTypes.ContainsKey(element.Name.LocalName) || element.Attribute("customClass") != null)
            {
                made = objects.TryGetValue(id ?? "", out var existing) ? existing : New(element);
                if (id != null) objects[id] = made;
                Configure(made, element);
                switch (made)
                {
                    case NSView view when parent is NSView parentView && !(parent is NSTableView && view is NSTableHeaderView): parentView.AddSubview(view); break;
                    case NSTableHeaderView header when parent is NSTableView table: table.HeaderView = header; break;
                    case NSTableColumn column when parent is NSTableView table: table.AddColumn(column); break;
                    case NSMenuItem item when parent is NSMenu menu: menu.AddItem(item); break;
                    case NSMenu menu when parent is NSMenuItem item: item.Submenu = menu; break;
                    case NSMenu menu when parent is NSView view: view.Menu = menu; break;
                }
            }
            foreach (var child in element.Elements().Where(e => e.Name != "connections")) Create(child, objects, made ?? parent);
        }

        /// <summary>
        /// Only the attributes read below are applied. AppKit's decoding also restores frames,
        /// fonts, images and the other archived properties.
        /// </summary>
        static void Configure(object made, XElement element)
        {
            string Attr(string name) => (string)element.Attribute(name);
            switch (made)
            {
                case NSTableColumn column:
                    column.Identifier = Attr("identifier");
                    column.Title = Attr("title") ?? column.Identifier;
                    column.Hidden = Attr("hidden") == "YES";
                    if (Attr("sortKey") != null) column.SortDescriptorPrototype = new NSSortDescriptor(Attr("sortKey"), true);
                    break;
                case NSMenuItem item:
                    item.Title = Attr("title");
                    item.Identifier = Attr("identifier");
                    item.IsSeparatorItem = Attr("isSeparatorItem") == "YES";
                    item.Tag = int.Parse(Attr("tag") ?? "0");
                    break;
                case NSMenu menu:
                    menu.Title = Attr("title");
                    break;
                case NSView view:
                    view.Identifier = Attr("identifier");
                    view.Hidden = Attr("hidden") == "YES";
                    if (view is NSButton button)
                    {
                        button.Title = Attr("title");
                        if (Attr("type") == "check") button.SetButtonType(NSButtonType.Switch);
                        button.State = Attr("state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off;
                    }
                    if (view is NSControl control)
                    {
                        control.Tag = int.Parse(Attr("tag") ?? "0");
                        if (Attr("stringValue") != null) control.StringValue = Attr("stringValue");
                    }
                    if (view is NSPopUpButton popUp) foreach (var title in element.Elements("item").Select(i => (string)i.Attribute("title"))) popUp.AddItem(title);
                    break;
            }
        }

        /// <summary>Sets the outlets and actions of the element's connections.</summary>
        void Connect(XElement element, Dictionary<string, object> objects, NSObject controller)
        {
            var connections = element.Element("connections");
            if (connections == null || !objects.TryGetValue((string)element.Attribute("id"), out var source)) return;
            foreach (var outlet in connections.Elements("outlet"))
            {
                SetProperty(source, (string)outlet.Attribute("property"), objects[(string)outlet.Attribute("destination")]);
            }
            foreach (var action in connections.Elements("action"))
            {
                var target = (NSObject)objects[(string)action.Attribute("target")];
                var selector = new Selector((string)action.Attribute("selector"));
                if (source is NSControl control) { control.Target = target; control.Action = selector; }
                else if (source is NSMenuItem item) { item.Target = target; item.Action = selector; }
            }
            foreach (var segue in connections.Elements("segue").Where(s => (string)s.Attribute("kind") != "relationship"))
            {
                if (controller == null && !(source is NSMenuItem)) continue;
                EventHandler trigger = (o, e) =>
                {
                    var presenter = controller as NSViewController ?? NSApplication.SharedApplication.Windows.LastOrDefault()?.ContentViewController;
                    var made = new NSStoryboardSegue((string)segue.Attribute("identifier"), presenter, InstantiateScene(Element((string)segue.Attribute("destination"))), (string)segue.Attribute("kind"));
                    presenter?.PrepareForSegue(made, (NSObject)source);
                    Present(made, presenter);
                };
                if (source is NSControl control) control.Activated += trigger;
                else if (source is NSMenuItem item) item.Activated += trigger;
            }
        }

        static void SetProperty(object target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
                if (property != null) { property.SetValue(target, value); return; }
            }
            throw new InvalidOperationException($"{target.GetType().Name} has no outlet {name}");
        }

        internal NSStoryboardSegue MakeSegue(XElement scene, string identifier, NSViewController source)
        {
            var segue = scene?.Element("connections")?.Elements("segue").FirstOrDefault(s => (string)s.Attribute("identifier") == identifier);
            if (segue == null) return null;
            return new NSStoryboardSegue(identifier, source, InstantiateScene(Element((string)segue.Attribute("destination"))), (string)segue.Attribute("kind"));
        }

        /// <summary>
        /// Only the "sheet" kind is handled on its own. Any other view controller segue, such as
        /// modal or popover, opens a plain new window here, where AppKit runs a modal window or
        /// shows a popover.
        /// </summary>
        internal void Present(NSStoryboardSegue segue, NSViewController presenter)
        {
            switch (segue.DestinationController)
            {
                case NSWindowController windowController: windowController.ShowWindow(presenter); break;
                case NSViewController controller when segue.Kind == "sheet" && presenter != null: presenter.PresentViewControllerAsSheet(controller); break;
                case NSViewController controller:
                    new NSWindow { ContentViewController = controller }.MakeKeyAndOrderFront(presenter);
                    break;
            }
        }
    }
}

// Stands in for Apple's bindings (Xamarin.Mac): AppKit's application, windows, view controllers and
// storyboards, headless. NSApplication.Main loads Info.plist and the storyboard it names, creates the
// app delegate, shows the initial window and runs the main loop until Terminate, or until the last
// window closes and the delegate says the app should then end.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
    }

    /// <summary>The main thread's queue: work posted from any thread runs in order on the thread that runs the loop.</summary>
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
        public void Post(Action action) => queue.Add(action);

        /// <summary>Runs the queued work until the condition holds; with no condition, only what is queued now.</summary>
        public void Run(Func<bool> until = null, TimeSpan? timeout = null)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromDays(1));
            try
            {
                while (until == null ? queue.Count > 0 : !until() && DateTime.UtcNow < end)
                {
                    if (queue.TryTake(out var action, 50)) action();
                }
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }
    }

    public class NSApplication : NSResponder
    {
        public static NSApplication SharedApplication { get; private set; } = new NSApplication();
        public static MainLoop MainLoop { get; } = new MainLoop();
        public NSApplicationDelegate Delegate { get; set; }
        public NSMenu MainMenu { get; set; }
        public List<NSWindow> Windows { get; } = new List<NSWindow>();
        public bool IsRunning { get; private set; }

        public static void Init() => SharedApplication = new NSApplication();

        /// <summary>
        /// Only the NSMainStoryboardFile key of Info.plist is read, and a missing key throws.
        /// AppKit can also start from a main nib or from no interface file, and it reads other keys
        /// such as the principal class.
        /// </summary>
        public static void Main(string[] args)
        {
            var plist = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist"));
            var keys = plist.Descendants("key").ToList();
            var storyboardName = (string)keys.First(k => k.Value == "NSMainStoryboardFile").ElementsAfterSelf().First();
            var storyboard = NSStoryboard.FromName(storyboardName, null);
            SynchronizationContext.SetSynchronizationContext(MainLoop);
            var app = SharedApplication;
            app.Delegate = storyboard.InstantiateApplicationDelegate();
            app.MainMenu = storyboard.MainMenu;
            app.IsRunning = true;
            app.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification", app));
            var initial = storyboard.InstantiateInitialController();
            if (initial is NSWindowController windowController) windowController.ShowWindow(app);
            MainLoop.Run(() => !app.IsRunning);
        }

        /// <summary>
        /// Here Terminate only tells the delegate and ends the loop, so Main returns. AppKit's
        /// terminate first asks the delegate's ApplicationShouldTerminate and then exits the
        /// process without returning.
        /// </summary>
        public void Terminate(NSObject sender)
        {
            if (!IsRunning) return;
            Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification", this));
            IsRunning = false;
        }

        internal void WindowClosed(NSWindow window)
        {
            Windows.Remove(window);
            if (Windows.Count == 0 && Delegate != null && Delegate.ApplicationShouldTerminateAfterLastWindowClosed(this)) Terminate(this);
        }

        /// <summary>Sends an action to its target, or else to the controllers of the windows, newest first.</summary>
        public static void SendAction(Selector action, NSObject target, NSObject sender)
        {
            if (target != null) { Runtime.Send(target, action.Name, sender); return; }
            // With no target, AppKit walks the responder chain from the key window's first
            // responder, and its sendAction returns whether the action was handled. This stub
            // checks only window content and sheet controllers and then the delegate, and returns
            // nothing.
            foreach (var window in SharedApplication.Windows.AsEnumerable().Reverse().ToList())
            {
                foreach (var controller in window.Controllers())
                {
                    if (Runtime.Responds(controller, action.Name)) { Runtime.Send(controller, action.Name, sender); return; }
                }
            }
            if (Runtime.Responds(SharedApplication.Delegate, action.Name)) Runtime.Send(SharedApplication.Delegate, action.Name, sender);
        }
    }

    public class NSWindow : NSResponder
    {
        NSViewController contentViewController;
        public NSWindow() { }
        public string Identifier { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; private set; }
        public NSWindowController WindowController { get; internal set; }
        public NSResponder FirstResponder { get; private set; }

        public NSViewController ContentViewController
        {
            get => contentViewController;
            set { contentViewController = value; if (value != null) value.View.Window = this; }
        }

        internal IEnumerable<NSViewController> Controllers()
        {
            if (contentViewController == null) yield break;
            foreach (var presented in contentViewController.PresentedViewControllers.AsEnumerable().Reverse()) yield return presented;
            yield return contentViewController;
        }

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            if (!NSApplication.SharedApplication.Windows.Contains(this)) NSApplication.SharedApplication.Windows.Add(this);
            if (IsVisible) return;
            IsVisible = true;
            contentViewController?.Appear();
        }

        public void OrderFront(NSObject sender) => MakeKeyAndOrderFront(sender);
        public void OrderOut(NSObject sender) => IsVisible = false;
        /// <summary>
        /// Every responder is accepted here. AppKit asks the responder's AcceptsFirstResponder and
        /// the old responder's ResignFirstResponder, and returns false when either refuses.
        /// </summary>
        public bool MakeFirstResponder(NSResponder responder) { FirstResponder = responder; return true; }

        public void Close()
        {
            if (!NSApplication.SharedApplication.Windows.Contains(this)) return;
            contentViewController?.ViewWillDisappear();
            IsVisible = false;
            NSApplication.SharedApplication.WindowClosed(this);
        }
    }

    public class NSWindowController : NSResponder
    {
        public NSWindowController() { }
        public NSWindowController(IntPtr handle) : base(handle) { }
        public NSWindow Window { get; set; }
        public NSViewController ContentViewController { get => Window?.ContentViewController; set => Window.ContentViewController = value; }
        public NSStoryboard Storyboard { get; internal set; }

        public virtual void ShowWindow(NSObject sender) => Window.MakeKeyAndOrderFront(sender);
        public void Close() => Window?.Close();
    }

    public class NSStoryboardSegue : NSObject
    {
        public string Identifier { get; }
        public NSObject SourceController { get; }
        public NSObject DestinationController { get; }
        public string Kind { get; }
        public NSStoryboardSegue(string identifier, NSObject source, NSObject destination, string kind)
        {
            Identifier = identifier;
            SourceController = source;
            DestinationController = destination;
            Kind = kind;
        }
    }

    public class NSViewController : NSResponder
    {
        NSView view;
        internal Action LoadViewAction;

        public NSViewController() { }
        public NSViewController(IntPtr handle) : base(handle) { }
        public NSStoryboard Storyboard { get; internal set; }
        internal XElement SceneElement { get; set; }
        public NSObject RepresentedObject { get; set; }
        public NSViewController PresentingViewController { get; private set; }
        public List<NSViewController> PresentedViewControllers { get; } = new List<NSViewController>();

        public NSView View
        {
            get
            {
                if (view == null)
                {
                    view = new NSView();
                    var load = LoadViewAction;
                    LoadViewAction = null;
                    load?.Invoke();
                    ViewDidLoad();
                }
                return view;
            }
            set => view = value;
        }

        public virtual void ViewDidLoad() { }
        public virtual void ViewWillAppear() { }
        public virtual void ViewDidAppear() { }
        public virtual void ViewWillDisappear() { }
        public virtual void PrepareForSegue(NSStoryboardSegue segue, NSObject sender) { }

        internal void Appear()
        {
            _ = View;
            ViewWillAppear();
            ViewDidAppear();
        }

        /// <summary>Shows the controller over this one's window, as a sheet.</summary>
        public void PresentViewControllerAsSheet(NSViewController controller)
        {
            controller.PresentingViewController = this;
            PresentedViewControllers.Add(controller);
            controller.View.Window = View.Window;
            controller.Appear();
        }

        public void DismissViewController(NSViewController controller)
        {
            if (!PresentedViewControllers.Remove(controller)) return;
            controller.ViewWillDisappear();
            controller.PresentingViewController = null;
        }

        /// <summary>Runs a segue of this controller's scene: makes its destination, lets this controller prepare it, then shows it.</summary>
        public virtual void PerformSegue(string identifier, NSObject sender)
        {
            var segue = Storyboard?.MakeSegue(SceneElement, identifier, this);
            // AppKit raises an Objective-C exception for an unknown segue identifier, while this
            // stub throws InvalidOperationException.
            if (segue == null) throw new InvalidOperationException($"No segue named {identifier}");
            PrepareForSegue(segue, sender);
            Storyboard.Present(segue, this);
        }
    }
}

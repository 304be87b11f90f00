// Stands in for Apple's bindings (Xamarin.Mac): Foundation, headless, with only what the app calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public string Name { get; }
        public RegisterAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public string Selector { get; }
        public ExportAttribute(string selector) { Selector = selector; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector) { }
    }

    public class NSObjectFlag { }

    public class NSCoder : NSObject { }

    [Flags] public enum NSKeyValueObservingOptions { New = 1, Old = 2 }

    public class NSObservedChange { }

    public class NSObject : IDisposable
    {
        static long lastHandle;
        public IntPtr Handle { get; }

        public NSObject() { Handle = new IntPtr(System.Threading.Interlocked.Increment(ref lastHandle)); }
        public NSObject(IntPtr handle) { Handle = handle == IntPtr.Zero ? new IntPtr(System.Threading.Interlocked.Increment(ref lastHandle)) : handle; }
        public NSObject(NSCoder coder) : this() { }
        public NSObject(NSObjectFlag flag) : this() { }

        /// <summary>Queues the action on the main loop that NSApplication runs.</summary>
        public void BeginInvokeOnMainThread(Action action) => AppKit.NSApplication.MainLoop.Post(action);

        /// <summary>Key-value observing: observers added with AddObserver hear each change.</summary>
        readonly List<(string Key, Action<NSObservedChange> Observer)> observers = new List<(string, Action<NSObservedChange>)>();
        public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
        {
            observers.Add((key, observer));
            // Always returns null, where Xamarin.Mac returns a token whose disposal removes the
            // observer; here an observer can't be removed, and the options are ignored.
            return null;
        }
        public void WillChangeValue(string key) { }
        public void DidChangeValue(string key)
        {
            foreach (var o in observers.Where(o => o.Key == key).ToList()) o.Observer(new NSObservedChange());
        }

        /// <summary>
        /// An empty body here, where Xamarin.Mac releases the native object behind the handle.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class NSString : NSObject
    {
        readonly string value;
        public NSString(string value) { this.value = value; }
        public override string ToString() => value;
        public static implicit operator string(NSString s) => s?.value;
    }

    public class NSNotification : NSObject
    {
        public NSObject Object { get; }
        public string Name { get; }
        public NSNotification(string name, NSObject obj) { Name = name; Object = obj; }
    }

    public class NSUrl : NSObject
    {
        readonly Uri uri;
        public NSUrl(string url) { uri = new Uri(url, UriKind.RelativeOrAbsolute); }
        public static NSUrl FromFilename(string path) => new NSUrl("file://" + path);
        public string Path => uri.IsAbsoluteUri ? Uri.UnescapeDataString(uri.AbsolutePath) : uri.OriginalString;
        public string RelativePath => Path;
        public override string ToString() => uri.OriginalString;
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrl Url { get; }
        public NSUrlRequest(NSUrl url) { Url = url; }
    }

    public class NSIndexSet : NSObject, IEnumerable<nuint>
    {
        protected readonly SortedSet<nuint> Indexes = new SortedSet<nuint>();
        public NSIndexSet() { }
        public NSIndexSet(nint index) { Indexes.Add((nuint)index); }
        public nuint Count => (nuint)Indexes.Count;
        public nuint FirstIndex => Indexes.Count == 0 ? nuint.MaxValue : Indexes.Min;
        public bool Contains(nuint index) => Indexes.Contains(index);
        public IEnumerator<nuint> GetEnumerator() => Indexes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NSMutableIndexSet : NSIndexSet
    {
        public void Add(nuint index) => Indexes.Add(index);
    }

    public class NSSortDescriptor : NSObject
    {
        public string Key { get; }
        public bool Ascending { get; }
        public NSSortDescriptor(string key, bool ascending) { Key = key; Ascending = ascending; }
    }

    public enum NSNumberFormatterStyle { None = 0, Decimal = 1 }

    public class NSFormatter : NSObject
    {
        public NSFormatter() { }
        public NSFormatter(NSCoder coder) { }
        public NSFormatter(NSObjectFlag flag) { }
        public NSFormatter(IntPtr handle) : base(handle) { }
        public virtual bool IsPartialStringValid(string partialString, out string newString, out NSString error)
        {
            newString = partialString;
            error = null;
            return true;
        }
    }

    public class NSNumberFormatter : NSFormatter
    {
        public NSNumberFormatter() { }
        public NSNumberFormatter(NSCoder coder) { }
        public NSNumberFormatter(NSObjectFlag flag) { }
        public NSNumberFormatter(IntPtr handle) : base(handle) { }
        public NSNumberFormatterStyle NumberStyle { get; set; }
        public bool UsesGroupingSeparator { get; set; }
        public bool AllowsFloats { get; set; }
        public nint MinimumFractionDigits { get; set; }
        public nint MaximumFractionDigits { get; set; }
        public bool AlwaysShowsDecimalSeparator { get; set; }
    }

    public struct NSOperatingSystemVersion
    {
        public nint Major;
        public nint Minor;
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
        /// <summary>
        /// A fixed version, where AppKit reports the system actually running.
        /// </summary>
        public NSOperatingSystemVersion OperatingSystemVersion => new NSOperatingSystemVersion { Major = 11, Minor = 0 };
    }

    public class NSError : NSObject
    {
        public string LocalizedDescription { get; }
        public NSError(string description) { LocalizedDescription = description; }
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public string Name { get; }
        public Selector(string name) { Name = name; }
    }

    /// <summary>
    /// Sends a selector to an object: calls the method that carries [Export] or [Action] with that selector.
    /// </summary>
    public static class Runtime
    {
        public static bool Responds(object target, string selector) => Find(target, selector) != null;

        public static object Send(object target, string selector, params object[] args)
        {
            var method = Find(target, selector);
            return method?.Invoke(target, args);
        }

        static System.Reflection.MethodInfo Find(object target, string selector)
        {
            if (target == null) return null;
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var method in type.GetMethods(all | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var export = (Foundation.ExportAttribute)Attribute.GetCustomAttribute(method.GetBaseDefinition(), typeof(Foundation.ExportAttribute))
                        ?? (Foundation.ExportAttribute)Attribute.GetCustomAttribute(method, typeof(Foundation.ExportAttribute));
                    if (export?.Selector == selector) return method;
                }
            }
            return null;
        }
    }
}

// Stands in for Apple's bindings (Xamarin.Mac): WebKit, with no browser. A request records its
// address and tells the navigation delegate that it started and finished.
using System;
using System.Threading.Tasks;
using Foundation;

namespace WebKit
{
    public interface IWKNavigationDelegate { }
    public interface IWKUIDelegate { }

    public class WKNavigation : NSObject { }

    public class WKNavigationDelegate : NSObject, IWKNavigationDelegate
    {
        public virtual void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation) { }
        public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation) { }
    }

    public class WKWebView : AppKit.NSView
    {
        public WKWebView(IntPtr handle) : base(handle) { }
        public WKNavigationDelegate NavigationDelegate { get; set; }
        public NSUrl Url { get; private set; }
        public string Html { get; private set; }

        public WKNavigation LoadRequest(NSUrlRequest request)
        {
            Url = request.Url;
            var navigation = new WKNavigation();
            NavigationDelegate?.DidStartProvisionalNavigation(this, navigation);
            NavigationDelegate?.DidFinishNavigation(this, navigation);
            return navigation;
        }

        public WKNavigation LoadHtmlString(string html, NSUrl baseUrl)
        {
            Html = html;
            return new WKNavigation();
        }

        /// <summary>
        /// The script is ignored and the last HTML string, or an empty string, comes back; WebKit
        /// runs the script in the page.
        /// </summary>
        public Task<NSObject> EvaluateJavaScriptAsync(NSString script) => Task.FromResult<NSObject>(new NSString(Html ?? ""));
    }
}

/*
 * Watches a WKWebView's page loads and turns arrivals at specific service addresses into events
 * for its owner. When the user-validation or payment-link page finishes loading, it reads the
 * rendered HTML through JavaScript, takes the JSON text from the first pre element and
 * deserializes it into a UserAccount or Auth0PaypalLink before raising an event. Reaching the
 * login path after a logout, or starting to navigate to the callback address, raises
 * HideWindowRequest instead.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using ZalvaVex.Core.Models;
using Foundation;
using System;
using System.Linq;
using WebKit;
using NLog;

namespace ZalvaVex.Mac.Delegates
{
    public class WebViewerNavDelegate: WKNavigationDelegate
    {
        /// <summary>
        /// The owner sets this before loading the logout address; while it is true, any finished
        /// load whose path is /u/login is treated as the end of a logout.
        /// </summary>
        public bool CloseOnLogout = false;

        public event EventHandler<SubscriptionCreatedEventArgs> SubscriptionCreated;
        public event EventHandler<LoginEventArgs> LoginResultReceived;
        public event EventHandler HideWindowRequest;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Being an async void override, errors from the script call, HTML parse or JSON
        /// deserialization can only be caught here; they are logged and no event fires.
        /// </summary>
        public override async void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            try
            {
                // Check for callbacks
                if (webView.Url.ToString().ToLower() == "https://app-service.example/api/validateuser")
                {
                    // The comparison above lowercases the whole URL, so case differences match but
                    // any added query string does not; the JSON arrives as text inside the
                    // rendered page, hence the HTML parse.
                    NSObject Result = await webView.EvaluateJavaScriptAsync(new NSString("document.documentElement.innerHTML"));
                    HtmlDocument doc = new HtmlDocument();
                    doc.LoadHtml(Result.ToString());

                    // Get the result as JSON
                    HtmlNode pre = doc.DocumentNode.Descendants("pre").FirstOrDefault();
                    // A page without a pre element raises nothing, so the owner keeps waiting.
                    if (pre != null)
                    {
                        var userData = JsonConvert.DeserializeObject<UserAccount>(pre.InnerText);

                        // A body of literal null deserializes to null and the event still fires;
                        // the controller's handler ignores a null UserInfo.
                        LoginResultReceived?.Invoke(this, new LoginEventArgs(userData));
                    }
                }
                else if(CloseOnLogout && webView.Url.RelativePath == "/u/login")
                {
                    // RelativePath ignores the host, so a /u/login path on any host matches while
                    // CloseOnLogout is set.
                    HideWindowRequest?.Invoke(this, new EventArgs());
                }
                else if (webView.Url.ToString().ToLower() == "https://app-service.example/authpaypallink")
                {
                    NSObject Result = await webView.EvaluateJavaScriptAsync(new NSString("document.documentElement.innerHTML"));
                    HtmlDocument doc = new HtmlDocument();
                    doc.LoadHtml(Result.ToString());

                    // Get the result as JSON
                    HtmlNode pre = doc.DocumentNode.Descendants("pre").FirstOrDefault();
                    if (pre != null)
                    {
                        var paypalLink = JsonConvert.DeserializeObject<Auth0PaypalLink>(pre.InnerText);

                        // A payload missing either field is dropped without an event or log entry.
                        if(paypalLink.auth0EmailAddress != null && paypalLink.subscriptionId != null)
                        {
                            SubscriptionCreated?.Invoke(this, new SubscriptionCreatedEventArgs(paypalLink.auth0EmailAddress, paypalLink.subscriptionId));
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Error(e);
            }
        }

        public override void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
        {
            // This runs when navigation begins, so the window is hidden before the callback page
            // renders; unlike the checks above, this match is case-sensitive.
            try
            {
                if (webView.Url.ToString() == "https://app-service.example/callback")
                {
                    HideWindowRequest?.Invoke(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}

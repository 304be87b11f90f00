/*
 * Runs the sign-in window: a web view loads the service's login page and a WebViewerNavDelegate
 * reports what the pages return. ViewDidLoad must create and attach that delegate before Login,
 * Logout or Subscribe run, since each subscribes to its events. The login handler decides access
 * from the returned account (whitelist, active subscription, or trial with a prompt) and either
 * moves to the main view, starts a subscription or logs out. Logging out loads the logout address
 * and relies on the delegate's HideWindowRequest to close the window and, when asked, terminate
 * the app. The flag fields are shared state written by these handlers.
 */
using System;

using AppKit;
using Foundation;
using WebKit;
using ZalvaVex.Mac.Delegates;
using ZalvaVex.Core;
using ZalvaVex.Core.Models;
using NLog;

namespace ZalvaVex.Mac
{
    [Register("WKWebViewController")]
    public class WKWebViewController : NSViewController, IWKNavigationDelegate, IWKUIDelegate
    {
        /// <summary>
        /// Set by whichever login or subscription path grants access; checked after the login
        /// decision to trigger the segue to the main view.
        /// </summary>
        bool isAuthorized;
        bool isTrial;
        bool isActive;
        /// <summary>
        /// Once set by Subscribe it stays true, so any later disappearance of this view logs out
        /// and terminates the app.
        /// </summary>
        bool isSubscribing;

        WebViewerNavDelegate navDelegate;

        UserAccount User;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<LoginEventArgs> LoginResultReceived;

        [Outlet]
        WKWebView WebViewer { get; set; }

        public WKWebViewController (IntPtr handle) : base (handle)
        {

        }

        /// <summary>
        /// Closing this window on the main-view segue leaves only the destination on screen.
        /// </summary>
        public override void PrepareForSegue(NSStoryboardSegue segue, NSObject sender)
        {
            base.PrepareForSegue(segue, sender);
            try
            {
                if (segue.Identifier == "ShowMainView")
                {
                    _ = segue.DestinationController;

                    this.View.Window.Close();
                }
            }
            catch(Exception e)
            {
                Logger.Error(e);
            }

        }

        public override void ViewWillDisappear()
        {
            if (isSubscribing)
            {
                Logout(true);
            }
        }

        /// <summary>
        /// The delegate is created here and reused by every later call, so the event handlers they
        /// add all attach to this one instance.
        /// </summary>
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            navDelegate = new WebViewerNavDelegate();
            WebViewer.NavigationDelegate = navDelegate;

            Login();
        }

        public void Login()
        {
            try
            {
                WebViewer.LoadRequest(new NSUrlRequest(new NSUrl("https://app-service.example/auth/applogin")));

                // Example: a non-whitelisted trial user without an active subscription who answers
                // No gets isAuthorized true, goes to the main view and is logged out of the web
                // session; an expired user who answers No is logged out with closeApp true, ending
                // the app.
                navDelegate.LoginResultReceived += (o, s) =>
                {
                    if (s.UserInfo != null)
                    {
                        // Replaces the JSON page so it is no longer shown before the next step.
                        WebViewer.LoadHtmlString(@"<html<body><p></p></body></html>", null);
                        Logger.Info(s.UserInfo.EmailAddress + " logged in at " + DateTime.Now.ToString());

                        User = s.UserInfo;

                        isTrial = User.IsTrial;

                        // Stop the authorization process if the user is whitelisted
                        if (User.IsWhiteListed)
                        {
                            isAuthorized = true;
                        }
                        else
                        {
                            // isActive is only read from the account here, so a whitelisted user
                            // leaves it at its previous value.
                            isActive = User.IsSubscriptionActive;

                            if (isActive)
                            {
                                isAuthorized = true;
                            }
                            else
                            {
                                if (isTrial)
                                {
                                    if (ShowAlertBox(NSAlertStyle.Informational, "You are currently in your free trial period. Would you like to go ahead and subscribe now?", "Subscribe?", AlertButtons.YesNo) == AlertResult.Yes)
                                    {
                                        Subscribe();
                                    }
                                    else
                                    {
                                        isAuthorized = true;
                                    }
                                }
                                else
                                {
                                    if (ShowAlertBox(NSAlertStyle.Informational, "The free trial for this account or previous subscription has expired. Would you like to start a new subscription?", "No Active Subscription", AlertButtons.YesNo) == AlertResult.Yes)
                                    {
                                        Subscribe();
                                    }
                                    else
                                    {
                                        Logout(true);
                                    }
                                }
                            }
                        }

                        // When Subscribe was chosen, isAuthorized stays false here and the segue
                        // instead happens from the SubscriptionCreated handler.
                        if (isAuthorized)
                        {
                            PerformSegue("ShowMainView", this);
                            // The web session is ended after the segue, while the app keeps
                            // running.
                            Logout(false);
                        }

                    }
                };

                // Hides without closing, so the window can be brought back, as Subscribe does with
                // OrderFront.
                navDelegate.HideWindowRequest += (o, s) =>
                {
                    View.Window.OrderOut(this);
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                NSAlert alert = new NSAlert { AlertStyle = NSAlertStyle.Critical, MessageText = "Error", InformativeText = "There was an error in the login process\n\nError: " + e.Message };
                alert.RunModal();
            }
        }

        /// <summary>
        /// Completion is detected by the delegate once the web view lands on the /u/login path,
        /// which raises HideWindowRequest and runs every handler added so far in subscription
        /// order: the Login handler's OrderOut first, then the ones added here.
        /// </summary>
        public void Logout(Boolean closeApp)
        {
            try
            {
                // Must be set before the load starts, or the landing on the login path would not
                // be recognized as a logout.
                navDelegate.CloseOnLogout = true;
                WebViewer.LoadRequest(new NSUrlRequest(new NSUrl("https://app-service.example/auth/logout")));

                // Handlers added here are never removed, so every later HideWindowRequest,
                // including one from the callback address, also runs each handler from earlier
                // calls with their own closeApp values.
                navDelegate.HideWindowRequest += (o, s) =>
                {
                    View.Window.Close();
                    if (closeApp)
                    { 
                        AppDelegate.Terminate(this);
                    }
                };
            }
            catch(Exception e)
            {
                Logger.Error(e);
            }
        }

        public void Subscribe()
        {

            try
            {
                // Needs User from a prior login result; a null User throws here and the error is
                // only logged.
                NSUrl subscribeUrl = new NSUrl("https://app-service.example/subscribe/" + User.EmailAddress);
                isSubscribing = true;

                WebViewer.LoadRequest(new NSUrlRequest(subscribeUrl));
                // Brings the window back to the front because the login flow may have ordered it
                // out.
                View.Window.OrderFront(this);

                // The account is marked active locally from the event data rather than by fetching
                // it again from the service.
                navDelegate.SubscriptionCreated += (o, s) =>
                {
                    View.Window.OrderOut(this);
                    User.IsSubscriptionActive = true;
                    User.SubScriptionId = s.SubscriptionId;
                    isActive = true;
                    isAuthorized = true;

                    // Logs out before the alert and segue so the web session ends while the app
                    // continues.
                    Logout(false);

                    ShowAlertBox(NSAlertStyle.Informational, "Thank you for subscribing to Tempo. You are being redirected to the main app.", "Success", AlertButtons.OK);
                    PerformSegue("ShowMainView", this);
                };
            }
            catch(Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Maps an NSAlert result to AlertResult; buttons are added in order, so the first returns
        /// 1000 and the second 1001.
        /// </summary>
        private AlertResult ShowAlertBox(NSAlertStyle alertStyle, string bodyText, string title, AlertButtons buttons)
        {
            NSAlert alert = new NSAlert
            {
                AlertStyle = alertStyle,
                InformativeText = bodyText,
                MessageText = title
            };

            switch (buttons)
            {
                case AlertButtons.OK:
                    alert.AddButton("OK");
                    break;
                case AlertButtons.YesNo:
                    alert.AddButton("Yes");
                    alert.AddButton("No");
                    break;
                default:
                    break;
            }

            // RunModal blocks until the user clicks a button.
            nint result = alert.RunModal();

            // Example: with YesNo, clicking No returns 1001 and maps to No; any result not matched
            // below, including from an alert with no buttons added, maps to OK.
            if (buttons == AlertButtons.OK && result == 1000)
            {
                return AlertResult.OK;
            }
            else if (buttons == AlertButtons.YesNo && result == 1000)
            {
                return AlertResult.Yes;
            }
            else if (buttons == AlertButtons.YesNo && result == 1001)
            {
                return AlertResult.No;
            }
            else
            {
                return AlertResult.OK;
            }
        }

        /// <summary>
        /// Disposes the web view outlet and clears the reference so it is not used afterward.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (WebViewer != null)
            {
                WebViewer.Dispose();
                WebViewer = null;
            }
        }

    }
}

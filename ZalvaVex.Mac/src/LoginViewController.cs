/*
 * Runs the sign-in sequence when the login view is about to appear, then opens the main window for
 * an entitled user. It loads the stored settings and shows a one-time notice, recording that the
 * notice was shown. It then signs the user in through the API layer and fetches the user's record.
 * If the account has an active subscription, a trial or super-user status, the record is stored in
 * the settings and the main window is shown from the Main storyboard. The login window is closed
 * on every exit path.
 */
using System;

using AppKit;
using Foundation;
using ZalvaVex.Core.Api;
using ZalvaVex.Core;

namespace ZalvaVex.Mac
{
    [Register("LoginViewController")]
    public class LoginViewController : NSViewController
    {

        static NLog.Logger Logger = NLogger.Logger;

        public LoginViewController(IntPtr handle) : base(handle)
        {

        }

        [Outlet]
        private NSProgressIndicator ProgressIndicator { get; set; }

        [Outlet]
        private NSTextField ProgressLabel { get; set; }

        /// <summary>
        /// Declared async void, so AppKit gets control back at the first await and the remaining
        /// steps run as each call completes.
        /// </summary>
        public async override void ViewWillAppear()
        {
            //do all the stuffs, and close the window

            try
            {

                ProgressIndicator.StartAnimation(this);

                // Settings must be loaded before HasMigrated and User are read or written below.
                TempoSettings.LoadSettings();

                // The flag is saved right after the notice is shown, so the notice appears only
                // once across launches.
                if (!TempoSettings.HasMigrated)
                {
                    ViewController.ShowAlertBox(NSAlertStyle.Informational, "Thank you for updating to the latest version of Tempo. To better serve and protect you, we have moved to a new login system.\n\nAfter clicking OK, the new login screen will appear. Click Sign Up Now below the Sign in button to create your new account\n\nNote: If you previously had/have a Tempo account with a subscription, use the same email address and your information will automatically transfer.", "Migrate Subscription?", AlertButtons.OK);
                    TempoSettings.HasMigrated = true;
                    TempoSettings.SaveSettings();
                }

                try
                {
                    // The sign-in outcome is read back from ApiFunctions.AuthResult rather than
                    // from a return value. Null means no result was obtained, and the view just
                    // falls through to closing.
                    await ApiFunctions.LoginUser(AppDelegate.PublicClientApp, AppDelegate.PolicySignUpSignIn, AppDelegate.AuthorityResetPassword, AppDelegate.ApiScopes, new NSWindow().Handle);

                    if (ApiFunctions.AuthResult != null)
                    {
                        ProgressLabel.StringValue = "Getting user information...";
                        var userModel = await ApiFunctions.GetUserInfo();

                        // A user who matches none of the three flags gets no main window and no
                        // message; the finally block still closes the login window.
                        if (userModel.IsSubscriptionActive || userModel.IsTrial || userModel.IsSuperUser)
                        {
                            TempoSettings.User = userModel;

                            var mainStoryboard = NSStoryboard.FromName("Main", null);
                            var window = mainStoryboard.InstantiateControllerWithIdentifier("MainWindowController") as NSWindowController;
                            window.ShowWindow(this);
                        }
                    }

                    return;
                }
                catch (Exception error)
                {
                    // Cancellation is recognised by the exception's message text. A user who backs
                    // out of sign-in therefore sees no alert before the application is marked to
                    // close.
                    if (error.Message != "AuthenticationCanceledException")
                    {
                        ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error logging in. Please contact support if you feel you reached this in error.\n\nError: " + error.Message, "Error", AlertButtons.OK);
                    }

                    ((AppDelegate)NSApplication.SharedApplication.Delegate).ShouldCloseApplication = true;
                    View.Window.Close();

                    return;
                }

            }
            catch (Exception e)
            {
                // Failures outside the sign-in block, such as loading or saving settings, are only
                // logged.
                Logger.Error(e);
               

                return;
            }
            finally
            {
                ((AppDelegate)NSApplication.SharedApplication.Delegate).ShouldCloseApplication = true;
                // This runs after every return above, so the login window closes whether or not
                // the main window was opened.
                View.Window.Close();
            }
        }

        void ReleaseDesignerOutlets()
        {
            if (ProgressIndicator != null)
            {
                ProgressIndicator.Dispose();
                ProgressIndicator = null;
            }

            if (ProgressLabel != null)
            {
                ProgressLabel.Dispose();
                ProgressLabel = null;
            }
        }
    }
}

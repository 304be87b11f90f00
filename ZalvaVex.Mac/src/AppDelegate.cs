/*
 * Builds one shared sign-in client from the B2C constants when the delegate is created, starts
 * logging once launch finishes, and decides whether to quit after the last window closes. The
 * static fields compose the authority URLs, and PublicClientApp stays null until the constructor
 * runs.
 */
using AppKit;
using Foundation;
using Microsoft.Identity.Client;

namespace ZalvaVex.Mac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /* Azure AD B2C Coordinates */
        private static readonly string TenantName = "sampletenantb2c";
        private static readonly string Tenant = TenantName + ".onmicrosoft.com";
        private static readonly string AzureAdB2CHostname = TenantName + ".b2clogin.com";
        private static readonly string ClientId = "YOUR_CLIENT_ID";
        private static readonly string RedirectUri = $"https://{TenantName}.b2clogin.com/oauth2/nativeclient";

        /// <summary>
        /// The authority strings below are computed once when the type initializes, so reassigning
        /// a policy later leaves them unchanged.
        /// </summary>
        public static string PolicySignUpSignIn = "B2C_1_signupsignin";
        public static string PolicyEditProfile = "B2C_1_profileedit";
        public static string PolicyResetPassword = "B2C_1_passwordreset";
        public static string[] ApiScopes = { $"https://{Tenant}/samplewebapi/app.login", $"https://{Tenant}/samplewebapi/app.library" };

        /// <summary>
        /// Static fields initialize in textual order, so this must stay below Tenant and
        /// AzureAdB2CHostname. The trailing slash lets a policy append directly, e.g.
        /// .../tfp/sampletenantb2c.onmicrosoft.com/B2C_1_signupsignin.
        /// </summary>
        private static string AuthorityBase = $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";
        public static string AuthoritySignUpSignIn = AuthorityBase + PolicySignUpSignIn;
        public static string AuthorityEditProfile = AuthorityBase + PolicyEditProfile;
        public static string AuthorityResetPassword = AuthorityBase + PolicyResetPassword;

        /// <summary>
        /// False by default, so closing the last window keeps the app running.
        /// </summary>
        public bool ShouldCloseApplication { get; set; } = false;
        public static IPublicClientApplication PublicClientApp { get; private set; }

        public AppDelegate()
        {
            // Every new AppDelegate replaces the static client.
            AppDelegate.PublicClientApp = PublicClientApplicationBuilder.Create(ClientId)
                .WithB2CAuthority(AuthoritySignUpSignIn)
                .WithRedirectUri(RedirectUri)
                .Build();
        }

        public override void DidFinishLaunching(Foundation.NSNotification notification)
        {
            NLogger.InitializeLogger();
        }

        public override void WillTerminate(Foundation.NSNotification notification)
        {
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return ShouldCloseApplication;
        }

        public static void Terminate(NSObject sender)
        {
            NSApplication.SharedApplication.Terminate(sender);
        }
    }
}

/*
 * Holds a user's account flags and credentials. Constructors cover a login with email and token,
 * an error reference, an empty account, and a debug account. VerifyUser asks the accounts service
 * whether the email and token pair is valid and returns its raw reply text. Failures are logged
 * and returned as the exception message rather than thrown, so callers always get a string.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using NLog;

namespace ZalvaVex.Core.Models
{
    public class UserAccount
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        public string EmailAddress { get; set; }

        public bool IsWhiteListed { get; set; }

        /// <summary>
        /// Defaults to the local time at construction unless it is later overwritten.
        /// </summary>
        public DateTime LastLoggedIn { get; set; } = DateTime.Now;

        public string AuthToken { get; set; }

        public string SubScriptionId { get; set; }

        public DateTime Created { get; set; }

        public bool IsSubscriptionActive { get; set; }

        public bool IsTrial { get; set; }

        public bool ShowArc { get; set; }

        public bool ShowRsc { get; set; }

        public bool ShowShare { get; set; }
        public string ErrorReference { get; set; }
        public DateTime ServerDateTime { get; set; }

        public UserAccount(string emailAddress, string authToken)
        {
            EmailAddress = emailAddress;
            AuthToken = authToken;
        }

        public UserAccount(string errorReference)
        {
            ErrorReference = errorReference;
        }

        public UserAccount()
        {
        }

        /// <summary>
        /// With false, every field keeps its default, exactly as with the empty constructor.
        /// </summary>
        public UserAccount(bool isDebug)
        {
            if (isDebug)
            {
                EmailAddress = "debug.user@mail.example";
                IsWhiteListed = true;
                ShowArc = true;
                ShowRsc = true;
                ShowShare = true;
            }
        }

        public async Task<string> VerifyUser()
        {
            try
            {
                // The base URL comes from ZALVAVEX_ACCOUNTS_URL when it is set, otherwise from the
                // fallback. Email and token are URL-escaped, and null is sent as an empty
                // parameter. An HTTP error status makes GetResponseAsync throw a WebException,
                // which ends in the catch below.
                var response = await WebRequest.Create($"{Environment.GetEnvironmentVariable("ZALVAVEX_ACCOUNTS_URL") ?? "https://accounts.example"}/api/isuservalid?email={Uri.EscapeDataString(EmailAddress ?? string.Empty)}&token={Uri.EscapeDataString(AuthToken ?? string.Empty)}").GetResponseAsync();
                using (response)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                // The error message comes back in the same string channel as a server reply, so
                // callers can tell the two apart only by content.
                return exception.Message;
            }
        }
    }
}

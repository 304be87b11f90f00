/*
 * Wraps HTTP calls to a media service and an MSAL sign-in flow. LoginUser must run first: it
 * stores the sign-in result in the static AuthResult. GetHttpContentWithToken sends that result's
 * access token as a bearer header, and GetUserInfo decodes its ID token to find the user's id.
 * Every request goes through one shared static HttpClient whose default headers are cleared before
 * sending. VerifyUser and IsUpdateAvailable send no token and read the response body as a boolean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Core.Api
{
    public static class ApiFunctions
    {
        /// <summary>
        /// Shared by all calls, so the bearer token goes on each request message rather than on
        /// DefaultRequestHeaders.
        /// </summary>
        static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Read on every access, so a changed environment variable takes effect on the next call.
        /// </summary>
        static string MediaServiceUrl => Environment.GetEnvironmentVariable("ZALVAVEX_MEDIA_SERVICE_URL") ?? "https://media-service.example";
        /// <summary>
        /// Null until LoginUser succeeds; GetUserInfo and GetHttpContentWithToken dereference it
        /// without a check and throw NullReferenceException before sign-in.
        /// </summary>
        public static AuthenticationResult AuthResult;

        #region API Functions
        public static async Task<UserModel> GetUserInfo()
        {
            try
            {
                // Reads the "oid" claim from the token payload; if the claim is absent, id is null
                // and the query ends with "id=".
                var id = ParseIdToken(AuthResult.IdToken)["oid"]?.ToString();
                string url = $"{MediaServiceUrl}/api/user?id={id}";
                string data = await GetHttpContentWithToken(url);

                // GetHttpContentWithToken returns null on non-401 failures, so both a failed
                // request and an empty body end up here.
                if (string.IsNullOrEmpty(data))
                {
                    throw new Exception("No user was found");
                }

                UserModel model = JsonConvert.DeserializeObject<UserModel>(data);

                // Normalised to an empty list so callers can enumerate subscriptions without a
                // null check.
                if (model.LibrarySubscriptions == null)
                {
                    model.LibrarySubscriptions = new List<string>();
                }

                return model;
            }
            catch (UnauthorizedAccessException)
            {
                // A 401 reaches the caller as UnauthorizedAccessException, distinct from other
                // failures.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
        public static async Task<bool> VerifyUser()
        {
            try
            {
                httpClient.DefaultRequestHeaders.Clear();

                // Sends no Authorization header; the query carries only the user id and session id
                // from TempoSettings.User.
                var request = new HttpRequestMessage(HttpMethod.Get, MediaServiceUrl + "/api/user/verifyuser?id=" + TempoSettings.User.Id + "&sessionId=" + TempoSettings.User.SessionId);

                var response = await httpClient.SendAsync(request);
                var data = await response.Content.ReadAsStringAsync();

                // Convert.ToBoolean accepts "True" or "false" in any case; any other body throws
                // FormatException to the caller.
                return Convert.ToBoolean(data);
            }
            catch (Exception)
            {
                throw;
            }
        }
        public static async Task<LibraryModel> GetLibraryRecord(Guid libraryId)
        {
            try
            {
                string url = $"{MediaServiceUrl}/api/library/{libraryId}";

                var data = await GetHttpContentWithToken(url);

                // Null means the request failed with something other than a 401; error-status
                // bodies still reach the deserializer.
                if (data == null)
                {
                    return null;
                }
                else
                {
                    var model = JsonConvert.DeserializeObject<LibraryModel>(data);
                    return model;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Other API Calls
        public static async Task<bool> IsUpdateAvailable(bool isWindows, int major, int minor, int build)
        {
            try
            {
                httpClient.DefaultRequestHeaders.Clear();
                // The booleans render as "True" or "False" in the query string.
                var request = new HttpRequestMessage(HttpMethod.Get, $"{MediaServiceUrl}/api/functions/isappupdateavailable?iswindows={isWindows}&major={major}&minor={minor}&build={build}");

                var response = await httpClient.SendAsync(request);
                var data = await response.Content.ReadAsStringAsync();

                return Convert.ToBoolean(data);
            }
            catch (Exception)
            {
                // Any failure, including an unreachable service or a non-boolean reply, is
                // reported as no update.
                return false;
            }
        }
        #endregion

        #region Authentication
        public static async Task LoginUser(IPublicClientApplication app, string policySignUpSignIn, string authorityResetPassword, string[] apiScopes, IntPtr windowHandle)
        {
            try
            {
                AuthenticationResult authResult = null;

                // With no cached account, FirstOrDefault gives null, silent acquisition raises
                // MsalUiRequiredException, and control falls through to interactive sign-in.
                var accounts = await app.GetAccountsAsync(policySignUpSignIn);
                try
                {
                    authResult = await app.AcquireTokenSilent(apiScopes, accounts.FirstOrDefault()).ExecuteAsync();
                }
                catch (MsalUiRequiredException)
                {
                    try
                    {
                        authResult = await app.AcquireTokenInteractive(apiScopes).WithParentActivityOrWindow(windowHandle).ExecuteAsync();
                    }
                    catch (MsalException msalex)
                    {
                        if (msalex.ErrorCode == "authentication_canceled")
                        {
                            // Cancellation surfaces only as this message text, so callers must
                            // match on the string.
                            throw new Exception("AuthenticationCanceledException");
                        }
                        else if (msalex.ErrorCode == "access_denied" && msalex.Message.Contains("user has forgotten their password"))
                        {
                            // The password-reset case reruns interactive sign-in against the reset
                            // authority with an account-selection prompt.
                            authResult = await app.AcquireTokenInteractive(apiScopes).WithParentActivityOrWindow(windowHandle).WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount).WithB2CAuthority(authorityResetPassword).ExecuteAsync();
                        }
                        else
                        {
                            throw new Exception($"Error Acquiring Token:{System.Environment.NewLine}{msalex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the exceptions thrown above, so callers always see this
                    // prefix followed by the inner exception's full ToString.
                    throw new Exception($"Error Acquiring Token Silently:{System.Environment.NewLine}{ex}");
                }

                // AuthResult is replaced only when a non-empty access token came back; otherwise
                // the previous value stays.
                if (authResult != null)
                {
                    if (string.IsNullOrEmpty(authResult.AccessToken))
                    {
                        throw new Exception("Access token is null (could be expired). Please do interactive log-in again.");
                    }
                    else
                    {
                        AuthResult = authResult;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns the body for any non-401 status, throws on 401, and returns null on any other
        /// exception.
        /// </summary>
        static async Task<string> GetHttpContentWithToken(string url)
        {
            httpClient.DefaultRequestHeaders.Clear();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthResult.AccessToken);
                var response = await httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException();
                }
                var content = await response.Content.ReadAsStringAsync();
                return content;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// A JWT is header.payload.signature, and index 1 holds the claims; a token with no dot
        /// throws IndexOutOfRangeException.
        /// </summary>
        static JObject ParseIdToken(string idToken)
        {
            // Get the piece with actual info about the user.
            idToken = idToken.Split('.')[1];
            idToken = Base64UrlDecode(idToken);
            return JObject.Parse(idToken);
        }
        static string Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: length 10 gives (4 - 2) % 4 = 2, padding to 12, while
            // length 8 gives (4 - 0) % 4 = 0.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            // Get the bytes from the string and return the UTF8 string representation.
            byte[] byteArray = Convert.FromBase64String(s);
            return System.Text.Encoding.UTF8.GetString(byteArray, 0, byteArray.Count());
        }
        #endregion
    }
}

/*
 * Carries a login result: an email and session token, plus an Error string set separately.
 */
namespace TorleLor.Models {
    public class LoginInformation {
        public string Email { get; set; }
        public string SessionToken { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Error is not assigned here, so it stays null until a caller sets it.
        /// </summary>
        public LoginInformation(string email, string sessionToken) {
            Email = email;
            SessionToken = sessionToken;
        }
    }
}

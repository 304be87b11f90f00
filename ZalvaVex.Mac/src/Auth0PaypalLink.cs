namespace ZalvaVex.Mac
{
    /// <summary>
    /// The subscription link that the web sign-up page returns as JSON.
    /// </summary>
    public class Auth0PaypalLink
    {
        public string auth0EmailAddress { get; set; }
        public string subscriptionId { get; set; }

        public Auth0PaypalLink(string auth0EmailAddress, string subscriptionId)
        {
            this.auth0EmailAddress = auth0EmailAddress;
            this.subscriptionId = subscriptionId;
        }
    }
}

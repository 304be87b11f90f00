/*
 * Carries the email address and subscription id read from the payment-link page; the delegate
 * raises it only when both are non-null.
 */
using System;

namespace ZalvaVex.Mac
{
    public class SubscriptionCreatedEventArgs: EventArgs
    {
        public string EmailAddress { get; set; }
        public string SubscriptionId { get; set; }

        public SubscriptionCreatedEventArgs(string email, string subscriptionId)
        {
            this.EmailAddress = email;
            this.SubscriptionId = subscriptionId;
        }
    }
}

/*
 * Plain data holder for a user record: identifiers, session and signup codes, subscription and
 * trial flags, two timestamps, and a list of library subscriptions. It has no behaviour.
 */
using System;
using System.Collections.Generic;

namespace ZalvaVex.Core.Models
{
    public class UserModel
    {

        public string Id { get; set; }

        public string Email { get; set; }

        public string SubscriptionId { get; set; }

        public string ReferralId { get; set; }

        public string SessionId { get; set; }

        public string SignupCode { get; set; }

        public bool IsSuperUser { get; set; }

        public bool IsSubscriptionActive { get; set; }

        public bool IsTrial { get; set; }

        /// <summary>
        /// Has no default, so it stays DateTime.MinValue until assigned.
        /// </summary>
        public DateTime LastLoggedIn { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Starts as null until assigned.
        /// </summary>
        public List<string> LibrarySubscriptions { get; set; }
    }
}

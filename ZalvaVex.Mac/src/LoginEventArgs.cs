/*
 * Carries the account deserialized from the validation page to login handlers; it may be null.
 */
using System;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac
{
    public class LoginEventArgs: EventArgs
    {
        public UserAccount UserInfo { get; set; }

        public LoginEventArgs(UserAccount userInfo)
        {
            this.UserInfo = userInfo;
        }
    }
}

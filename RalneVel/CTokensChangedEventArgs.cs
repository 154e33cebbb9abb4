/*
 * Passes the client's OAuth object to TokensChanged handlers.
 */
using System;

namespace RalneVel
{
    public class CTokensChangedEventArgs : EventArgs
    {
        public CApiOAuth OAuth { get; }

        public CTokensChangedEventArgs(CApiOAuth oAuth)
        {
            OAuth = oAuth;
        }
    }
}

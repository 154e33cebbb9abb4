/*
 * Holds the access and refresh tokens that CApiClient checks before sending OAuth requests. Each
 * token records its type, its value and two timestamps, with an empty value meaning that no token
 * is set.
 */
using System;

namespace RalneVel
{
    #region CApiOAuth
    public class CApiOAuth
    {
        public CApiOAuthAccessToken AccessToken { get; set; } = new CApiOAuthAccessToken();
        public CApiOAuthRefreshToken RefreshToken { get; set; } = new CApiOAuthRefreshToken();

        public CApiOAuth()
        {
            AccessToken = new CApiOAuthAccessToken();
            RefreshToken = new CApiOAuthRefreshToken();
        }

        /// <summary>
        /// Only the access token's value is checked; the refresh token and Expiration are ignored,
        /// so an expired but non-empty token still counts.
        /// </summary>
        public virtual bool HasTokens()
        {
            return !string.IsNullOrEmpty(this.AccessToken?.Value);
        }
    }
    #endregion

    #region CApiOAuthToken
    public enum TokenType
    {
        AccessToken,
        RefreshToken
    }
    public class CApiOAuthToken
    {
        public TokenType Type { get; }
        public string Value { get; set; } = "";
        /// <summary>
        /// Defaults to DateTime.MaxValue, and nothing shown here compares against it.
        /// </summary>
        public DateTime Expiration { get; set; } = DateTime.MaxValue;
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public CApiOAuthToken(TokenType type)
        {
            this.Value = "";
            this.Expiration = DateTime.MaxValue;
            this.CreatedAt = DateTime.Now;
            Type = type;
        }
    }
    #endregion

    #region CApiOAuthAccessToken
    public class CApiOAuthAccessToken : CApiOAuthToken
    {
        public CApiOAuthAccessToken() : base(TokenType.AccessToken)
        {
        }
    }
    #endregion

    #region CApiOAuthRefreshToken
    public class CApiOAuthRefreshToken : CApiOAuthToken
    {
        public CApiOAuthRefreshToken() : base(TokenType.RefreshToken)
        {
        }
    }
    #endregion

}

/*
 * Request and result models for IDM token handling. IDMTokenRequest carries a token and two user
 * names. AuthenticatedZenvimexInfo gathers the access token, refresh token, client and zenvimex
 * details with flags, and it builds every nested object in its constructor.
 */
using System;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.IDM
{
    [Serializable]
    public class IDMTokenRequest
    {
        public string Token { get; set; }
        public string ZenvimexUserName { get; set; }
        public string CustomerUserName { get; set; }
    }

    [Serializable]
    public class AuthenticatedZenvimexInfo
    {
        /// <summary>
        /// Creating all four nested objects up front means callers can set their properties
        /// directly without null checks, unless a property is later assigned null.
        /// </summary>
        public AuthenticatedZenvimexInfo()
        {
            this.accessToken = new IDMAccessToken();
            this.client = new IDMClient();
            this.zenvimex = new IDMZenvimex();
            this.refreshToken = new IDMRefreshToken();
        }

        public bool isPasswordResetOnlyToken { get; set; }
        public int daysUntilPasswordExpiration { get; set; }
        public IDMAccessToken accessToken { get; set; }
        public IDMRefreshToken refreshToken { get; set; }
        public IDMClient client { get; set; }
        public IDMZenvimex zenvimex { get; set; }

        /// <summary>
        /// Kept apart from the token data, so a filled object can still report false.
        /// </summary>
        public bool IsAuthenticated { get; set; }
    }

    public class IDMAccessToken
    {
        public IDMAccessToken() { }
        public string id { get; set; }
        /// <summary>
        /// Held as a whole number rather than as a date or time string.
        /// </summary>
        public int expires_in { get; set; }
    }

    public class IDMRefreshToken
    {
        public IDMRefreshToken() { }
        public string id { get; set; }
    }

    public class IDMClient
    {
        public IDMClient() { }
        public string clientid { get; set; }
        public string customerid { get; set; }
    }

    public class IDMZenvimex
    {
        public IDMZenvimex() { }
        public string rackerid { get; set; }
    }
}

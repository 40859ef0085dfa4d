/*
 * Data models for an identity sign-in. IDMTokenRequest carries a token with a zenvimex user name and
 * a customer user name. AuthenticatedZenvimexInfo bundles access and refresh tokens, client and
 * customer IDs, password state and an authenticated flag, and its constructor creates every nested
 * object so callers can set nested fields without null checks.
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
        public AuthenticatedZenvimexInfo()
        {
            accessToken = new IDMAccessToken();
            client = new IDMClient();
            zenvimex = new IDMZenvimex();
            refreshToken = new IDMRefreshToken();
        }
        public bool isPasswordResetOnlyToken { get; set; }
        public int daysUntilPasswordExpiration { get; set; }
        public IDMAccessToken accessToken { get; set; }
        public IDMRefreshToken refreshToken { get; set; }
        public IDMClient client { get; set; }
        public IDMZenvimex zenvimex { get; set; }
        /// <summary>
        /// Defaults to false until set explicitly.
        /// </summary>
        public bool IsAuthenticated { get; set; }
    }

    public class IDMAccessToken
    {
        public IDMAccessToken()
        { }
        public string id { get; set; }
        public int expires_in { get; set; }
    }

    public class IDMRefreshToken
    {
        public IDMRefreshToken()
        { }
        public string id { get; set; }
    }

    public class IDMClient
    {
        public IDMClient()
        { }
        public string clientid { get; set; }
        public string customerid { get; set; }
    }

    public class IDMZenvimex
    {
        public IDMZenvimex()
        { }
        public string rackerid { get; set; }
    }


}

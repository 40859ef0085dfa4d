/*
 * Builds the header values for RSE HTTP requests from application settings and an auth token, then
 * copies them onto an HttpWebRequest. The constructor reads the host, app key, agent UUID, RSE
 * version and RSE mode from AppSetting.Settings and stamps the current time, so each header object
 * reflects the moment it was built. RSEManager creates one per call and applies it with SetHeaders
 * before the request is sent.
 */
using System;
using System.Net;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Contains header info for all RSE requests.
    /// </summary>
    public class RSEHeader
    {
        public string Host { get; set; }
        public string UserAgent { get; set; }
        public DateTime Date { get; set; }
        public string Accept { get; set; }
        public string AcceptEncoding { get; set; }
        public string XRSEVersion { get; set; }
        public string XRSEMode { get; set; }
        public string XAuthToken { get; set; }

        /// <summary>
        /// Constructor to populate header info for RSE requests.
        /// </summary>
        /// <param name="authToken">Auth token.</param>
        public RSEHeader(string authToken)
        {
            Host = AppSetting.Settings[WEBSITE_SETTING.RSE_HOST.ToString()];
            // The app key and agent UUID are joined with a " uuid/" separator; for example, key
            // "abc" and UUID "u1" give "abc uuid/u1".
            UserAgent = String.Format("{0} uuid/{1}",
                AppSetting.Settings[WEBSITE_SETTING.APP_KEY.ToString()],
                AppSetting.Settings[WEBSITE_SETTING.MACHINE_AGENT_UUID.ToString()]);
            // The local time is stored here, and SetHeaders converts it to UTC when it fills the
            // Date header.
            Date = DateTime.Now;
            Accept = @"application/json";
            AcceptEncoding = @"";
            XRSEVersion = AppSetting.Settings[WEBSITE_SETTING.RSE_VERSION.ToString()];
            XRSEMode = AppSetting.Settings[WEBSITE_SETTING.RSE_MODE.ToString()];
            XAuthToken = authToken;
        }

        /// <summary>
        /// Sets the HTTP web request headers.
        /// </summary>
        /// <param name="request">User request.</param>
        public void SetHeaders(HttpWebRequest request)
        {
            // UserAgent, Date and Accept are restricted headers on HttpWebRequest, so they are set
            // through its properties rather than through Headers.Add.
            request.UserAgent = UserAgent;
            request.Date = Date.ToUniversalTime();
            request.Accept = Accept;
            // Accept-Encoding is added with the empty string set in the constructor.
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, AcceptEncoding);
            request.Headers.Add("X-RSE-Version", XRSEVersion);
            request.Headers.Add("X-RSE-Mode", XRSEMode);
            request.Headers.Add("X-Auth-Token", XAuthToken);
        }
    }
}

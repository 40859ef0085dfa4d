/*
 * Account lookups in the client management system. As in UserManager, the account id is appended
 * straight onto the appSetting CMSURL, and the answer is an <account status=".." /> element.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Xml;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    public static class ClientManagementSystem
    {
        /// <summary>The account's status, or null when the system does not know the account.</summary>
        public static string AccountStatus(int account, string adminToken)
        {
            using (new ScopeLog())
            {
                var uri = new Uri(YamlConfManager.GetScalarValue("appSetting", "CMSURL") + account.ToString());
                var request = new ServiceRequest(uri, HttpVerbs.GET, new NameValueCollection { { "X-Auth-Token", adminToken } });
                request.CreateRequest(null);
                string body;
                try { body = request.GetResponseBody(true); }
                catch (DorrevioException) when (request.HttpStatusCode == HttpStatusCode.NotFound) { return null; }
                var doc = new XmlDocument();
                doc.LoadXml(body);
                return doc.DocumentElement.GetAttribute("status");
            }
        }
    }
}

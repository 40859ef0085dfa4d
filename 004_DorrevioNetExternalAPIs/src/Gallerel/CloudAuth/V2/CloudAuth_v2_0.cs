/*
 * Client for the v2.0 identity service. CloudAuth_v2_0 signs users in on the public endpoint
 * (Dorrevio_CloudAuth_API); PrivateCloudAuth_v2_0 makes the admin calls (API keys, impersonation)
 * on the internal endpoint (Dorrevio_CloudAuth_API_Internal) with the Cloud_Auth_Admin account, and
 * signs employees in on Dorrevio_GlobalAuth_AdminAPI_Endpoint. A token answer becomes an
 * AuthenticatedUserInfo; its service catalog entries are picked by the CloudAuth2_ServiceCatalog_*
 * names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Newtonsoft.Json.Linq;
using Dorrevio.Net.Core.Identity.Response.Common;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{
    /// <summary>
    /// Public calls that sign users in or inspect tokens; the admin calls further down reuse Call
    /// and ToUserInfo.
    /// </summary>
    public static class CloudAuth_v2_0
    {
        /// <summary>
        /// The base URL loses any trailing slash before the path, which starts with '/', so base
        /// "x/" with "/tokens" gives "x/tokens". Only 401 and 404 become AuthenticationException;
        /// any other failure leaves as the request's DorrevioException. Callers that catch only
        /// AuthenticationException therefore still see server errors.
        /// </summary>
        internal static JObject Call(string baseUrl, string path, HttpVerbs verb, object body = null, string token = null)
        {
            var headers = new NameValueCollection();
            // With no token the call is anonymous, as the sign-in posts to /tokens are.
            if (token != null) headers["X-Auth-Token"] = token;
            var req = new ServiceRequest(new Uri(baseUrl.TrimEnd('/') + path), verb, headers);
            req.CreateRequest(body);
            try { return JObject.Parse(req.MakeRequest()); }
            catch (DorrevioException) when (req.HttpStatusCode == HttpStatusCode.Unauthorized || req.HttpStatusCode == HttpStatusCode.NotFound)
            {
                throw new AuthenticationException($"identity refused {path}: {req.ErrorResponseBody}");
            }
        }

        /// <summary>
        /// The public endpoint, read from the website settings each time it is used.
        /// </summary>
        static string PublicUrl => WebsiteSettingManager.Get(WEBSITE_SETTING.Dorrevio_CloudAuth_API);

        /// <summary>Signs in with the key as a password when tryPassword is set, then as an API key. A refusal throws when throwOnFailure is set, else gives null.</summary>
        public static AuthenticatedUserInfo Authenticate(CloudAuthCredentials auth, bool tryPassword, bool throwOnFailure)
        {
            using (new ScopeLog())
            {
                // Keeps the latest refusal so it can be rethrown once every credential form has
                // failed.
                AuthenticationException refused = null;
                var bodies = new List<object>();
                // The password form goes first when asked for. The API key form is always tried,
                // and always last.
                if (tryPassword) bodies.Add(new { auth = new { passwordCredentials = new { username = auth.Username, password = auth.Key } } });
                bodies.Add(new { auth = new { apiKeyCredentials = new { username = auth.Username, apiKey = auth.Key } } });
                foreach (var body in bodies)
                {
                    // Returns on the first success. Only a refusal moves on to the next form; any
                    // other error escapes at once without trying the API key.
                    try { return ToUserInfo(Call(PublicUrl, "/tokens", HttpVerbs.POST, body), auth.Region); }
                    catch (AuthenticationException e) { refused = e; }
                }
                // refused is set here: bodies always holds at least the API key form, and the loop
                // only ends once every attempt has been refused.
                if (throwOnFailure) throw refused;
                return null;
            }
        }

        public static AuthenticatedUserInfo Authenticate(CloudAuthToken cloudAuthToken)
        {
            // The token's DefaultDatacenter becomes the region that picks home endpoints. An empty
            // Username skips the owner check; a different name throws even though the token itself
            // was accepted, and the comparison is case-sensitive.
            var info = ToUserInfo(Call(PublicUrl, "/tokens", HttpVerbs.POST, new { auth = new { token = new { id = cloudAuthToken.AuthToken } } }), cloudAuthToken.DefaultDatacenter);
            if (!string.IsNullOrEmpty(cloudAuthToken.Username) && cloudAuthToken.Username != info.Username)
                throw new AuthenticationException($"token does not belong to {cloudAuthToken.Username}");
            return info;
        }

        /// <summary>The user behind a token, or null when the token is refused.</summary>
        public static AuthenticatedUserInfo Authenticate(string token)
        {
            // A null region lets ToUserInfo fall back to the user's own default region.
            try { return ToUserInfo(Call(PublicUrl, "/tokens", HttpVerbs.POST, new { auth = new { token = new { id = token } } }), null); }
            catch (AuthenticationException) { return null; }
        }

        public static NextGen.GetUserAdminResponse.User GetUserAdmin(string token, string keystoneUserId)
        {
            // The caller's token authorizes the lookup, and only the object under "user" is
            // converted.
            return Call(PublicUrl, "/users/" + keystoneUserId, HttpVerbs.GET, null, token)["user"].ToObject<NextGen.GetUserAdminResponse.User>();
        }

        public static bool IsCloudFilesTokenValid(string token, string tenantName)
        {
            // Scoping the token to tenantName makes the identity service check the token against
            // that tenant. A 401 or 404 gives false; other failures still throw.
            try { Call(PublicUrl, "/tokens", HttpVerbs.POST, new { auth = new { token = new { id = token }, tenantId = tenantName } }); return true; }
            catch (AuthenticationException) { return false; }
        }

        /// <summary>
        /// Maps a token answer. DefaultRegion prefers the RAX-AUTH:defaultRegion extension over
        /// plain defaultRegion. A missing roles list becomes an empty one.
        /// </summary>
        internal static AuthenticatedUserInfo ToUserInfo(JObject answer, string region)
        {
            var access = answer["access"];
            var user = access["user"];
            var info = new AuthenticatedUserInfo
            {
                Username = (string)user["name"],
                Domain = WebsiteSettingManager.Get(WEBSITE_SETTING.Dorrevio_DefaultDomain),
                KeystoneUserId = (string)user["id"],
                CloudAuthToken = (string)access["token"]["id"],
                CloudAuthExpiration = (DateTime)access["token"]["expires"],
                CloudAccountId = (string)access["token"]["tenant"]?["id"],
                DefaultRegion = (string)(user["RAX-AUTH:defaultRegion"] ?? user["defaultRegion"]),
                Roles = user["roles"]?.ToObject<List<Role>>() ?? new List<Role>(),
            };
            // AuthToken and CloudAuthToken carry the same value.
            info.AuthToken = info.CloudAuthToken;
            // A non-empty region argument overrides the user's default; an empty string counts as
            // no region.
            info.DefaultDatacenter = string.IsNullOrEmpty(region) ? info.DefaultRegion : region;
            // A case-sensitive suffix test: a role "identity:user-admin" counts, while "Admin"
            // does not.
            info.HasAdminRole = info.Roles.Any(r => r.name != null && r.name.EndsWith("admin"));
            // A missing or non-array serviceCatalog becomes empty, which leaves every endpoint
            // list below null.
            var catalog = (access["serviceCatalog"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            // Takes the first catalog entry whose name and type equal the configured settings.
            // When no entry matches, the result is null, not an empty list.
            List<CloudAuthEndpoint> Endpoints(WEBSITE_SETTING name, WEBSITE_SETTING type)
            {
                var service = catalog.FirstOrDefault(s => (string)s["name"] == WebsiteSettingManager.Get(name) && (string)s["type"] == WebsiteSettingManager.Get(type));
                return service?["endpoints"].Select(e => new CloudAuthEndpoint { Region = (string)e["region"], PublicURL = (string)e["publicURL"], InternalURL = (string)e["internalURL"] }).ToList();
            }
            // Picks the endpoint in DefaultDatacenter, ignoring case, or else the first one. With
            // "ord" and endpoints DFW and ORD it returns ORD; with only DFW it returns DFW; a null
            // list gives null.
            CloudAuthEndpoint Home(List<CloudAuthEndpoint> eps) =>
                eps?.FirstOrDefault(e => string.Equals(e.Region, info.DefaultDatacenter, StringComparison.OrdinalIgnoreCase)) ?? eps?.FirstOrDefault();
            info.CloudFilesUrls = Endpoints(WEBSITE_SETTING.CloudAuth2_ServiceCatalog_CloudFiles_Name, WEBSITE_SETTING.CloudAuth2_ServiceCatalog_CloudFiles_Type);
            var files = Home(info.CloudFilesUrls);
            info.CloudFilesUrl = files?.PublicURL;
            info.CloudFilesSNETUrl = files?.InternalURL;
            // The tenant name is the last path segment of the public URL, so ".../v1/tenant42"
            // gives "tenant42".
            info.CloudFilesTenantName = info.CloudFilesUrl?.Split('/').Last();
            info.OpenStackServersAPIUrls = Endpoints(WEBSITE_SETTING.CloudAuth2_ServiceCatalog_OpenStackServers_Name, WEBSITE_SETTING.CloudAuth2_ServiceCatalog_OpenStackServers_Type);
            info.OpenStackServersAPIUrl = Home(info.OpenStackServersAPIUrls)?.PublicURL;
            // When the catalog has no cloud servers entry, the OpenStack servers endpoints stand
            // in for it.
            info.CloudServersUrls = Endpoints(WEBSITE_SETTING.CloudAuth2_ServiceCatalog_CloudServers_Name, WEBSITE_SETTING.CloudAuth2_ServiceCatalog_CloudServers_Type) ?? info.OpenStackServersAPIUrls;
            info.CloudServersUrl = Home(info.CloudServersUrls)?.PublicURL;
            info.CloudDatabasesUrl = Home(Endpoints(WEBSITE_SETTING.CloudAuth2_ServiceCatalog_CloudDatabases_Name, WEBSITE_SETTING.CloudAuth2_ServiceCatalog_CloudDatabases_Type))?.PublicURL;
            // Set for every answer that reaches this point.
            info.IsInCloud = true;
            return info;
        }
    }

    /// <summary>
    /// Admin calls on the internal endpoint. They share one cached admin token.
    /// </summary>
    public static class PrivateCloudAuth_v2_0
    {
        static string InternalUrl => WebsiteSettingManager.Get(WEBSITE_SETTING.Dorrevio_CloudAuth_API_Internal);
        /// <summary>
        /// The admin token kept between calls. It is read and written only under _lock, together
        /// with AdminAuthTokenExpires.
        /// </summary>
        static string _adminToken;
        static readonly object _lock = new object();
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PrivateCloudAuth_v2_0));

        public static DateTime? AdminAuthTokenExpires { get; private set; }

        /// <summary>The admin account's token, signed in again when the kept one is within five minutes of expiry.</summary>
        public static string GetAdminAuthToken(bool logForErrorOnly = true)
        {
            lock (_lock)
            {
                // The token is reused while more than five minutes remain. A null expiry compares
                // false, so the first call signs in. Because the lock serializes callers, many
                // threads near expiry cause one sign-in, and the rest get the new token.
                if (_adminToken != null && AdminAuthTokenExpires > DateTime.UtcNow.AddMinutes(5)) return _adminToken;
                if (!logForErrorOnly) log.Info("Getting a new admin auth token");
                try
                {
                    var answer = CloudAuth_v2_0.Call(InternalUrl, "/tokens", HttpVerbs.POST, new { auth = new { passwordCredentials = new {
                        username = WebsiteSettingManager.Get(WEBSITE_SETTING.Cloud_Auth_Admin_UserName),
                        password = WebsiteSettingManager.Get(WEBSITE_SETTING.Cloud_Auth_Admin_Password) } } });
                    _adminToken = (string)answer["access"]["token"]["id"];
                    // Stored in UTC so that the comparison against DateTime.UtcNow above holds.
                    AdminAuthTokenExpires = ((DateTime)answer["access"]["token"]["expires"]).ToUniversalTime();
                    return _adminToken;
                }
                catch (Exception e)
                {
                    log.Error("Could not get an admin auth token: " + e.Message);
                    // Any failure, settings or parsing included, surfaces as MissingAdmin with the
                    // original exception inside.
                    throw new MissingAdmin("admin sign-in failed", e);
                }
            }
        }

        /// <summary>Signs an employee in; null when the identity service refuses.</summary>
        public static AuthenticatedUserInfo AuthenticateZenvimex(ZenvimexImpersonationRequest request)
        {
            try
            {
                // Employees sign in on the global auth endpoint, with the RSA token sent as the
                // password.
                var answer = CloudAuth_v2_0.Call(WebsiteSettingManager.Get(WEBSITE_SETTING.Dorrevio_GlobalAuth_AdminAPI_Endpoint), "/tokens", HttpVerbs.POST,
                    new { auth = new { passwordCredentials = new { username = request.Username, password = request.RsaToken } } });
                var info = CloudAuth_v2_0.ToUserInfo(answer, null);
                info.IsPrivileged = true;
                return info;
            }
            catch (AuthenticationException e)
            {
                // Only a refusal gives null; other failures propagate to the caller.
                log.Info($"Employee {request.Username} refused: {e.Message}");
                return null;
            }
        }

        /// <summary>The user's API key, or an empty string when the user has none.</summary>
        public static string GetAPIKey(string username)
        {
            // Fetched outside the try, so a failed admin sign-in throws MissingAdmin instead of
            // returning an empty string.
            string token = GetAdminAuthToken();
            try
            {
                // Two lookups: the user's id by escaped name, then that id's API key credentials.
                string id = (string)CloudAuth_v2_0.Call(InternalUrl, "/users?name=" + Uri.EscapeDataString(username), HttpVerbs.GET, null, token)["user"]["id"];
                return (string)CloudAuth_v2_0.Call(InternalUrl, $"/users/{id}/OS-KSADM/credentials/apiKeyCredentials", HttpVerbs.GET, null, token)["apiKeyCredentials"]["apiKey"];
            }
            catch (AuthenticationException)
            {
                // A refusal from either lookup gives an empty string, so an unknown user and a
                // user without a key look the same.
                return string.Empty;
            }
        }

        /// <summary>A token that acts as the user, obtained with an admin's token, and what it opens.</summary>
        public static AuthenticatedUserInfo ImpersonateUser(string username, string adminToken)
        {
            // A dictionary is needed because "expire-in-seconds" is not a valid C# member name.
            // 10800 seconds is three hours.
            var answer = CloudAuth_v2_0.Call(InternalUrl, "/impersonation-tokens", HttpVerbs.POST, new Dictionary<string, object> { ["impersonation"] =
                new Dictionary<string, object> { ["user"] = new { username }, ["expire-in-seconds"] = 10800 } }, adminToken);
            string token = (string)answer["access"]["token"]["id"];
            // The new token is read back with the admin token to fill the user info and service
            // catalog; a null region means the user's default region picks the endpoints.
            var info = CloudAuth_v2_0.ToUserInfo(CloudAuth_v2_0.Call(InternalUrl, "/tokens/" + token, HttpVerbs.GET, null, adminToken), null);
            info.IsImpersonation = true;
            // Taken from the settings, not from the adminToken argument.
            info.ImpersonatorId = WebsiteSettingManager.Get(WEBSITE_SETTING.Cloud_Auth_Admin_UserName);
            return info;
        }
    }
}

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2.NextGen
{
    /// <summary>
    /// Property names mirror the identity service's JSON keys.
    /// </summary>
    public class GetUserAdminResponse
    {
        public User user { get; set; }

        public class User
        {
            public string id { get; set; }
            public string username { get; set; }
            public string email { get; set; }
            public bool enabled { get; set; }
            public string defaultRegion { get; set; }
            public string domainId { get; set; }
        }
    }
}

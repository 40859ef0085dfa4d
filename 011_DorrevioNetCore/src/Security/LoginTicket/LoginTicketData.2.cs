using Dorrevio.Net.Core.Identity.Response.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    /// <summary>
    /// Serialized to JSON both into the shared cache and into the thread principal's identity name,
    /// so every public property must round-trip through Newtonsoft.Json.
    /// </summary>
    [Serializable]
    public class LoginTicketData
    {
        /// <summary>
        /// UserName of the user
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// domain name of the user
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// account id of the user
        /// </summary>
        public int UserDomainID { get; set; }

        /// <summary>
        /// Keystone user id
        /// </summary>
        public string KeystoneUserId { get; set; }

        /// <summary>
        /// cloud account id of the user
        /// </summary>
        public string CloudAccountId { get; set; }

        /// <summary>
        /// auth token of the logged in user
        /// </summary>
        public string AuthToken { get; set; }

        /// <summary>
        /// Cloud auth token of the logged in user
        /// </summary>
        public string CloudFilesToken { get; set; }

        /// <summary>
        /// list of cloudfiles datacenter endpoints
        /// </summary>
        public List<CloudAuthEndpoint> CloudFilesStorageUrls { get; set; }

        /// <summary>
        /// Returns the endpoint whose region matches, ignoring case, otherwise the first endpoint.
        /// It returns null only when the list is null or empty.
        /// </summary>
        public CloudAuthEndpoint GetCloudFilesStorageUrl(string region)
        {
            var list = this.CloudFilesStorageUrls;
            var cmp = StringComparison.OrdinalIgnoreCase;

            if (list == null || list.Count == 0)
            {
                return null;
            }

            // region.Equals is called on the argument, so a null region throws unless the list is
            // empty. An unmatched region such as "xyz" quietly gets list[0].
            return list.FirstOrDefault(ep => region.Equals(ep.Region, cmp)) ?? list[0];
        }

        /// <summary>
        /// Cloud Files SNET Storage Url
        /// </summary>
        public string CloudFilesSNETStorageUrl { get; set; }

        /// <summary>
        /// Public URL prefix for SaaS Cloud Servers
        /// </summary>
        public string CloudServersBaseUrl { get; set; }

        /// <summary>
        /// List of SaaS Cloud Servers urls
        /// </summary>
        public List<CloudAuthEndpoint> CloudServersBaseUrls { get; set; }

        /// <summary>
        /// Openstack servers url
        /// </summary>
        public string OpenStackServersBaseUrl { private get; set; }

        /// <summary>
        /// Open Stack Servers url (for all datacenters)
        /// </summary>
        public List<CloudAuthEndpoint> OpenStackServersBaseUrls { get; set; }

        /// <summary>
        /// The lookup order is the requested region, then DefaultRegion, then the first entry. Null
        /// is returned only for a null or empty list.
        /// </summary>
        public CloudAuthEndpoint GetOpenStackServersBaseUrl(string region)
        {
            if (OpenStackServersBaseUrls == null || (OpenStackServersBaseUrls != null && OpenStackServersBaseUrls.Count == 0))
            {
                return null;
            }
            else
            {
                // The "|| e.Region == region" branch lets a null requested region match an
                // endpoint whose Region is also null.
                var url = OpenStackServersBaseUrls.FirstOrDefault(e => e.Region != null && region != null && e.Region.ToLowerInvariant() == region.ToLowerInvariant() || e.Region == region);
                if (url != null)
                {
                    return url;
                }

                // This is the same rule as above but keyed on DefaultRegion. A null DefaultRegion
                // matches an endpoint with a null Region.
                var defaultUrl = OpenStackServersBaseUrls.FirstOrDefault(e => e.Region != null && !string.IsNullOrEmpty(this.DefaultRegion) && e.Region.ToLowerInvariant() == this.DefaultRegion.ToLowerInvariant() || e.Region == this.DefaultRegion);
                if (defaultUrl != null)
                {
                    return defaultUrl;
                }

                return OpenStackServersBaseUrls[0];
            }
        }

        /// <summary>
        /// Cloud Files Tenant Name
        /// </summary>
        public string CloudFilesTenantName { get; set; }

        /// <summary>
        /// Cloud Databases Url
        /// </summary>
        public string CloudDatabasesUrl { get; set; }

        /// <summary>
        /// when does this login ticket expire
        /// </summary>
        public DateTime ExpireTS { get; set; }

        /// <summary>
        /// is the current user a zenvimex
        /// </summary>
        public bool IsZenvimex { get; set; }

        /// <summary>
        /// is the current user managed
        /// </summary>
        public bool IsManaged { get; set; }

        /// <summary>
        /// is the current user an admin
        /// </summary>
        public bool HasAdminRole { get; set; }

        /// <summary>
        /// is admin role of any kind
        /// </summary>
        /// <returns></returns>
        private bool IsAdmin()
        {
            // Roles and each role name must be non-null here, or this throws. "Admin" and
            // "CLOUDBACKUP:ADMIN" both count.
            return this.Roles.Any(r => r.name.ToLowerInvariant() == "admin" || r.name.ToLowerInvariant() == "cloudbackup:admin");
        }

        private bool IsCreator()
        {
            return this.Roles.Any(r => r.name.ToLowerInvariant() == "cloudbackup:creator");
        }

        private bool IsObjectStoreAdmin()
        {
            return this.Roles.Any(r => r.name.ToLowerInvariant() == "admin" || r.name.ToLowerInvariant() == "object-store:admin");
        }

        /// <summary>
        /// True when the user holds the HasAdminRole flag, a generic or cloudbackup admin role, or
        /// the cloudbackup creator role.
        /// </summary>
        public bool CanCreate()
        {
            return this.HasAdminRole || this.IsAdmin() || this.IsCreator();
        }

        /// <summary>
        /// The cloudbackup admin role does not grant this. Only "admin", "object-store:admin" or
        /// the HasAdminRole flag does.
        /// </summary>
        public bool CanObjectStoreAdminister()
        {
            return this.HasAdminRole || this.IsObjectStoreAdmin();
        }

        /// <summary>
        /// [Deprecated] primary account id of the current user
        /// </summary>
        public string AccountID { get; set; }

        /// <summary>
        /// username of zenvimex impersonating the user
        /// </summary>
        public string ZenvimexUsername { get; set; }

        /// <summary>
        /// agent key of the current user if non-managed
        /// </summary>
        public string AgentKey { get; set; }

        /// <summary>
        /// list of datacenters across both Cloud and Servers just using Id here due to serialization issues which i can't be bothered to figure out
        /// </summary>
        public List<string> Datacenters { get; set; }

        /// <summary>
        /// name of the current user for auditing
        /// </summary>
        public string AuditName
        {
            // The result is "DOMAIN | USER" for a normal user. For support staff acting for a
            // customer it is "SUPPORT: STAFF | DOMAIN | USER", for example "SUPPORT: JDOE | ACME |
            // BOB". Domain, Username and, when IsZenvimex is set, ZenvimexUsername must be non-null.
            get
            {
                string result = string.Empty;

                if (IsAuthenticated)
                {
                    result = Domain.ToUpper() + " | " + Username.ToUpper();

                    if (IsZenvimex)
                    {
                        result = "SUPPORT: " + ZenvimexUsername.ToUpper() + " | " + result;
                    }
                }
                else
                {
                    result = string.Empty;
                }

                return result;
            }
        }

        /// <summary>
        /// is the current user authenticated
        /// </summary>
        public bool IsAuthenticated
        {
            // Whether the user is authenticated depends only on AuthToken being non-empty. Nothing
            // here checks ExpireTS.
            get
            {
                return !String.IsNullOrEmpty(AuthToken);
            }
        }

        /// <summary>
        /// does the user have a database representation
        /// </summary>
        public bool UserIsInDatabase { get; set; }

        /// <summary>
        /// does the user have a cloud native representation
        /// </summary>
        public bool UserIsInCloud { get; set; }

        /// <summary>
        /// is the user a zenvimex (ie: privileged care-level access user)
        /// </summary>
        public bool IsPrivilegedUser { get; set; }

        /// <summary>
        /// datetime cloud auth token expiration
        /// </summary>
        public DateTime CloudAuthExpirationTS { get; set; }

        public string DefaultRegion { get; set; }

        public List<Role> Roles { get; set; }

        public LoginTicketData()
        {

        }

        /// <summary>
        /// Used for a fresh login. The ticket is keyed by the user's own AuthToken, and the
        /// impersonation fields are copied into IsZenvimex and ZenvimexUsername.
        /// </summary>
        public LoginTicketData(AuthenticatedUserInfo userInfo)
        {
            // AgentKey is copied only when non-empty, so the property stays null rather than
            // holding an empty string.
            if (!string.IsNullOrEmpty(userInfo.AgentKey))
            {
                this.AgentKey = userInfo.AgentKey;
            }
            this.Username = userInfo.Username;
            this.Domain = userInfo.Domain;
            this.UserDomainID = userInfo.ID;
            this.KeystoneUserId = userInfo.KeystoneUserId;
            this.CloudAccountId = userInfo.CloudAccountId;
            this.AuthToken = userInfo.AuthToken;
            this.CloudFilesToken = userInfo.CloudAuthToken;
            this.CloudFilesStorageUrls = userInfo.CloudFilesUrls;
            this.CloudDatabasesUrl = userInfo.CloudDatabasesUrl;
            this.AccountID = userInfo.CloudAccountId;
            this.CloudFilesTenantName = userInfo.CloudFilesTenantName;
            this.UserIsInDatabase = userInfo.IsInDatabase;
            this.UserIsInCloud = userInfo.IsInCloud;
            this.IsManaged = userInfo.IsManaged;
            this.IsZenvimex = userInfo.IsImpersonation;
            this.ZenvimexUsername = userInfo.ImpersonatorId;
            this.CloudAuthExpirationTS = userInfo.CloudAuthExpiration;
            this.CloudServersBaseUrl = userInfo.CloudServersUrl;
            this.CloudServersBaseUrls = userInfo.CloudServersUrls;
            this.CloudFilesSNETStorageUrl = userInfo.CloudFilesSNETUrl;
            this.OpenStackServersBaseUrl = userInfo.OpenStackServersAPIUrl;
            this.OpenStackServersBaseUrls = userInfo.OpenStackServersAPIUrls;
            this.IsPrivilegedUser = userInfo.IsPrivileged;
            this.HasAdminRole = userInfo.HasAdminRole;
            this.Datacenters = userInfo.Datacenters;
            this.DefaultRegion = userInfo.DefaultRegion;
            this.Roles = userInfo.Roles;
        }

        /// <summary>
        /// Used to refresh an existing session. AuthToken is the caller's current token, so the
        /// same cache key is reused. IsZenvimex and ZenvimexUsername are not set here and stay false
        /// and null.
        /// </summary>
        public LoginTicketData(AuthenticatedUserInfo userInfo, string currentAuthToken)
        {
            if (!string.IsNullOrEmpty(userInfo.AgentKey))
            {
                this.AgentKey = userInfo.AgentKey;
            }

            this.Username = userInfo.Username;
            this.Domain = userInfo.Domain;
            this.UserDomainID = userInfo.ID;
            this.KeystoneUserId = userInfo.KeystoneUserId;
            this.CloudAccountId = userInfo.CloudAccountId;
            this.AuthToken = currentAuthToken;
            this.CloudFilesToken = userInfo.CloudAuthToken;
            this.CloudFilesStorageUrls = userInfo.CloudFilesUrls;
            this.CloudDatabasesUrl = userInfo.CloudDatabasesUrl;
            this.AccountID = userInfo.CloudAccountId;
            this.CloudFilesTenantName = userInfo.CloudFilesTenantName;
            this.UserIsInDatabase = userInfo.IsInDatabase;
            this.UserIsInCloud = userInfo.IsInCloud;
            this.IsManaged = userInfo.IsManaged;
            this.CloudAuthExpirationTS = userInfo.CloudAuthExpiration;
            this.CloudServersBaseUrl = userInfo.CloudServersUrl;
            this.CloudServersBaseUrls = userInfo.CloudServersUrls;

            this.CloudFilesSNETStorageUrl = userInfo.CloudFilesSNETUrl;
            this.OpenStackServersBaseUrl = userInfo.OpenStackServersAPIUrl;
            this.OpenStackServersBaseUrls = userInfo.OpenStackServersAPIUrls;
            this.IsPrivilegedUser = userInfo.IsPrivileged;
            this.HasAdminRole = userInfo.HasAdminRole;
            this.Datacenters = userInfo.Datacenters;
            this.DefaultRegion = userInfo.DefaultRegion;
            this.Roles = userInfo.Roles;
        }
    }
}

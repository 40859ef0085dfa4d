/*
 * A login ticket: a serializable snapshot of one signed-in user's identity, tokens, regional
 * endpoints, flags and roles. It is built from an AuthenticatedUserInfo, then stored as JSON in
 * the cache and on the current thread by the classes beside it. Beyond holding data, it answers
 * three questions. Which storage or server endpoint to use for a region, falling back when nothing
 * matches. Whether the user may create or administer, from HasAdminRole and role names. And what
 * audit text names the user. Neither constructor sets ExpireTS; it is filled in when the ticket is
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Core.Identity.Response.Common;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    [Serializable]
    public class LoginTicketData
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public int UserDomainID { get; set; }
        public string KeystoneUserId { get; set; }
        public string CloudAccountId { get; set; }
        public string AuthToken { get; set; }
        public string CloudFilesToken { get; set; }

        public List<CloudAuthEndpoint> CloudFilesStorageUrls { get; set; }
        /// <summary>
        /// Returns null for a null or empty list. Otherwise it returns the first endpoint whose
        /// Region matches region ignoring case, else the first endpoint. With EAST and WEST stored,
        /// west gives WEST and north gives EAST. region must not be null once the list has entries,
        /// since Equals is called on it.
        /// </summary>
        public CloudAuthEndpoint GetCloudFilesStorageUrl(string region)
        {
            var urls = CloudFilesStorageUrls;
            var cmp = StringComparison.OrdinalIgnoreCase;

            if (urls == null || urls.Count == 0)
                return null;

            return urls.FirstOrDefault(ep => region.Equals(ep.Region, cmp))
                ?? urls[0];
        }
        public string CloudFilesSNETStorageUrl { get; set; }
        public string CloudServersBaseUrl { get; set; }
        public List<CloudAuthEndpoint> CloudServersBaseUrls { get; set; }

        /// <summary>
        /// The getter is private, so outside this class the value can only be set. The region
        /// lookups here read OpenStackServersBaseUrls instead.
        /// </summary>
        public string OpenStackServersBaseUrl { private get; set; }

        public List<CloudAuthEndpoint> OpenStackServersBaseUrls { get; set; }

        /// <summary>
        /// A null or empty list gives null. Otherwise three steps run in order: an endpoint
        /// matching region ignoring case, then one matching DefaultRegion the same way, then the
        /// first endpoint. A null region is accepted here and matches an endpoint whose Region is
        /// null. Example: endpoints EAST and WEST with DefaultRegion WEST. Region east gives EAST
        /// and region north gives WEST. With DefaultRegion NORTH, region north gives EAST.
        /// </summary>
        public CloudAuthEndpoint GetOpenStackServersBaseUrl(string region)
        {
            if (OpenStackServersBaseUrls == null || (OpenStackServersBaseUrls != null && OpenStackServersBaseUrls.Count == 0))
                return null;

            CloudAuthEndpoint base_url_for_region = OpenStackServersBaseUrls.FirstOrDefault(e => (e.Region != null && region != null && e.Region.ToLowerInvariant() == region.ToLowerInvariant()) || (e.Region == region));
            if (base_url_for_region != null)
                return base_url_for_region;

            //if base_url_for_region was not found for 'region', give user's default region a try
            CloudAuthEndpoint base_url_for_user_region = OpenStackServersBaseUrls.FirstOrDefault(e => (e.Region != null && !string.IsNullOrEmpty(DefaultRegion) && e.Region.ToLowerInvariant() == DefaultRegion.ToLowerInvariant()) || (e.Region == DefaultRegion));
            if (base_url_for_user_region != null)
                return base_url_for_user_region;

            //other wise return 1st region.  This should never happen unless the user somehow has MULTIPLE regions as opposed to the normal ONE region
            return OpenStackServersBaseUrls[0];
        }

        public string CloudFilesTenantName { get; set; }
        public string CloudDatabasesUrl { get; set; }
        public DateTime ExpireTS { get; set; }
        public bool IsZenvimex { get; set; }
        public bool IsManaged { get; set; }
        public bool HasAdminRole { get; set; }
        private bool IsAdmin()
        {
            return Roles.Any(r => r.name.ToLowerInvariant() == "admin" || r.name.ToLowerInvariant() == "cloudbackup:admin");
        }
        private bool IsCreator()
        {
            return Roles.Any(r => r.name.ToLowerInvariant() == "cloudbackup:creator");
        }

        private bool IsObjectStoreAdmin()
        {
            return Roles.Any(r => r.name.ToLowerInvariant() == "admin" || r.name.ToLowerInvariant() == "object-store:admin");
        }

        /// <summary>
        /// True when HasAdminRole is set, or when any role is admin, cloudbackup:admin or
        /// cloudbackup:creator, ignoring case. HasAdminRole is checked first, so Roles is read only
        /// when it is false. In that case Roles and each role name must be non-null, because Any
        /// and ToLowerInvariant run on them.
        /// </summary>
        public bool CanCreate()
        {
            return ((this.HasAdminRole || IsAdmin()) || IsCreator());
        }

        /// <summary>
        /// Like CanCreate, but the accepted role names are admin and object-store:admin, so a
        /// creator role does not grant this.
        /// </summary>
        public bool CanObjectStoreAdminister()
        {
            return ((this.HasAdminRole || IsObjectStoreAdmin()));
        }

        public string AccountID
        {
            get; set;
        }
        public string ZenvimexUsername { get; set; }
        public string AgentKey { get; set; }
        public List<string> Datacenters { get; set; }
        /// <summary>
        /// Empty unless AuthToken is set. Otherwise it is DOMAIN | USERNAME in upper case, prefixed
        /// with SUPPORT: and the upper-cased ZenvimexUsername when IsZenvimex is true. Domain d1 and
        /// user u1 give D1 | U1. With ZenvimexUsername s1 it becomes SUPPORT: S1 | D1 | U1.
        /// </summary>
        public string AuditName
        {
            get
            {
                String auditName = String.Empty;

                if (this.IsAuthenticated)
                {
                    auditName = this.Domain.ToUpper() + " | " + this.Username.ToUpper();

                    if (this.IsZenvimex)
                    {
                        auditName = "SUPPORT: " + this.ZenvimexUsername.ToUpper() + " | " + auditName;
                    }
                }
                else
                {
                    auditName = String.Empty;
                }

                return auditName;
            }
        }

        /// <summary>
        /// Checks only that AuthToken is non-empty; ExpireTS plays no part here.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return !String.IsNullOrEmpty(this.AuthToken);
            }
        }

        public bool UserIsInDatabase { get; set; }
        public bool UserIsInCloud { get; set; }
        public bool IsPrivilegedUser { get; set; }
        public DateTime CloudAuthExpirationTS { get; set; }

        public string DefaultRegion { get; set; }


        public List<Role> Roles { get; set; }
        public LoginTicketData()
        {
        }
        /// <summary>
        /// Copies userInfo field by field, taking AuthToken from it and mapping IsImpersonation and
        /// ImpersonatorId to IsZenvimex and ZenvimexUsername. AgentKey is copied only when non-empty.
        /// The endpoint, datacenter and role lists are assigned by reference, so they are shared
        /// with userInfo. CloudAccountId feeds both CloudAccountId and AccountID.
        /// </summary>
        public LoginTicketData(AuthenticatedUserInfo userInfo)
        {
            if (!String.IsNullOrEmpty(userInfo.AgentKey))
                AgentKey = userInfo.AgentKey;
            Username = userInfo.Username;
            Domain = userInfo.Domain;
            UserDomainID = userInfo.ID;
            KeystoneUserId = userInfo.KeystoneUserId;
            CloudAccountId = userInfo.CloudAccountId;
            AuthToken = userInfo.AuthToken;
            CloudFilesToken = userInfo.CloudAuthToken;

            CloudFilesStorageUrls = userInfo.CloudFilesUrls;

            CloudDatabasesUrl = userInfo.CloudDatabasesUrl;

            AccountID = userInfo.CloudAccountId;
            CloudFilesTenantName = userInfo.CloudFilesTenantName;
            UserIsInDatabase = userInfo.IsInDatabase;
            UserIsInCloud = userInfo.IsInCloud;
            IsManaged = userInfo.IsManaged;
            IsZenvimex = userInfo.IsImpersonation;
            ZenvimexUsername = userInfo.ImpersonatorId;
            CloudAuthExpirationTS = userInfo.CloudAuthExpiration;
            CloudServersBaseUrl = userInfo.CloudServersUrl;
            CloudServersBaseUrls = userInfo.CloudServersUrls;

            CloudFilesSNETStorageUrl = userInfo.CloudFilesSNETUrl;

            OpenStackServersBaseUrl = userInfo.OpenStackServersAPIUrl;
            OpenStackServersBaseUrls = userInfo.OpenStackServersAPIUrls;

            IsPrivilegedUser = userInfo.IsPrivileged;
            HasAdminRole = userInfo.HasAdminRole;
            Datacenters = userInfo.Datacenters;

            DefaultRegion = userInfo.DefaultRegion;
            Roles = userInfo.Roles;
        }
        /// <summary>
        /// Same copy as the other constructor, with two differences. AuthToken comes from
        /// currentAuthToken, and IsZenvimex and ZenvimexUsername keep their defaults.
        /// </summary>
        public LoginTicketData(AuthenticatedUserInfo userInfo, string currentAuthToken)
        {
            if (!String.IsNullOrEmpty(userInfo.AgentKey))
                AgentKey = userInfo.AgentKey;
            Username = userInfo.Username;
            Domain = userInfo.Domain;
            UserDomainID = userInfo.ID;
            KeystoneUserId = userInfo.KeystoneUserId;
            CloudAccountId = userInfo.CloudAccountId;
            AuthToken = currentAuthToken;
            CloudFilesToken = userInfo.CloudAuthToken;

            CloudFilesStorageUrls = userInfo.CloudFilesUrls;
            CloudDatabasesUrl = userInfo.CloudDatabasesUrl;

            AccountID = userInfo.CloudAccountId;
            CloudFilesTenantName = userInfo.CloudFilesTenantName;
            UserIsInDatabase = userInfo.IsInDatabase;
            UserIsInCloud = userInfo.IsInCloud;
            IsManaged = userInfo.IsManaged;
            CloudAuthExpirationTS = userInfo.CloudAuthExpiration;
            CloudServersBaseUrl = userInfo.CloudServersUrl;
            CloudServersBaseUrls = userInfo.CloudServersUrls;


            CloudFilesSNETStorageUrl = userInfo.CloudFilesSNETUrl;

            OpenStackServersBaseUrl = userInfo.OpenStackServersAPIUrl;
            OpenStackServersBaseUrls = userInfo.OpenStackServersAPIUrls;

            IsPrivilegedUser = userInfo.IsPrivileged;
            HasAdminRole = userInfo.HasAdminRole;
            Datacenters = userInfo.Datacenters;
            DefaultRegion = userInfo.DefaultRegion;
            Roles = userInfo.Roles;
        }
    }
}

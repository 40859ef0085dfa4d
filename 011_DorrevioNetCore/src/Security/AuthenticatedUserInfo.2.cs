using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Core.Identity.Response.Common;

namespace Dorrevio.Net.Core.Security
{
    /// <summary>
    /// object representing info of an authenticated user
    /// </summary>
    [Serializable]
    public class AuthenticatedUserInfo
    {
        /// <summary>
        /// unique ID of the user
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// domain name the user belongs to
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// username of the authenticated user
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// noc/OASIS auth token of the authenticated user
        /// </summary>
        public string AuthToken { get; set; }

        /// <summary>
        /// agent key of the authenticated non-managed user - which is also their cloud servers admin password
        /// </summary>
        public string AgentKey { get; set; }

        /// <summary>
        /// unique auth token associated with the authenticated user for accessing cloud cloud resources - ie token id of the cloud token object
        /// </summary>
        public string CloudAuthToken { get; set; }

        /// <summary>
        /// Keystone User ID
        /// </summary>
        public string KeystoneUserId { get; set; }

        /// <summary>
        /// cloud account ID associated with the authenticated user - ie Tenant ID of the cloud token object
        /// </summary>
        public string CloudAccountId { get; set; }

        /// <summary>
        /// Cloud Files Tenant Name
        /// </summary>
        public string CloudFilesTenantName { get; set; }

        /// <summary>
        /// time stamp for datetime of cloud auth token expiration
        /// </summary>
        public DateTime CloudAuthExpiration { get; set; }

        /// <summary>
        /// default datacenter for Servers domain
        /// </summary>
        public string DefaultDatacenter { get; set; }

        /// <summary>
        /// API url for OpenStack Servers endpoint
        /// </summary>
        public string OpenStackServersAPIUrl { get; set; }

        /// <summary>
        /// List for OpenStackAPI urls
        /// </summary>
        public List<CloudAuthEndpoint> OpenStackServersAPIUrls { get; set; }

        /// <summary>
        /// storage url for cloudfiles endpoint
        /// </summary>
        public string CloudFilesUrl { get; set; }

        /// <summary>
        /// list of cloud files datacenter endpoints
        /// </summary>
        private List<CloudAuthEndpoint> _CloudFilesUrls;

        /// <summary>
        /// Setting this list also rebuilds Datacenters from its regions, upper-cased, so the two
        /// stay in step. A null list leaves Datacenters as it was.
        /// </summary>
        public List<CloudAuthEndpoint> CloudFilesUrls
        {
            get { return _CloudFilesUrls; }
            set
            {
                _CloudFilesUrls = value;

                if (value != null)
                {
                    // Region is upper-cased with no null check, so one endpoint with a null Region
                    // throws here and the whole assignment fails. For example, regions "ord",
                    // "ORD" and "dfw" become "ORD", "DFW".
                    Datacenters = value.Select(x => x.Region.ToUpper()).ToList();
                }
            }
        }

        /// <summary>
        /// distinct list of cloud files regions
        /// </summary>
        private List<string> _Datacenters;

        /// <summary>
        /// Duplicates are dropped on every set, so the stored list never holds the same region
        /// twice. A null value clears it.
        /// </summary>
        public List<string> Datacenters
        {
            get { return _Datacenters; }
            set
            {
                if (value != null)
                {
                    _Datacenters = value.Distinct().ToList();
                }
                else
                {
                    _Datacenters = null;
                }
            }
        }

        /// <summary>
        /// storage url for cloudfiles ServiceNet endpoint
        /// </summary>
        public string CloudFilesSNETUrl { get; set; }

        /// <summary>
        /// cloudservers prefix for the public url
        /// </summary>
        public string CloudServersUrl { get; set; }

        /// <summary>
        /// list of cloudservers datacenter endpoints
        /// </summary>
        public List<CloudAuthEndpoint> CloudServersUrls { get; set; }

        /// <summary>
        /// cloud databases endpoint base
        /// </summary>
        public string CloudDatabasesUrl { get; set; }

        /// <summary>
        /// cloud queues endpoint base
        /// </summary>
        public string CloudQueuesUrl { get; set; }

        /// <summary>
        /// is authenticated user managed
        /// </summary>
        public bool IsManaged { get; set; }

        /// <summary>
        /// is user a zenvimex (ie: privileged care-level access user)
        /// </summary>
        public bool IsPrivileged { get; set; }

        /// <summary>
        /// is the current user a zenvimex accesing an account through impersonation
        /// </summary>
        public bool IsImpersonation { get; set; }

        /// <summary>
        /// person id of the current user if a zenvimex accessing an account through impersonation
        /// </summary>
        public string ImpersonatorId { get; set; }

        /// <summary>
        /// is user represented in ALLOC DB (BOTH without DB representation user will portray as being non-customer wihtout any servers!!)
        /// </summary>
        public bool IsInDatabase { get; set; }

        /// <summary>
        /// is user represented in Cloud Native Datastore
        /// </summary>
        public bool IsInCloud { get; set; }

        /// <summary>
        /// is admin user
        /// </summary>
        public bool HasAdminRole { get; set; }

        /// <summary>
        /// Used by LoginTicketData as the fallback region when a requested OpenStack region has no
        /// match.
        /// </summary>
        public string DefaultRegion { get; set; }

        /// <summary>
        /// Role names are compared case-insensitively by the permission checks in LoginTicketData.
        /// </summary>
        public List<Role> Roles { get; set; }
    }

    /// <summary>
    /// One endpoint per region. Region is matched against requested regions case-insensitively by
    /// the lookups in LoginTicketData.
    /// </summary>
    public class CloudAuthEndpoint
    {
        public string Region { get; set; }
        public string PublicURL { get; set; }
        public string InternalURL { get; set; }
    }
}

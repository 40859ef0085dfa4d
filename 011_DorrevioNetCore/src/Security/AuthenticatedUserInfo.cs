/*
 * Holds what sign-in learned about a user: identity, tokens, expiry, regional endpoint lists,
 * flags and roles. It is the input that both LoginTicketData constructors copy into a login
 * ticket. Most members are plain properties with no logic. The one coupling is between
 * CloudFilesUrls and Datacenters: assigning a non-null endpoint list also fills Datacenters with
 * the upper-cased region names, and Datacenters removes duplicates on every assignment. So
 * whichever of the two is assigned last decides the final Datacenters value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Utility.Common;
using Dorrevio.Net.Core.Identity.Response.Common;

namespace Dorrevio.Net.Core.Security
{
    [Serializable]
    /// <summary>
    /// Represents the user information supplied by the SecurityService for the authenticated user.
    /// </summary>
    public class AuthenticatedUserInfo
    {
        #region Properties

        /// <summary>
        /// The unique database ID for the domain to which the username belongs.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// The domain to/under which the username is authenticated.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// The username of the authenticated user.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// The current QuattroAPI CoreServices auth token for the authenticated user (NOTE: It does NOT include the user's given password!).
        /// </summary>
        public string AuthToken { get; set; }

         /// <summary>
        /// The agent key used for the atom hopper feed and the agent service
        /// </summary>
        public string AgentKey { get; set; }

        /// <summary>
        /// The CloudFiles auth token
        /// </summary>
        public string CloudAuthToken { get; set; }

        /// <summary>
        /// The Keystone user ID
        /// </summary>
        public string KeystoneUserId { get; set; }

        /// <summary>
        /// The CloudFiles account ID or number
        /// </summary>
        public string CloudAccountId { get; set; }

        /// <summary>
        /// The CloudFiles account tenant name
        /// </summary>
        public string CloudFilesTenantName { get; set; }

        /// <summary>
        /// The date/time the auth token expires
        /// </summary>
        public DateTime CloudAuthExpiration { get; set; }

        public string DefaultDatacenter { get; set; }

        public string OpenStackServersAPIUrl { get; set; }

        public List<CloudAuthEndpoint> OpenStackServersAPIUrls { get; set; }

        public string CloudFilesUrl { get; set; }

        private List<CloudAuthEndpoint> _CloudFilesUrls;
        /// <summary>
        /// Assigning a non-null list replaces Datacenters with its regions upper-cased, then made
        /// distinct by the Datacenters setter. Regions east, EAST and west give EAST, WEST.
        /// Assigning null leaves Datacenters as it was. Every endpoint needs a non-null Region
        /// here, since ToUpper is called on each.
        /// </summary>
        public List<CloudAuthEndpoint> CloudFilesUrls
        {
            get { return _CloudFilesUrls; }
            set
            {
                _CloudFilesUrls = value;
                if (value != null)
                {
                    Datacenters = value.Select(x => x.Region.ToUpper()).ToList();
                }
            }
        }

        private List<string> _Datacenters;
        public List<string> Datacenters
        {
            get { return _Datacenters; }
            set
            {
                // Each assignment keeps the first occurrence of each string in its original order.
                // The comparison is case-sensitive, so a list set directly with EAST and east
                // keeps both, unlike one derived from CloudFilesUrls.
                _Datacenters = value == null
                    ? null : value.Distinct().ToList();
            }
        }

        public string CloudFilesSNETUrl { get; set; }

        public string CloudServersUrl { get; set; }

        public List<CloudAuthEndpoint> CloudServersUrls { get; set; }

        public string CloudDatabasesUrl { get; set; }

        public string CloudQueuesUrl { get; set; }

        /// <summary>
        /// Indicates if the authenticated user is cloud managed.
        /// </summary>
        public bool IsManaged { get; set; }

        /// <summary>
        /// Indicates if the user is privileged.  Privileged users can do any configuration tasks in the Provisioning Portal.
        /// </summary>
        public bool IsPrivileged { get; set; }

        /// <summary>
        /// Copied into LoginTicketData.IsZenvimex, with ImpersonatorId as ZenvimexUsername, only by the
        /// constructor that takes no separate auth token.
        /// </summary>
        public bool IsImpersonation { get; set; }

        public string  ImpersonatorId{ get; set; }

        public bool IsInDatabase { get; set; }

        public bool IsInCloud { get; set; }

        public bool HasAdminRole { get; set; }

        public string DefaultRegion { get; set; }

        public List<Role> Roles { get; set; }
        #endregion
    }
}

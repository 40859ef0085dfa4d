/*
 * Queries a cloud servers REST API rooted at the base URL given to the constructor, either for one
 * server by ID or for the detailed list of all servers. It maps each raw Server response into a
 * NextGenCloudServer whose addresses are sorted into public, private and other groups. The list is
 * fetched once and kept in a field, so later GetServersInformation calls on the same instance
 * reuse it. Lookup by ID wraps failures in DorrevioException, with a separate message for not
 * found, and ServerExists logs any such failure and turns it into false.
 */
using System;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response;
using System.Net;
using System.Collections.Generic;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers
{

    public class OpenStackServers
    {
        private string CloudServersAPIBaseUrl { get; set; }
        /// <summary>
        /// Null means not yet fetched; a fetch that throws leaves it null, so the next
        /// GetServersInformation call tries again, and a successful fetch is never refreshed on
        /// this instance.
        /// </summary>
        private List<Server> servers = null;

        public OpenStackServers(string cloudServersBaseUrl)
        {
            CloudServersAPIBaseUrl = cloudServersBaseUrl;

        }

        /// <summary>
        /// Get details of the CloudServer by ServerID
        /// </summary>
        /// <param name="serverId">Server ID</param>
        /// <returns>NextGenCloudServers</returns>
        public NextGenCloudServer GetServerDetailsByServerId(string serverId)
        {
            DorrevioServiceRequest request = new DorrevioServiceRequest(new Uri(string.Format("{0}/servers/{1}",
                            CloudServersAPIBaseUrl, serverId)), HttpVerbs.GET);
            // CreateRequest runs outside the try, so its failures propagate unwrapped.
            request.CreateRequest();
            try
            {
                Server cloudServer = request.MakeRequest<OpenStackServersServerDetailResponse>().Server;
                return PopulateOpenstackServerInfo(cloudServer);
            }
            catch (Exception ex)
            {
                // The status code is read after the failure so a 404 gets a message naming the
                // server ID; every other failure gets the generic message.
                if (request.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    throw new DorrevioException($"Server {serverId} not found ({ex.Message})", ex) { ErrorCode = ERROR_CODE.ServerIdNotFound };
                }
                throw new DorrevioException("Error getting server details: " + ex.Message, ex);
            }
            finally
            {
                // Runs on both the success and the failure path, after the response has been read
                // or the exception built.
                request.WebRequest.Abort();
            }
        }

        public bool ServerExists(string serverId)
        {
            try
            {
                NextGenCloudServer cloudServer = GetServerDetailsByServerId(serverId);
                // The comparison ignores case, so "DELETED" or "Deleted" also count as not
                // existing; any exception from the lookup is logged below and also gives false.
                if (cloudServer.ServerStatus.ToLowerInvariant() == "deleted")
                    return false;
                return true;
            }
            catch (Exception exception)
            {
                DorrevioException.LogException(string.Format("First Gen Server with ServerID {0} not found.", serverId),
                                          ERROR_CODE.E1500, ERROR_SEVERITY.ANTICIPATED_EXCEPTION, exception);
                return false;
            }
        }

        /// <summary>
        /// Get All servers associated with the Username
        /// </summary>
        public List<NextGenCloudServer> GetServersInformation()
        {
            // First call triggers the network fetch; later calls reuse the stored list.
            if (servers == null)
            {
                servers = this.GetAllActiveServers();
            }

            if (servers != null)
            {
                if (servers.Count > 0)
                {
                    List<NextGenCloudServer> cloudServers = new List<NextGenCloudServer>();
                    foreach (Server cloudServer in servers)
                    {
                        cloudServers.Add(PopulateOpenstackServerInfo(cloudServer));
                    }
                    return cloudServers;

                }
            }
            // Reached when the fetch returned no active servers, so callers get null instead of an
            // empty list. Example: two servers, one with status "deleted", give a one-element
            // list.
            return null;
        }

        /// <summary>
        /// Copies fields into the flat model and, as a side effect, fills the AllIpAddresses groups
        /// on the Server passed in.
        /// </summary>
        private NextGenCloudServer PopulateOpenstackServerInfo(Server cloudServer)
        {
            NextGenCloudServer server = new NextGenCloudServer();
            server.HostId = cloudServer.hostId;
            server.ServerId = cloudServer.id;
            server.ServerName = cloudServer.name;
            server.Flavor = cloudServer.flavor;
            server.ServerStatus = cloudServer.status;
            if (cloudServer.addresses != null)
            {
                // Key "public" and key "private" go to their own groups; every other network
                // key's addresses are gathered into isloatedNetworksIp.
                cloudServer.AllIpAddresses.isloatedNetworksIp = new List<IPDetails>();
                foreach (var ipAddress in cloudServer.addresses)
                {
                    if (ipAddress.Key == "public")
                    {
                        cloudServer.AllIpAddresses.@public = ipAddress.Value;
                    }
                    else if (ipAddress.Key == "private")
                    {
                        cloudServer.AllIpAddresses.@private = ipAddress.Value;
                    }
                    else
                    {
                        cloudServer.AllIpAddresses.isloatedNetworksIp.AddRange(ipAddress.Value);
                    }
                }

            }
            // The result always holds exactly one Addresses element, with three empty lists when
            // the server had no addresses.
            server.IpAddresses = new List<Addresses>() { cloudServer.AllIpAddresses };

            return server;
        }

        /// <summary>
        /// Get all active servers associated with the authenticated user
        /// </summary>
        /// <returns></returns>
        private List<Server> GetAllActiveServers()
        {
            // The current tick count makes each request URL distinct, as the cachebuster parameter
            // name indicates.
            Uri serviceRequestUri = new Uri(string.Format("{0}/servers/detail?cachebuster={1}",
                                         CloudServersAPIBaseUrl, DateTime.Now.Ticks.ToString()));
            DorrevioServiceRequest request = new DorrevioServiceRequest(serviceRequestUri, HttpVerbs.GET);
            request.CreateRequest();
            OpenStackServersResponse serverResponse;
            List<Server> openstackervers;
            try
            {
                serverResponse = request.MakeRequest<OpenStackServersResponse>();
                // Servers whose status is DELETED in any letter case are dropped; FindAll returns
                // an empty list, not null, when none remain.
                openstackervers = serverResponse.servers.FindAll(x => x.status.ToUpperInvariant() != "DELETED");
            }
            catch (Exception ex)
            {
                request.WebRequest.Abort();
                // LogException returns an exception, which is thrown here after logging.
                throw DorrevioException.LogException("Error connecting with Gallerel Cloud Servers API (GetAllActiveServers)", ERROR_CODE.E4700, ERROR_SEVERITY.ENTERPRISE_BREAKING, ex);
            }
            return openstackervers;
        }
    }
}

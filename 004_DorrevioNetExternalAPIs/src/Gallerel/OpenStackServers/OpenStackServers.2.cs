using System;
using System.Collections.Generic;
using System.Net;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers
{
    /// <summary>
    /// Client for the servers endpoints under one base URL. An instance caches the active-server
    /// list on first use and never refreshes it.
    /// </summary>
    public class OpenStackServers
    {
        private string CloudServersAPIBaseUrl { get; set; }

        /// <summary>
        /// Null until the first GetServersInformation call, then reused for the life of the
        /// instance.
        /// </summary>
        private List<Server> servers;

        public OpenStackServers(string cloudServersBaseUrl)
        {
            CloudServersAPIBaseUrl = cloudServersBaseUrl;
        }

        public NextGenCloudServer GetServerDetailsByServerId(string serverId)
        {
            // The server id is put into the path as given, without escaping.
            DorrevioServiceRequest serviceReq = new DorrevioServiceRequest(new Uri(string.Format("{0}/servers/{1}", CloudServersAPIBaseUrl, serverId)), HttpVerbs.GET);
            serviceReq.CreateRequest(null);

            try
            {
                Server nextGenServerInfo = serviceReq.MakeRequest<OpenStackServersServerDetailResponse>(true).Server;
                return PopulateOpenstackServerInfo(nextGenServerInfo);
            }
            catch (Exception ex)
            {
                // Only a 404 gets the "not found" message. Any other failure, including a parse
                // error after a successful response, gets the generic message.
                if(serviceReq.HttpStatusCode == HttpStatusCode.NotFound)
                {
                    throw new DorrevioException(string.Format("Server {0} not found ({1})", serverId, ex.Message), ex);
                }

                throw new DorrevioException("Error getting server details: " + ex.Message, ex);
            }
            finally
            {
                // Runs on success and on failure, so the underlying request is always aborted once
                // the call returns or throws.
                serviceReq.WebRequest.Abort();
            }

        }
        
        /// <summary>
        /// Check if a Cloud Server exists on the account
        /// </summary>
        /// <param name="serverId">string; The ServerId to check for</param>
        /// <returns>bool: true if the server was found, false if not</returns>
        public bool ServerExists(string serverId)
        {
            // Any failure, not only a missing server, is logged and reported as false. A network
            // error therefore reads as "does not exist".
            try
            {
                // Must check for "DELETED" status because all deleted servers are persisted through out the API.
                return (this.GetServerDetailsByServerId(serverId).ServerStatus.ToLowerInvariant() == "deleted") ? false : true;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException(string.Format("First Gen Server with ServerID {0} not found.", serverId), ERROR_CODE.SERVER_NOT_FOUND, ERROR_SEVERITY.INTERNAL_ERROR, ex);
                return false;
            }
        }

        /// <summary>
        /// Searches for servers on the Cloud Account
        /// </summary>
        public  List<NextGenCloudServer> GetServersInformation()

        {
            // Only the first call hits the API. Servers created or deleted after that are not seen
            // by this instance.
            if (servers == null)
            {
                servers = GetAllActiveServers();
            }

            // An empty list and a null list both return null, never an empty list, so callers must
            // null-check.
            if (servers != null && servers.Count > 0)
            {
                List<NextGenCloudServer> serversInfoList = new List<NextGenCloudServer>();

                foreach (Server cloudServer in servers)
                {
                    serversInfoList.Add(PopulateOpenstackServerInfo(cloudServer));
                }

                return serversInfoList;
            }

            return null;
        }

        /// <summary>
        /// Copies the fields onto the caller-facing model and sorts the address map into public,
        /// private and other lists.
        /// </summary>
        private NextGenCloudServer PopulateOpenstackServerInfo(Server cloudServer)
        {
            NextGenCloudServer serverInfo = new NextGenCloudServer();
            serverInfo.HostId = cloudServer.hostId;
            serverInfo.ServerId = cloudServer.id;
            serverInfo.ServerName = cloudServer.name;
            serverInfo.Flavor = cloudServer.flavor;
            serverInfo.ServerStatus = cloudServer.status;

            if (cloudServer.addresses != null){
                cloudServer.AllIpAddresses.isloatedNetworksIp = new List<IPDetails>();
                foreach (var addresseType in cloudServer.addresses)
                {
                    // Keys are compared case-sensitively. Every key other than "public" or
                    // "private" is gathered into the same list, so all isolated networks are kept.
                    if(addresseType.Key == "public")
                        cloudServer.AllIpAddresses.@public = addresseType.Value;
                    else if(addresseType.Key == "private")
                        cloudServer.AllIpAddresses.@private = addresseType.Value;
                    else
                        cloudServer.AllIpAddresses.isloatedNetworksIp.AddRange(addresseType.Value);
                }
            }

            // This writes into the Server's own AllIpAddresses, so converting the same cached
            // Server twice overwrites the lists rather than appending.
            serverInfo.IpAddresses = new List<Addresses>(){ cloudServer.AllIpAddresses};
            
            return serverInfo;
        }
        
        /// <summary>
        /// Gets a list of servers currently on the cloud account that does not have a "DELETED" status
        /// </summary>
        private List<Server> GetAllActiveServers()
        {
            // The tick count makes each URL unique, so no cached response is reused.
            DorrevioServiceRequest serviceReq = new DorrevioServiceRequest(new Uri(string.Format("{0}/servers/detail?cachebuster={1}", this.CloudServersAPIBaseUrl, DateTime.Now.Ticks.ToString())), HttpVerbs.GET);
            serviceReq.CreateRequest(null);

            try
            {
                // DateTime.Now.Ticks added to Query String as CacheBuster to Fix issue with Response Header being Cached.
                OpenStackServersResponse serversList = serviceReq.MakeRequest<OpenStackServersResponse>(true);

                // Filter out servers with status of deleted.
                List<Server> filterdServersList = serversList.servers.FindAll(x => x.status.ToUpperInvariant() != "DELETED");

                return filterdServersList;
            }
            catch (Exception ex)
            {
                // Abort happens only on failure here. On success the request is left as is.
                serviceReq.WebRequest.Abort();
                throw DorrevioException.LogException("Error connecting with Gallerel Cloud Servers API (GetAllActiveServers)", ERROR_CODE.CONFIG_XML_MISSING_ELEMENT, ERROR_SEVERITY.LOW, ex);
            }
        }
    }
}

/*
 * Client for the legacy (first generation) cloud servers REST API rooted at the base URL given to
 * the constructor. Looks one server up by ID, as OpenStackServers does for next gen servers; a 404
 * is raised as a DorrevioException with ERROR_CODE.ServerIdNotFound.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers.Response;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers
{
    /// <summary>
    /// Reads one first generation server from the API at the base URL given to the constructor.
    /// </summary>
    public class LegacyCloudServer
    {
        private string CloudServersAPIBaseUrl { get; set; }

        public LegacyCloudServer(string cloudServersBaseUrl)
        {
            CloudServersAPIBaseUrl = cloudServersBaseUrl;
        }

        /// <summary>
        /// Sends GET {base}/servers/{serverId} and flattens the answer into a FirstGenCloudServer.
        /// Missing address lists become empty lists, so callers can enumerate them without null
        /// checks.
        /// </summary>
        public FirstGenCloudServer GetServerDetailsByServerId(string serverId)
        {
            DorrevioServiceRequest request = new DorrevioServiceRequest(new Uri(string.Format("{0}/servers/{1}",
                            CloudServersAPIBaseUrl, serverId)), HttpVerbs.GET);
            request.CreateRequest();
            try
            {
                // The answer wraps the details in a "server" object.
                Server server = request.MakeRequest<LegacyServerDetailResponse>().server;
                return new FirstGenCloudServer()
                {
                    ServerId = server.id,
                    HostId = server.hostId,
                    ServerName = server.name,
                    ServerStatus = server.status,
                    Region = server.Region,
                    @public = server.addresses?.@public ?? new List<string>(),
                    @private = server.addresses?.@private ?? new List<string>()
                };
            }
            catch (Exception ex)
            {
                // A 404 becomes ERROR_CODE.ServerIdNotFound. Every other failure, mapping errors
                // included, becomes a plain DorrevioException. Both keep the original exception
                // inside.
                if (request.HttpStatusCode == HttpStatusCode.NotFound)
                    throw new DorrevioException($"Server {serverId} not found ({ex.Message})", ex) { ErrorCode = ERROR_CODE.ServerIdNotFound };
                throw new DorrevioException("Error getting server details: " + ex.Message, ex);
            }
            finally
            {
                // Runs on success and on failure alike, aborting the underlying web request once
                // the body has been read or the call has failed.
                request.WebRequest.Abort();
            }
        }
    }

    public class FirstGenCloudServer
    {
        public string ServerId { get; set; }
        public string HostId { get; set; }
        public string ServerName { get; set; }
        public string ServerStatus { get; set; }
        public string Region { get; set; }
        public List<string> @public { get; set; }
        public List<string> @private { get; set; }
    }
}

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers.Response
{
    public class LegacyServerDetailResponse
    {
        public Server server { get; set; }
    }

    public class Server
    {
        public string id { get; set; }
        public string name { get; set; }
        public string hostId { get; set; }
        public string status { get; set; }
        public string Region { get; set; }
        /// <summary>
        /// A get-only alias of name, which is the property deserialization fills.
        /// </summary>
        public string Name { get { return name; } }
        public LegacyAddresses addresses { get; set; }
    }

    public class LegacyAddresses
    {
        public List<string> @public { get; set; }
        public List<string> @private { get; set; }
    }
}

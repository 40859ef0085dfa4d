/*
 * Data models for the servers API's JSON responses, plus the flat NextGenCloudServer model that
 * the client builds from them. OpenStackServersResponse wraps the list call's servers array and
 * OpenStackServersServerDetailResponse the single-server call's Server object. Server keeps the
 * raw addresses as a dictionary keyed by network name, and AllIpAddresses holds the same addresses
 * sorted into groups. Constructors create the address lists up front, so they are non-null on a
 * new object.
 */
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response
{
    /// <summary>
    /// Nextgen Server model
    /// </summary>
    public class NextGenCloudServer
    {
        /// <summary>
        /// Starts empty; OpenStackServers replaces it with a one-element list.
        /// </summary>
        public List<Addresses> IpAddresses { get; set; }
        public string Region { get; set; }
        public string HostId { get; set; }
        public string ServerId { get; set; }
        public string ServerName { get; set; }
        public Flavor Flavor { get; set; }
        public string ServerStatus { get; set; }
        public NextGenCloudServer()
        {
            IpAddresses = new List<Addresses>();
        }

    }

    [Serializable]
    public class Link
    {
        public string href { get; set; }
        public string rel { get; set; }
    }

    [Serializable]
    public class IPDetails
    {
        public int version { get; set; }
        public string addr { get; set; }
    }
    [Serializable]
    public class Addresses
    {
        /// <summary>
        /// All three groups start empty so code can fill only the groups present and still
        /// enumerate all three.
        /// </summary>
        public Addresses()
        {
            @public = new List<IPDetails>();
            @private = new List<IPDetails>();
            isloatedNetworksIp = new List<IPDetails>();
        }
        public List<IPDetails> @public { get; set; }
        public List<IPDetails> @private { get; set; }
        /// <summary>
        /// Holds the addresses of whichever network key is neither "public" nor "private".
        /// </summary>
        public List<IPDetails> isloatedNetworksIp { get; set; }
    }

    [Serializable]
    public class Link3
    {
        public string href { get; set; }
        public string rel { get; set; }
    }

    [Serializable]
    public class Flavor
    {
        public string id { get; set; }
        public List<Link3> links { get; set; }
    }


    [Serializable]
    public class Server
    {
        /// <summary>
        /// Checked against "deleted" without regard to case to filter out removed servers.
        /// </summary>
        public string status { get; set; }
        public string updated { get; set; }
        public string hostId { get; set; }
        public string user_id { get; set; }
        public string name { get; set; }
        public string created { get; set; }
        /// <summary>
        /// Maps each network name to its list of addresses; PopulateOpenstackServerInfo sorts these
        /// into AllIpAddresses.
        /// </summary>
        public Dictionary<string, List<IPDetails>> addresses;
        public string tenant_id { get; set; }
        public string accessIPv4 { get; set; }
        public string accessIPv6 { get; set; }
        public string key_name { get; set; }
        public int? progress { get; set; }
        public Flavor flavor { get; set; }
        /// <summary>
        /// Filled by PopulateOpenstackServerInfo from addresses.
        /// </summary>
        public Addresses AllIpAddresses;
        public Server()
        {
            AllIpAddresses = new Addresses();
        }

        public string config_drive { get; set; }
        public string id { get; set; }

    }

    /// <summary>
    /// Json response from CloudServers REST API GET all servers call
    /// </summary>
    public class OpenStackServersResponse
    {
        public List<Server> servers { get; set; }
    }
    public class OpenStackServersServerDetailResponse
    {
        public Server Server { get; set; }
    }

}

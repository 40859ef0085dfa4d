/*
 * Models for server replies and for the flattened server view that OpenStackServers builds. A
 * detail or list reply deserializes into a Server, or a list of them, whose addresses dictionary
 * maps a network label to its IP entries. PopulateOpenstackServerInfo then copies fields into
 * NextGenCloudServer and sorts the addresses into one Addresses object. "public" and "private"
 * entries go to their own lists, and every other label is appended to isloatedNetworksIp.
 */
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response
{
    /// <summary>
    /// Flattened server view. PopulateOpenstackServerInfo sets every property except Region and
    /// replaces IpAddresses with a one-item list.
    /// </summary>
    public class NextGenCloudServer
    {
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
        public Addresses()
        {
            @public = new List<IPDetails>();
            @private = new List<IPDetails>();
            isloatedNetworksIp = new List<IPDetails>();
        }

        public List<IPDetails> @public { get; set; }
        public List<IPDetails> @private { get; set; }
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
        /// Keyed by network label, for example "public", "private" or any other name. Other labels
        /// are gathered into AllIpAddresses.isloatedNetworksIp.
        /// </summary>
        public Dictionary<string, List<IPDetails>> addresses;
        public Addresses AllIpAddresses;
        public Server()
        {
            // Created here so PopulateOpenstackServerInfo can write into AllIpAddresses without a
            // null check.
            AllIpAddresses = new Addresses();
        }
        public string status { get; set; }
        public string updated { get; set; }
        public string hostId { get; set; }
        public string user_id { get; set; }
        public string name { get; set; }
        public string created { get; set; }
        public string tenant_id { get; set; }
        public string accessIPv4 { get; set; }
        public string accessIPv6 { get; set; }
        public string key_name { get; set; }
        /// <summary>
        /// Nullable, so a reply without progress leaves it null rather than 0.
        /// </summary>
        public int? progress { get; set; }
        public Flavor flavor { get; set; }
        public string config_drive { get; set; }
        public string id { get; set; }
    }

    public class OpenStackServersResponse
    {
        /// <summary>
        /// GetAllActiveServers drops entries whose status, upper-cased, equals "DELETED".
        /// </summary>
        public List<Server> servers { get; set; }
    } 

    /// <summary>
    /// Single-server reply used by GetServerDetailsByServerId. The server sits under the "Server"
    /// property.
    /// </summary>
    public class OpenStackServersServerDetailResponse
    {
        public Server Server { get; set; }
    } 
}

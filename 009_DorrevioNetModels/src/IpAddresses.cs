/*
 * Holds IPv4 and IPv6 address strings in two lists that start empty, not null.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Models
{
    public class IpAddresses
    {
        public IpAddresses()
        {
            Ipv4 = new List<string>();
            Ipv6 = new List<string>();
        }
        public List<string> Ipv4 { get; set; }
        public List<string> Ipv6 { get; set; }
    }
}

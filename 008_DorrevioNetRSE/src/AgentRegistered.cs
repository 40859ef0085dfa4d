/*
 * Payload of six string fields describing a machine (name, datacenter, operating system and its
 * version, architecture and status), carried in RSEData.Data.
 */
using System;

namespace Dorrevio.Net.RSE
{
	public class AgentRegistered : RSEDataObject
	{
        public string MachineName { get; set; }
        public string Datacenter { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string Architecture { get; set; }
        public string Status { get; set; }
	}
}

/*
 * Host server kinds 0 to 2; each of the three has an alias.
 */
namespace Dorrevio.Net.Models
{
    public enum HostServerType
    {
        Unknown = 0,

        Legacy,

        OpenStack,
        LegacyCloudServer = Legacy,
        None = Unknown,
        OpenStackServers = OpenStack,
    }
}

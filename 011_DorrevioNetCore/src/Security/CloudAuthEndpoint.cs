/*
 * One region's public and internal addresses, picked per region by LoginTicketData.
 */
namespace Dorrevio.Net.Core.Security
{
    public class CloudAuthEndpoint
    {
        public string Region { get; set; }
        public string PublicURL { get; set; }
        public string InternalURL { get; set; }
    }
}

/*
 * Holds a username, an RSA token value and a customer username, with no behaviour.
 */
namespace Dorrevio.Net.ExternalAPIs.Gallerel.Credentials
{
    public class ZenvimexImpersonationRequest
    {
        public string Username { get; set; }
        public string RsaToken { get; set; }
        public string CustomerUsername { get; set; }
    }
}

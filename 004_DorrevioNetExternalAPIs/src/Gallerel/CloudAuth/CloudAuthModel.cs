/*
 * Username and password pair for cloud authentication.
 */
namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    public class CloudAuthModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}

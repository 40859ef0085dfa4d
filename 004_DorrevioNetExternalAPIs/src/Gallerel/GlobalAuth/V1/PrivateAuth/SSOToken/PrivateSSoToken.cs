/*
 * Models for a single sign-on token's ID and expiry, and a role with ID, service ID, description
 * and name; the class names repeat those in the V2 namespace, so code using both must qualify
 * them.
 */
namespace Dorrevio.Net.ExternalAPIs.Gallerel.GlobalAuth.V1.PrivateAuth.SSOToken
{
    public class Token
    {
        public string id { get; set; }
        public string expires { get; set; }
    }

    public class Role
    {
        public string id { get; set; }
        public string serviceId { get; set; }
        public string description { get; set; }
        public string name { get; set; }
    }
}

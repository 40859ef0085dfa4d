/*
 * Token and Role models for the V1 single sign-on response. Token holds an id and an expiry
 * string, and Role holds id, serviceId, description and name.
 */
using Dorrevio.Net.ExternalAPIs.Gallerel.GlobalAuth.V1.PrivateAuth.SSOToken;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.GlobalAuth.V1.PrivateAuth.SSOToken
{
    /// <summary>
    /// Token Model
    /// </summary>
    public class Token
    {
        public string id { get; set; }
        public string expires { get; set; }
    }


    /// <summary>
    /// Role Model
    /// </summary>
    public class Role
    {
        public string id { get; set; }
        public string serviceId { get; set; }
        public string description { get; set; }
        public string name { get; set; }
    }

}

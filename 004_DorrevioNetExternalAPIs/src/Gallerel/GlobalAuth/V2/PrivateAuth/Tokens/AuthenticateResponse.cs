/*
 * Token and Role models for the V2 authenticate response. Role carries only a name, and both types
 * are marked Serializable.
 */
using System;
using Dorrevio.Net.ExternalAPIs.Gallerel.GlobalAuth.V2.PrivateAuth.Tokens;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.GlobalAuth.V2.PrivateAuth.Tokens
{
    /// <summary>
    /// Token Model
    /// </summary>

    [Serializable]
    public class Token
    {
        public string id { get; set; }
        public string expires { get; set; }
    }



    /// <summary>
    /// Role Model
    /// </summary>
    [Serializable]
    public class Role
    {
        public string name { get; set; }
    }
}

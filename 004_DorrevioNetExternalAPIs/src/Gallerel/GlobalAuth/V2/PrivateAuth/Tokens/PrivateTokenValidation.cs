/*
 * Serializable models for a token with an ID and expiry text, and for a role that has only a name.
 */
using System;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.GlobalAuth.V2.PrivateAuth.Tokens
{
    [Serializable]
    public class Token
    {
        public string id { get; set; }
        /// <summary>
        /// Kept as text; nothing here parses it into a date.
        /// </summary>
        public string expires { get; set; }
    }

    [Serializable]
    public class Role
    {
        public string name { get; set; }
    }
}

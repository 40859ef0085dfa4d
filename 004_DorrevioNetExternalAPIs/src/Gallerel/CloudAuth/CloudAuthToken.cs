using System;
using System.Xml.Serialization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    /// <summary>
    /// cloud auth response model
    /// </summary>
    [Serializable]
    public class CloudAuthToken
    {
        /// <summary>
        /// username
        /// </summary>
        public string Username { get; set; }


        /// <summary>
        /// auth token
        /// </summary>
        public String AuthToken { get; set; }

        /// <summary>
        /// Not set by either constructor and stays null unless assigned.
        /// </summary>
        public String DefaultDatacenter { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        public CloudAuthToken() { }


        /// <summary>
        /// username and token constructor
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="authToken">auth token</param>
        public CloudAuthToken(string username, string authToken)
        {
            // DefaultDatacenter is left null by this constructor.
            this.Username = username;
            this.AuthToken = authToken;
        }
    }
}

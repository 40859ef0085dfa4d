using System;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    /// <summary>
    /// cloud auth request model
    /// </summary>
    [Serializable]
    public class CloudAuthCredentials
    {
        /// <summary>
        /// username to store
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// key to store
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// preferred region
        /// </summary>
        public string Region { get; set; }


        /// <summary>
        /// default constructor
        /// </summary>
        public CloudAuthCredentials() { }

        /// <summary>
        /// constructor with set values
        /// </summary>
        /// <param name="username">username </param>
        /// <param name="key">user key</param>
        public CloudAuthCredentials(string username, string key)
        {
            this.Username = username;
            this.Key = key;
        }

        /// <summary>
        /// The third argument is stored as Region.
        /// </summary>
        public CloudAuthCredentials(string username, string key, string datacenter)
        {
            this.Username = username;
            this.Key = key;
            this.Region = datacenter;
        }
    }
}

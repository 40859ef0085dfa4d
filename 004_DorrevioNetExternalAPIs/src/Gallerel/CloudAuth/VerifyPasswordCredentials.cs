using System;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    /// <summary>
    /// cloud auth request model
    /// </summary>
    [Serializable]
    public class VerifyPasswordCredentials
    {
        /// <summary>
        /// username parameter to store
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// password to store
        /// </summary>
        public string Password { get; set; }


        /// <summary>
        /// default constructor
        /// </summary>
        public VerifyPasswordCredentials() { }

        /// <summary>
        /// user and password constructor
        /// </summary>
        /// <param name="username">username </param>
        /// <param name="password">password</param>
        public VerifyPasswordCredentials(string username, string password)
        {
            // Values are stored as given, with no null or empty check.
            Username = username;
            Password = password;
        }
    }
}

/*
 * Credential holders for an agent, an application user and agent registration. Each has a
 * parameterless constructor so it can be created empty and filled by property; the first two also
 * take both values in a constructor. RegisterAgentCredentials converts only by explicit cast, into
 * CloudAuthCredentials or CloudAuthToken, and each cast carries a subset of its fields.
 */
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using System;

namespace Dorrevio.Net.Models.Security.Authentication
{
    [Serializable]
    public class AgentCredentials : BaseModel
    {
        public string Username { get; set; }

        public string AgentKey { get; set; }

        public AgentCredentials() { }

        public AgentCredentials(string username, string agentKey)
        {
            Username = username;
            AgentKey = agentKey;
        }
    }

    [Serializable]
    public class AppUserCredentials : BaseModel
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public AppUserCredentials() { }

        public AppUserCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    [Serializable]
    public class RegisterAgentCredentials : BaseModel
    {
        public string Username { get; set; }

        public string APIKey { get; set; }

        public string UserDatacenter { get; set; }

        public string AuthToken { get; set; }

        /// <summary>
        /// APIKey becomes Key and UserDatacenter becomes Region; AuthToken is left out. A null cred
        /// throws NullReferenceException.
        /// </summary>
        public static explicit operator CloudAuthCredentials(RegisterAgentCredentials cred)
        {
            return new CloudAuthCredentials
            {
                Username = cred.Username,
                Key = cred.APIKey,
                Region = cred.UserDatacenter
            };
        }

        /// <summary>
        /// Only Username and AuthToken are carried.
        /// </summary>
        public static explicit operator CloudAuthToken(RegisterAgentCredentials cred)
        {
            return new CloudAuthToken
            {
                Username = cred.Username,
                AuthToken = cred.AuthToken
            };
        }
    }
}

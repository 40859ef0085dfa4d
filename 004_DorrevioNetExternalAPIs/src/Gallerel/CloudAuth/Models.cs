/*
 * Plain models for cloud sign-in: a username with key and optional region, username and password
 * pairs, an account-number holder and an issued auth token with its username and default
 * datacenter. Constructors only copy their arguments into properties. Parameterless constructors
 * allow property-by-property creation, but CloudAuthCredentialsWithAccountNumber has only its
 * one-argument constructor.
 */
using System;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    [Serializable]
    public class CloudAuthCredentials
    {
        public string Username { get; set; }
        public string Key { get; set; }
        public string Region { get; set; }

        public CloudAuthCredentials()
        { }

        /// <summary>
        /// Region stays null with this overload.
        /// </summary>
        public CloudAuthCredentials(string username, string key)
        {
            this.Username = username;
            this.Key = key;
        }
        /// <summary>
        /// The datacenter argument is stored as Region.
        /// </summary>
        public CloudAuthCredentials(string username, string key, string datacenter)
        {
            this.Username = username;
            this.Key = key;
            this.Region = datacenter;
        }
    }

    public class CloudAuthModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class CloudAuthCredentialsWithAccountNumber
    {

        public string AccountNumber { get; set; }

        /// <summary>
        /// No parameterless constructor, so an account number must be supplied at creation.
        /// </summary>
        public CloudAuthCredentialsWithAccountNumber(string accountNumber)
        {
            this.AccountNumber = accountNumber;
        }
    }

    [Serializable]
    public class VerifyPasswordCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public VerifyPasswordCredentials()
        { }

        public VerifyPasswordCredentials(string username, string password)
        {
            this.Username = username;
            this.Password = password;
        }
    }

    [Serializable]
    public class CloudAuthToken
    {
        public string Username { get; set; }
        public string AuthToken { get; set; }
        public string DefaultDatacenter { get; set; }

        public CloudAuthToken()
        { }

        /// <summary>
        /// DefaultDatacenter stays null until set.
        /// </summary>
        public CloudAuthToken(string username, string authToken)
        {
            this.Username = username;
            this.AuthToken = authToken;
        }
    }
}

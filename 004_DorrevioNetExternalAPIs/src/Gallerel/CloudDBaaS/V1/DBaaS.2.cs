/*
 * Reads instance details from a cloud databases endpoint over HTTP and defines the models the
 * reply is mapped onto. A DBaaS object keeps the caller's auth token and takes the endpoint URL
 * from the active login ticket when it is built. Each call builds a GET request with the token in
 * an X-Auth-Token header and appends an instance path to the endpoint. It then deserializes the
 * reply into the classes below.
 */
using Dorrevio.Net.Utility;
using System;
using System.Collections.Specialized;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1
{
    public class DBaaS
    {
        /// <summary>
        /// Sent unchanged as the X-Auth-Token header on every request this object makes.
        /// </summary>
        private string XAuthToken = "";
        private string ServiceEndPoint = "";

        public DBaaS(string authToken, string accountId)
        {
            this.XAuthToken = authToken;
            // The endpoint is read once here, so a later change to the active login ticket does
            // not reach an existing object.
            this.ServiceEndPoint = LoginTicketManager.GetActiveLoginTicket().CloudDatabasesUrl;
        }

        public instance GetInstance(string instanceId)
        {
            var nameValue = new NameValueCollection();
            nameValue.Add("X-Auth-Token", this.XAuthToken);

            // For endpoint E and instanceId "abc" the request goes to E + "/instances/abc";
            // instanceId is inserted as given.
            var serviceReq = new ServiceRequest(new Uri(ServiceEndPoint +string.Format("/instances/{0}", instanceId)), HttpVerbs.GET, nameValue);

            serviceReq.CreateRequest(null);

            try
            {
                // The reply nests the instance inside a wrapper, so InstanceDetailsResponse is
                // deserialized and its instance returned. Any exception is logged with
                // CLOUD_DB_API_ERROR, and null is returned, so callers must check for null.
                return serviceReq.MakeRequest<InstanceDetailsResponse>(true).instance;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Error getting Instance Details from Cloud Databases", ERROR_CODE.CLOUD_DB_API_ERROR, ERROR_SEVERITY.MEDIUM, ex);
                return null;
            }
        }

        /// <summary>
        /// Unlike GetInstance, this deserializes the "/databases" reply straight into instance
        /// rather than a wrapper. It catches no exceptions, so request failures reach the caller.
        /// </summary>
        public instance ListDatabasesForInstance(string instanceId)
        {
            var nameValue = new NameValueCollection();
            nameValue.Add("X-Auth-Token", this.XAuthToken);

            var serviceReq = new ServiceRequest(new Uri(ServiceEndPoint + string.Format("/instances/{0}/databases", instanceId)), HttpVerbs.GET, nameValue);
            serviceReq.CreateRequest(null);

            return serviceReq.MakeRequest<instance>(true);
        }
    }


    /// <summary>
    /// Instance model that GetInstance returns, with nested flavor, volume, link and database
    /// objects.
    /// </summary>
    [Serializable]
    public class instance
    {
        public string id { get; set; }
        public string created { get; set; }
        public System.Collections.Generic.List<database> databases { get; set; }
        public flavor flavor { get; set; }
        public string flavorRef { get; set; }
        public string hostname { get; set; }
        public System.Collections.Generic.List<link> links { get; set; }
        public string name { get; set; }
        public bool rootEnabled { get; set; }
        public string status { get; set; }
        public string updated { get; set; }
        public volume volume { get; set; }
    }

    [Serializable]
    public class database
    {
        public string name { get; set; }
        public string character_set { get; set; }
        public string collate { get; set; }
    }


    [Serializable]
    public class flavor
    {
        public string id { get; set; }
        public System.Collections.Generic.List<link> links { get; set; }
    }

    [Serializable]
    public class link
    {
        public string href { get; set; }
        public string rel { get; set; }
    }

    [Serializable]
    public class volume
    {
        /// <summary>
        /// Volume size as a whole number.
        /// </summary>
        public int size { get; set; }
    }
    
    [Serializable]
    public class user
    {
        public string name { get; set; }
        public string password { get; set; }
    }

    /// <summary>
    /// Wrapper matching a reply that holds one instance under an "instance" property; GetInstance
    /// unwraps it.
    /// </summary>
    public class InstanceDetailsResponse
    {
        public instance instance { get; set; }
    }


}

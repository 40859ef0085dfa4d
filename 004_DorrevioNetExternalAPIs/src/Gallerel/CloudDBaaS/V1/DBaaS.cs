/*
 * Reads cloud database instances over REST, sending the given auth token in an X-Auth-Token header
 * to an endpoint taken from the active login ticket when the object is constructed. GetInstance
 * unwraps the instance from the detail response and logs and returns null on any failure.
 * ListDatabasesForInstance lets failures propagate to the caller. The remaining classes are
 * serializable models for the instance JSON.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1
{
    public class DBaaS
    {
        string XAuthToken = "";
        string ServiceEndPoint = "";
        public DBaaS(string authToken, string accountId)
        {
            XAuthToken = authToken;
            // The endpoint is read once here, so a later change to the active ticket does not
            // reach this object.
            ServiceEndPoint = LoginTicketManager.GetActiveLoginTicket().CloudDatabasesUrl;
        }
        public instance GetInstance(string instanceId)
        {
            // The path is appended by plain concatenation, so an endpoint ending in a slash would
            // produce a double slash before "instances".
            ServiceRequest serviceRequest = new ServiceRequest(new Uri(ServiceEndPoint + $"/instances/{instanceId}"), HttpVerbs.GET,
                                                           new NameValueCollection() { { "X-Auth-Token", XAuthToken } });
            // CreateRequest runs outside the try, so its failures are not caught and do not yield
            // null.
            serviceRequest.CreateRequest();
            try
            {
                var result = serviceRequest.MakeRequest<InstanceDetailsResponse>();
                return result.instance;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Error getting Instance Details from Cloud Databases", ERROR_CODE.E1400, ERROR_SEVERITY.FEATURE_BREAKING, ex);
                // Null covers every failure after CreateRequest, including a missing instance and
                // a malformed response.
                return null;
            }
        }

        public instance ListDatabasesForInstance(string instanceId)
        {
            ServiceRequest serviceRequest = new ServiceRequest(new Uri(ServiceEndPoint + $"/instances/{instanceId}/databases"), HttpVerbs.GET,
                                                           new NameValueCollection() { { "X-Auth-Token", XAuthToken } });
            serviceRequest.CreateRequest();
            // The body is deserialized straight into instance, so its databases list receives the
            // response's databases array, and any failure propagates.
            instance result = serviceRequest.MakeRequest<instance>();
            return result;
        }
    }

    [Serializable]
    public class instance
    {
        public string id { get; set; }
        public string created { get; set; }
        public List<database> databases { get; set; }
        public flavor flavor { get; set; }
        public string flavorRef { get; set; }
        public string hostname { get; set; }
        public List<link> links { get; set; }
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
        public List<link> links { get; set; }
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
        public int size { get; set; }
    }

    [Serializable]
    public class user
    {
        public string name { get; set; }
        public string password { get; set; }
    }

    public class InstanceDetailsResponse
    {
        /// <summary>
        /// Matches the single-instance response, whose JSON wraps the instance under an "instance"
        /// key.
        /// </summary>
        public instance instance { get; set; }
    }

}

/*
 * Gives each request an X-Auth-Token header chosen from the active login ticket, then lets the
 * base class build the HttpWebRequest. Callers with the admin role send their own ticket token.
 * Anyone else is looked up by Keystone user id, and a private admin token is used to impersonate
 * that username. The header must be filled before base.CreateRequest, because that call copies the
 * custom headers into the request.
 */
using Newtonsoft.Json;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Utility;
using System.Linq;

namespace Dorrevio.Net.ExternalAPIs
{
    public class DorrevioServiceRequest : ServiceRequest
    {
        public DorrevioServiceRequest(System.Uri requestUri, HttpVerbs requestVerb)
            : base(requestUri, requestVerb)      {      }

        /// <summary>
        /// Creates the request.
        /// </summary>
        /// <param name="viewModel"></param>
        public override void CreateRequest(object viewModel = null)
        {
            // Add additional header info that is required for OpenStack such as X-Auth-Token and Tenant Id
            if (!HttpCustomHeaders.AllKeys.Contains("X-Auth-Token"))
            {
                // Creates the key so that the indexer assignments below replace its single value,
                // instead of Add appending a second one.
                HttpCustomHeaders.Add("X-Auth-Token", null);
            }

            LoginTicketData loginTicketData= LoginTicketManager.GetActiveLoginTicket();
            string callingUserAdminToken = loginTicketData.CloudFilesToken; // Calling user admin token
            bool callerIsAdmin = LoginTicketManager.GetActiveLoginTicket().HasAdminRole; // Admin check
            if (callerIsAdmin == true)
            {
                HttpCustomHeaders["X-Auth-Token"] = callingUserAdminToken;
            }
            else
            {
                Gallerel.CloudAuth.V2.NextGen.GetUserAdminResponse.User userClaims = CloudAuth_v2_0.GetUserAdmin(callingUserAdminToken, loginTicketData.KeystoneUserId);
                string impersonationAdminAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken();
                var resp = PrivateCloudAuth_v2_0.ImpersonateUser(userClaims.username, impersonationAdminAuthToken);
                HttpCustomHeaders["X-Auth-Token"] = resp.CloudAuthToken;
            }

            // Call base request configuration
            base.CreateRequest(viewModel);
        }
    }
}

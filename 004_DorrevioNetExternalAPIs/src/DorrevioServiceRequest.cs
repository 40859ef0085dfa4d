/*
 * Prepares a ServiceRequest whose X-Auth-Token header comes from the active login ticket each time
 * CreateRequest runs. Admin users send their own Cloud Files token. Other users send a token
 * obtained by impersonating them with an admin token.
 */
using System;
using System.Linq;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2.NextGen;

namespace Dorrevio.Net.ExternalAPIs
{
    public class DorrevioServiceRequest : ServiceRequest
    {
        public DorrevioServiceRequest(Uri requestUri, HttpVerbs requestVerb)
            : base(requestUri, requestVerb, null)
        {

        }

        public override void CreateRequest(object viewModel = null)
        {

            if (!HttpCustomHeaders.AllKeys.Contains("X-Auth-Token"))
            {
                HttpCustomHeaders.Add("X-Auth-Token", null);
            }

            LoginTicketData lt = LoginTicketManager.GetActiveLoginTicket();
            string userToken = lt.CloudFilesToken;


            if (LoginTicketManager.GetActiveLoginTicket().HasAdminRole)
            {
                HttpCustomHeaders["X-Auth-Token"] = userToken;
            }
            else
            {
                // The user's name is looked up with the user's own token and Keystone id, and the
                // impersonation call needs that name.
                var user = CloudAuth_v2_0.GetUserAdmin(userToken, lt.KeystoneUserId);
                string adminAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
                var impUserData = PrivateCloudAuth_v2_0.ImpersonateUser(user.username, adminAuthToken);

                HttpCustomHeaders["X-Auth-Token"] = impUserData.CloudAuthToken;
            }

            // This must stay last, because the base call copies HttpCustomHeaders into the new
            // HttpWebRequest and a header changed afterwards is not sent.
            base.CreateRequest(viewModel);
        }
    }

}

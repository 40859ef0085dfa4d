/*
 * A plain data holder with three settable string properties, and no behavior or validation.
 */
using Dorrevio.Net.Core;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.Credentials
{
    public class ZenvimexImpersonationRequest
    {
        public string Username { get; set; }
        public string RsaToken { get; set; }
        public string CustomerUsername { get; set; }
    }
}

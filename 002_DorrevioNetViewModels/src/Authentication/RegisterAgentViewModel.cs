/*
 * Carries an agent registration request: credentials, the agent's RSA public key, network and
 * flavor details and an auth token. An explicit cast turns it into RegisterAgentCredentials, using
 * Password as the API key and a region derived from ServiceNetId.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Authentication
{
    using Dorrevio.Net.Models;
    using Dorrevio.Net.Models.Security.Authentication;
    using Dorrevio.Net.Utility;
    using Dorrevio.Net.Validation;

    [System.Serializable]
    public class RegisterAgentViewModel : ViewModelBase
    {
        [Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        [StringLength(50, ErrorMessage = "The AuditUsername must be between 1 and 50 characters", MinimumLength = 1)]
        public string Username { get; set; }

        public string Password { get; set; }

        [Required]
        public RSAPublicKeyPair RSAPublicKey { get; set; }

        public string ServiceNetId { get; set; }

        /// <summary>
        /// Computed from ServiceNetId through DorrevioUtil.GetRegionFromDC on every read. It has no
        /// setter, so it is never bound from input and follows any change to ServiceNetId.
        /// </summary>
        public string Region
        {
            get
            {
                return DorrevioUtil.GetRegionFromDC(this.ServiceNetId);
            }
        }

        public bool LoginFailure { get; set; }

        public IpAddresses IpAddresses { get; set; }

        public string Flavor { get; set; }

        public string AuthToken { get; set; }

        public string ServiceNetEnabled { get; set; }

        /// <summary>
        /// Only Username, Password and Region are carried. The public key, addresses, flavor and
        /// token stay in the view model.
        /// </summary>
        public static explicit operator RegisterAgentCredentials(RegisterAgentViewModel cred)
        {
            return new RegisterAgentCredentials
            {
                Username = cred.Username,
                APIKey = cred.Password,
                UserDatacenter = cred.Region
            };
        }
    }
}

/*
 * Carries an impersonation sign-in: a username, an RSA token and the customer username to act as.
 * All three are required, with messages from the ValidationMessages resources. An explicit cast
 * turns them into a ZenvimexImpersonationRequest.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Authentication
{
    using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
    using Dorrevio.Net.Validation;

    [System.Serializable]
    public class ZenvimexAuthViewModel : ViewModelBase, IAuthCredentials
    {
        /// <summary>
        /// Has no validation attribute and is not copied by the cast.
        /// </summary>
        public string AuthenticationErrorMessage { get; set; }

        [Required(
            ErrorMessageResourceName = "UsernameRequired",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string Username { get; set; }

        [Required(
            ErrorMessageResourceName = "RsaTokenRequired",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string RsaToken { get; set; }

        [Required(
            ErrorMessageResourceName = "CustomerUsernameRequired",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string CustomerUsername { get; set; }

        /// <summary>
        /// Copies the three required fields one to one. Validation is not run here, so casting a
        /// model that skipped validation passes nulls along.
        /// </summary>
        public static explicit operator ZenvimexImpersonationRequest(ZenvimexAuthViewModel zenvimexImpersonationViewModel)
        {
            return new ZenvimexImpersonationRequest
            {
                Username = zenvimexImpersonationViewModel.Username,
                RsaToken = zenvimexImpersonationViewModel.RsaToken,
                CustomerUsername = zenvimexImpersonationViewModel.CustomerUsername
            };
        }
    }
}

/*
 * Carries a single sign-on login, a username plus a cloud authentication token, and converts it to
 * and from the CloudAuthToken model of the cloud authentication API. Username and AuthToken are
 * required, with error messages from the ValidationMessages resources. AuthenticationErrorMessage
 * and LoginFailure are view state only: neither conversion reads or writes them, so a view model
 * made from a token starts with a null message and LoginFailure false.
 */
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Validation;
using Dorrevio.Net.ViewModels.Authentication;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// A ViewModel that represents single sign-on cloud authentication credentials
    /// </summary>
    [Serializable]
    public class SSOCloudAuthViewModel : ViewModelBase, IAuthCredentials
    {
        /// <summary>
        /// Markup that represent a message that will indicate if authentication failed
        /// </summary>
        public string AuthenticationErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// The users username
        /// </summary>
        [Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string Username
        {
            get;
            set;
        }

        /// <summary>
        /// The Gallerel Cloud Authentication token
        /// </summary>
        [Required(ErrorMessageResourceName = "AuthTokenRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string AuthToken
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether the login failed.
        /// </summary>
        public bool LoginFailure
        {
            get;
            set;
        }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="cloudAuthViewModel">The viewmodel that represents authentication credentials</param>
        /// <returns>The authentication credentials model object translated from the viewmodel</returns>
        public static explicit operator CloudAuthToken(SSOCloudAuthViewModel cloudAuthViewModel)
        {
            // Explicit in both directions; only Username and AuthToken are copied, and a null view
            // model throws on the first member read.
            return new CloudAuthToken { Username = cloudAuthViewModel.Username, AuthToken = cloudAuthViewModel.AuthToken };
        }

        /// <summary>
        /// Converts a model and translates it into a viewmodel object
        /// </summary>
        /// <param name="cloudAuthToken">The model that represents authentication credentials</param>
        /// <returns>The authentication credentials viewmodel object translated from the model</returns>
        public static explicit operator SSOCloudAuthViewModel(CloudAuthToken cloudAuthToken)
        {
            // The new view model gets the token's two strings, while its error message and failure
            // flag keep their defaults.
            return new SSOCloudAuthViewModel { Username = cloudAuthToken.Username, AuthToken = cloudAuthToken.AuthToken };
        }
   }
}

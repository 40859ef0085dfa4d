/*
 * Carries a username and password from the sign-in form and requires both, with messages taken
 * from the ValidationMessages resources. An explicit cast converts them into AppUserCredentials.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Authentication
{
    using Dorrevio.Net.Models.Security.Authentication;
    using Dorrevio.Net.Validation;

    [System.Serializable]
    public class AppUserAuthViewModel : ViewModelBase, IAuthCredentials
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
            ErrorMessageResourceName = "PasswordRequired",
            ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        public string Password { get; set; }

        /// <summary>
        /// Runs no validation itself, so casting a model that skipped validation passes null fields
        /// along.
        /// </summary>
        public static explicit operator AppUserCredentials(AppUserAuthViewModel cred)
        {
            return new AppUserCredentials
            {
                Username = cred.Username,
                Password = cred.Password
            };
        }
    }
}

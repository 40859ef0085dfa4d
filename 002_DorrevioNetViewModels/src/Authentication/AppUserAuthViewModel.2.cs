/*
 * Holds a username and password entered at login, plus a slot for an authentication error text.
 * Both credentials are required, with messages looked up from ValidationMessages by resource key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels.Authentication
{
	/// <summary>
	/// Credentials for our own MyCloud login
	/// </summary>
	[Serializable]
	public class AppUserAuthViewModel : ViewModelBase, IAuthCredentials 
    {
		public string AuthenticationErrorMessage { get; set; }

		#region User Name property

		[ Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages)), 
		DataType(DataType.Text)]
		public string Username { get; set; }

		#endregion

		#region Password property

		[ Required(ErrorMessageResourceName = "PasswordRequired", ErrorMessageResourceType = typeof(ValidationMessages)), 
		DataType(DataType.Text)]
		public string Password { get; set; }

		#endregion

		/// <summary>
		/// Must be written as an explicit cast. It copies only the two credentials, so
		/// AuthenticationErrorMessage never reaches AppUserCredentials.
		/// </summary>
		public static explicit operator AppUserCredentials(AppUserAuthViewModel cred)
		{
			return new AppUserCredentials()
			{
				Username = cred.Username,
				Password = cred.Password
			};
		}
	}
}

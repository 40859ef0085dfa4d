/*
 * Holds a login made for a customer account: a username, an RSA token and the customer's username,
 * plus a slot for an error text. The required-field messages come from ValidationMessages by
 * resource key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Validation;


namespace Dorrevio.Net.ViewModels.Authentication
{
	/// <summary>
	/// Credentials for a Zenvimex login acting on behalf of a customer; all three fields below are
	/// required.
	/// </summary>
	[Serializable]
	public class ZenvimexAuthViewModel : ViewModelBase, IAuthCredentials
	{
		public string AuthenticationErrorMessage { get; set; }

		#region Username property

		[ Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages)), DataType(DataType.Text)]
		public string Username { get; set; }

		#endregion

		#region RsaToken property

		[ Required(ErrorMessageResourceName = "RsaTokenRequired", ErrorMessageResourceType = typeof(ValidationMessages)), DataType(DataType.Text)]
		public string RsaToken { get; set; }

		#endregion
		#region Customer Username property

		[ Required(ErrorMessageResourceName = "CustomerUsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages)), DataType(DataType.Text)]
		public string CustomerUsername { get; set; }

		#endregion

		/// <summary>
		/// Explicit only. It copies the three login fields one to one into a new
		/// ZenvimexImpersonationRequest, so any error text set on the view model is not sent on.
		/// </summary>
		public static explicit operator ZenvimexImpersonationRequest(ZenvimexAuthViewModel zenvimexImpersonationViewModel)
		{
			return new ZenvimexImpersonationRequest()
			{
				Username = zenvimexImpersonationViewModel.Username,
				RsaToken = zenvimexImpersonationViewModel.RsaToken,
				CustomerUsername = zenvimexImpersonationViewModel.CustomerUsername
			};
		}
	}
}

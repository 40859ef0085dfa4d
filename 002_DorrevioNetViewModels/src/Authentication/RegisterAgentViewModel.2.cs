/*
 * Holds an agent registration login and turns it, by explicit cast, into RegisterAgentCredentials.
 * The password is sent on as the API key. The user's datacenter comes from the Region property,
 * which DorrevioUtil.GetRegionFromDC recomputes from ServiceNetId on every read.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels.Authentication
{
	[Serializable]
	public class RegisterAgentViewModel : ViewModelBase
    {
		#region Username property

		[ Required(ErrorMessageResourceName = "UsernameRequired", ErrorMessageResourceType = typeof(ValidationMessages)), 
		DataType(DataType.Text), 
		StringLength(50, ErrorMessage = "The AuditUsername must be between 1 and 50 characters", MinimumLength = 1)]
		public string Username { get; set; }
		#endregion

		#region Password property

		/// <summary>
		/// Not marked Required, unlike Username and RSAPublicKey.
		/// </summary>
		public string Password { get; set; }
		#endregion

		#region RSAPublicKey property

		[ Required]
		public RSAPublicKeyPair RSAPublicKey { get; set; }

		#endregion

		public string ServiceNetId { get; set; }

		/// <summary>
		/// Has no setter and no stored value, so changing ServiceNetId changes the region that the
		/// cast passes on.
		/// </summary>
		public string Region {
			get {
				return DorrevioUtil.GetRegionFromDC(this.ServiceNetId);
			}
		}

		public bool LoginFailure { get; set; }

		public IpAddresses IpAddresses { get; set; }

		public string Flavor { get; set; }

		public string AuthToken { get; set; }

		private string serviceNetEnabled;
		public string ServiceNetEnabled {
			get { return serviceNetEnabled; }
			set { serviceNetEnabled = value; }
		}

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

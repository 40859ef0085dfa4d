/*
 * Stores the signed-in user's identity and tokens for a cookie. ToString writes them as JSON and
 * FromString reads them back with Json.NET, so the two form a round trip.
 */
using System;
using Newtonsoft.Json;

namespace Dorrevio.Net.ViewModels.Authentication
{
    [Serializable]
    public class UserCookie
    {
        public string JALRETORAuthToken { get; set; }

        public string DisplayName { get; set; }

        public string DomainName { get; set; }

        public int DomainUserID { get; set; }

        public string CloudAccountID { get; set; }

        public string CloudUserName { get; set; }

        public string CloudAuthToken { get; set; }

        public bool ShowManagedFlag { get; set; }

        /// <summary>
        /// Json.NET uses this public parameterless constructor when FromString rebuilds an
        /// instance, then fills the properties by name.
        /// </summary>
        public UserCookie() { }

        /// <summary>
        /// The argument order differs from the order of the properties; authToken fills
        /// JALRETORAuthToken and userName fills CloudUserName.
        /// </summary>
        public UserCookie(string authToken, string cloudAuthToken, string displayName, string domainName, int domainUserID, string accountID, string userName, bool showManagedFlag)
		{
			this.JALRETORAuthToken = authToken;
			this.DisplayName = displayName;
			this.DomainName = domainName;
			this.DomainUserID = domainUserID;
			this.CloudAccountID = accountID;
			this.CloudUserName = userName;
			this.CloudAuthToken = cloudAuthToken;
			this.ShowManagedFlag = showManagedFlag;
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}

		public static UserCookie FromString(string json)
		{
			// Null or empty text returns null instead of an object, so callers must check the
			// result; any other text goes to the deserializer.
			if (!string.IsNullOrEmpty(json))
			{
				return JsonConvert.DeserializeObject<UserCookie>(json);
			}

			return null;
		}
	}
}

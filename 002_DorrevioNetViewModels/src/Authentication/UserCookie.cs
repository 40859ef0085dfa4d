/*
 * Holds the signed-in user's tokens and identity for storage in a cookie. ToString writes it as
 * JSON and FromString reads it back with Newtonsoft.Json, so the two work as a pair.
 */
namespace Dorrevio.Net.ViewModels.Authentication
{
    using Newtonsoft.Json;

    [System.Serializable]
    public class UserCookie
    {
        public UserCookie()
        {
        }

        /// <summary>
        /// Parameter order differs from property order. The second argument, cloudAuthToken, goes
        /// to CloudAuthToken, and accountID and userName go to CloudAccountID and CloudUserName.
        /// </summary>
        public UserCookie(string authToken, string cloudAuthToken, string displayName, string domainName, int domainUserID, string accountID, string userName, bool showManagedFlag)
        {
            this.RCBUAuthToken = authToken;
            this.DisplayName = displayName;
            this.DomainName = domainName;
            this.DomainUserID = domainUserID;
            this.CloudAccountID = accountID;
            this.CloudUserName = userName;
            this.CloudAuthToken = cloudAuthToken;
            this.ShowManagedFlag = showManagedFlag;
        }

        public string RCBUAuthToken { get; set; }

        public string DisplayName { get; set; }

        public string DomainName { get; set; }

        public int DomainUserID { get; set; }

        public string CloudAccountID { get; set; }

        public string CloudUserName { get; set; }

        public string CloudAuthToken { get; set; }

        public bool ShowManagedFlag { get; set; }
        
        /// <summary>
        /// Converts the user cookie to a JSON string.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Converts a JSON string to a user cookie object.
        /// </summary>
        public static UserCookie FromString(string json)
        {
            // Null or empty input yields null instead of a cookie, so callers must check the
            // result. Malformed JSON still reaches DeserializeObject and throws there.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<UserCookie>(json);
        }
    }
}

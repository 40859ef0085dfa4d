/*
 * Represents a user identified by user name, domain name and cloud account id, with group, active
 * and privileged flags, a default datacenter and per-feature access settings. Each constructor
 * sets only the values it takes. The Required attributes on the other properties take effect only
 * when a validator runs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.Models
{
    /// <summary>
    /// Model object which represents an LBUA User.
    /// </summary>
    [Serializable()]
    public class User : BaseModel
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public User()
        { }

        /// <summary>
        /// Secondary constructor
        /// </summary>
        public User(string username, string domainname)
        {
            UserName = username;
            DomainName = domainname;
        }

        /// <summary>
        /// Secondary constructor
        /// </summary>
        public User(string username, string domainname, string cloudAccountId)
        {
            UserName = username;
            DomainName = domainname;
            CloudAccountId = cloudAccountId;
        }

        #region DomainName
        [Required]
        public string DomainName { get; set; }
        #endregion

        #region UserName
        [Required]
        public string UserName { get; set; }
        #endregion

        [Required]
        public UserGroup Group { get; set; }

        [Required]
        public string CloudAccountId { get; set; }
        
        /// <summary>
        /// Required on a bool never fails, because a bool always has a value.
        /// </summary>
        [Required]
        public bool IsActive { get; set; }

        public bool IsPrivileged { get; set; }

        public string DefaultDatacenter { get; set; }


        /// <summary>
        /// List of user features and its access setting.
        /// </summary>
        public IList<FeatureAccess> FeaturesAccess { get; set; }

        #region ToString
        /// <summary>
        /// Example: UserName "u1" with CloudAccountId "123" gives "u1::123". A null part becomes
        /// empty, so a missing account id gives "u1::".
        /// </summary>
        public override string ToString()
        {
            return this.UserName + "::" + this.CloudAccountId;
        }
        #endregion
    }
}

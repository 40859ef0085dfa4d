/*
 * Loads, creates and updates users in the Core database, with a cache in front of the lookup by
 * id. GetUser(int) tries DorrevioCache under key "User_{id}", falls back to spGetUser on a miss,
 * and then writes the result back. GetUser by domain and name resolves an id and reuses that path.
 * GetUserByUserName reads the database directly and skips the cache. UpdateUser, UpdateActive and
 * UpdateCloudAccountActive remove the affected cache keys after writing, so the next GetUser
 * reloads fresh data. Cache errors are logged and swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using Dorrevio.Net.Caching;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using log4net;

namespace Dorrevio.Net.DataAccess.Users
{
    public class UserDataAccess : IUserDataAccess
    {
        /// <summary>
        /// Logs cache hits and misses in GetUser at debug level.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(UserDataAccess));

        /// <summary>
        /// Get user object from cache/DB
        /// </summary>
        /// <param name="UserID">User ID</param>
        /// <returns>user object</returns>
        public User GetUser(int UserID)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                User user = null;

                try
                {
                    // For id 42 the key is "User_42". The removal calls below must build the same
                    // format for invalidation to work.
                    user = DorrevioCache.Get<User>(string.Format("User_{0}", UserID));
                }
                catch (Exception e)
                {
                    // A cache failure is logged with medium severity, then user stays null and the
                    // database is queried as on a normal miss.
                    DorrevioException.LogException(@"Authentication - cannot retrieve userdata from memcache",
                        ERROR_CODE.USER_CACHE_RETRIEVE_ERROR, ERROR_SEVERITY.MEDIUM, e);
                }

                if (user != null)
                {
                    log.DebugFormat("Found user {0} in cache", UserID);
                }
                else
                {
                    log.DebugFormat("Cache miss for user {0}, querying DB", UserID);
                    //if cache miss, query the database for the information
                    using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                    {
                        DataSet ds = mySqlHelper.ExecuteDataSet("spGetUser", UserID);
                        // Table 0 holds the user row. When it is empty, user stays null and no
                        // feature rows are read.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            user = new User();
                            user.ID = (int)ds.Tables[0].Rows[0]["domain_username_id"];
                            user.DomainName = ds.Tables[0].Rows[0]["domain_name"].ToString();
                            user.UserName = ds.Tables[0].Rows[0]["username"].ToString();
                            // group_id is unboxed straight into the UserGroup enum, which needs an
                            // int column.
                            user.Group = (UserGroup)ds.Tables[0].Rows[0]["group_id"];
                            // A NULL is_active counts as false. Otherwise the text form is parsed
                            // as a boolean. is_privileged below follows the same rule.
                            user.IsActive = !System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["is_active"]) && Convert.ToBoolean(ds.Tables[0].Rows[0]["is_active"].ToString());
                            user.LUB = ds.Tables[0].Rows[0]["LUB"].ToString();
                            user.LUD = (DateTime)ds.Tables[0].Rows[0]["LUD"];
                            user.IsPrivileged = !System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["is_privileged"]) && Convert.ToBoolean(ds.Tables[0].Rows[0]["is_privileged"].ToString());
                            // A NULL default_datacenter or cloud_account_id becomes an empty
                            // string rather than null.
                            user.DefaultDatacenter = System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["default_datacenter"]) ? string.Empty : ds.Tables[0].Rows[0]["default_datacenter"].ToString();
                            user.CloudAccountId = System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["cloud_account_id"]) ? string.Empty : ds.Tables[0].Rows[0]["cloud_account_id"].ToString();
                            user.FeaturesAccess = new List<FeatureAccess>();
                        }

                        // Table 1 lists the user's feature ids. Each one becomes a FeatureAccess
                        // entry.
                        if (user != null && ds.Tables[1].Rows.Count > 0)
                        {
                            foreach (DataRow dr in ds.Tables[1].Rows)
                            {
                                user.FeaturesAccess.Add(new FeatureAccess((int)dr["feature_id"]));
                            }
                        }
                    }
                    // The cache write runs after every miss. A failure is logged and the loaded
                    // user is still returned.
                    try
                    {
                        DorrevioCache.Insert(string.Format("User_{0}", UserID), user);
                    }
                    catch (Exception e)
                    {
                        DorrevioException.LogException(@"authentication - Cannot insert userdata to memcache",
                            ERROR_CODE.USER_CACHE_RETRIEVE_ERROR, ERROR_SEVERITY.MEDIUM, e);
                    }
                }

                return user;
            }
        }

        /// <summary>
        /// Get the user from the domain name and user name
        /// </summary>
        /// <param name="DomainName"></param>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public User GetUser(string DomainName, string UserName)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                int? userId = null;

                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    // The id stays null when spFindUser finds no match, and the method then
                    // returns null.
                    userId = sqlHelper.ExecuteScalar("spFindUser", DomainName, UserName);
                }

                if (userId.HasValue)
                {
                    // Going through GetUser(int) lets a match be served from, and stored in, the
                    // cache.
                    return GetUser(userId.Value);
                }

                return null;
            }
        }

        /// <summary>
        /// A direct database read that bypasses the cache. FeaturesAccess is always left empty
        /// because no feature table is read. A NULL cloud_account_id becomes an empty string
        /// through DBNull.ToString.
        /// </summary>
        public User GetUserByUserName(string userName)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                User user = null;

                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    DataSet ds = mySqlHelper.ExecuteDataSet("[spGetUserByUserName]", userName);
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        user = new User();
                        user.ID = (int)ds.Tables[0].Rows[0]["domain_username_id"];
                        user.DomainName = ds.Tables[0].Rows[0]["domain_name"].ToString();
                        user.UserName = ds.Tables[0].Rows[0]["username"].ToString();
                        user.Group = (UserGroup)ds.Tables[0].Rows[0]["group_id"];
                        user.CloudAccountId = ds.Tables[0].Rows[0]["cloud_account_id"].ToString();
                        user.IsActive = !System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["is_active"]) && Convert.ToBoolean(ds.Tables[0].Rows[0]["is_active"].ToString());
                        user.IsPrivileged = !System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["is_privileged"]) && Convert.ToBoolean(ds.Tables[0].Rows[0]["is_privileged"].ToString());
                        user.LUB = ds.Tables[0].Rows[0]["LUB"].ToString();
                        user.LUD = (DateTime)ds.Tables[0].Rows[0]["LUD"];
                        user.DefaultDatacenter = System.DBNull.Value.Equals(ds.Tables[0].Rows[0]["default_datacenter"]) ? string.Empty : ds.Tables[0].Rows[0]["default_datacenter"].ToString();
                        user.FeaturesAccess = new List<FeatureAccess>();
                    }
                }

                return user;
            }
        }

        /// <summary>
        /// Create a new user.
        /// </summary>
        /// <param name="newUser">new user object</param>
        /// <returns>new user ID</returns>
        public int CreateUser(User newUser)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                // With validateAllProperties set to true, every data-annotation rule is checked. A
                // ValidationException is thrown before anything is written.
                Validator.ValidateObject(
                    newUser,
                    new ValidationContext(newUser, null, null),
                    true);

                // LUB records who created the user. With a login ticket it is the ticket's audit
                // name. Without one it is built from the new user, so domain "dom" and user "name"
                // give "DOM | NAME".
                if (LoginTicketDataAccess.GetCurrent() != null)
                {
                    newUser.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                }
                else
                {
                    newUser.LUB = newUser.DomainName.ToUpper() + " | " + newUser.UserName.ToUpper();
                }

                int? newUserId = null;

                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    // spAddUser returns the new id as a scalar.
                    newUserId = mySqlHelper.ExecuteScalar("spAddUser",
                        newUser.DomainName,
                        newUser.UserName,
                        (int)newUser.Group,
                        newUser.CloudAccountId,
                        newUser.LUB,
                        newUser.DefaultDatacenter
                        );
                }

                // If the procedure returns no id, .Value throws InvalidOperationException.
                return newUserId.Value;
            }
        }

        /// <summary>
        /// Update user
        /// </summary>
        /// <param name="user">user object</param>
        /// <returns>true if success; false otherwise</returns>
        public bool UpdateUser(User user)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                // Null or inactive users are refused with false and nothing is written.
                // UpdateActive is the way to change the active flag.
                if (user == null)
                {
                    return false;
                }

                if (!user.IsActive)
                {
                    return false;
                }

                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    // Only DefaultDatacenter and Group are sent. Any other changed fields on the
                    // object are not saved here.
                    mySqlHelper.ExecuteNonQuery("spUpdateUser",
                        user.ID,
                        user.DefaultDatacenter,
                        (int)user.Group
                    );
                }

                // The cached copy is removed only after the write succeeds, so the next GetUser
                // reloads the stored values.
                DorrevioCache.Remove(string.Format("User_{0}", user.ID));
                return true;
            }
        }

        /// <summary>
        /// Update user is_active flag
        /// </summary>
        /// <param name="userDomainId">user Id</param>
        /// <param name="isActive">active or not</param>
        public void UpdateActive(int userDomainId, bool isActive)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    // isActive is passed as a bool, whereas SetEmailReportingPreference converts
                    // its flags to 1 or 0.
                    mySqlHelper.ExecuteNonQuery("spUpdateUserActiveStatus", userDomainId, isActive);
                }

                // The cached copy is dropped so GetUser sees the new flag.
                DorrevioCache.Remove(string.Format("User_{0}", userDomainId));
            }
        }

        /// <summary>
        /// Update account (aka cloud account) is_active flag
        /// </summary>
        /// <param name="cloudAccountId">cloud account Id</param>
        /// <param name="isActive">active or not</param>
        public void UpdateCloudAccountActive(int cloudAccountId, bool isActive)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    // The procedure both applies the flag and returns rows carrying
                    // domain_username_id. Those rows are the only source of which users to
                    // uncache.
                    System.Data.SqlClient.SqlDataReader dr = mySqlHelper.ExecuteReader("spUpdateAccountActiveStatus", cloudAccountId, isActive);
                    // Each user of the account is dropped from the cache so the next GetUser
                    // reloads the new flag.
                    while (dr.Read())
                    {
                        DorrevioCache.Remove(string.Format("User_{0}", dr["domain_username_id"]));
                    }
                    dr.Close();
                }
            }
        }
    }
}

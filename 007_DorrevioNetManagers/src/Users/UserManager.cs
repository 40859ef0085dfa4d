/*
 * Handles user and cloud-account maintenance: listing a project's machine agents, looking up
 * users, waking agents, switching cloud accounts active or inactive, and reacting to DELETE events
 * for login tokens and users. Token deletion removes the ticket from DorrevioCache. User deletion
 * asks the remote account system (CMS) over HTTP whether the cloud account is closed, then
 * deactivates either the whole account or just the user. CMSRequestForAccountStatus fetches the
 * XML, AccountStatusInCms turns it into a boolean, and UpdateUser and GetAccountStatusInCms use
 * that result. A CMS failure or an unreadable reply counts as an open account.
 */
using log4net;
using Dorrevio.Net.Caching;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

namespace Dorrevio.Net.Managers.Users
{

    public class UserManager : IUserManager
    {
        /// <summary>
        /// Injected store used for user lookup by ID and for active-flag updates; GetUserByUserName
        /// builds its own UserDataAccess instead.
        /// </summary>
        private Dorrevio.Net.DataAccess.Users.IUserDataAccess userDataAccess;

        public UserManager(IUserDataAccess _userDataAccess)
        {
            userDataAccess = _userDataAccess;
        }

        public List<MachineAgent> GetMachineAgentsForProject(string projectId)
        {
            using (new ScopeLog())
            {
                var allAgents = MachineAgentDataAccess.GetMachineAgentsForProject(projectId);

                // Every agent is marked ONLINE without any check of the agent itself; each
                // iteration writes only its own agent's property.
                Parallel.ForEach(allAgents, agent =>
                {
                    // Default the status to "online".
                    agent.Status = AgentStatus.ONLINE.ToString();
                });
                return allAgents;
            }
        }

        public User GetUser(int userDomainId)
        {
            return userDataAccess.GetUser(userDomainId);
        }

        /// <summary>
        /// Static, with its own UserDataAccess, so it works without an injected store; UpdateUser
        /// uses it for the lookup by name.
        /// </summary>
        public static User GetUserByUserName(string username)
        {
            using (new ScopeLog())
            {
                UserDataAccess userDataAccess = new UserDataAccess();
                return userDataAccess.GetUserByUserName(username);
            }
        }

        public void WakeupAllAgents()
        {
            using (new ScopeLog())
            {
                RSEDataAccess.AwakenAgentsForUser();
            }
        }

        /// <summary>
        /// Sets the account's active flag to isActive, so it can also reactivate an account; the
        /// checks and store call are the same as in UpdateCloudAccountStatus.
        /// </summary>
        public void DeactivateCloudAccount(int cloudAccountId, bool isActive)
        {
            using (new ScopeLog())
            {
                // IDs of zero or below are rejected with a logged INVALID_ARGUMENT exception
                // before the store is touched.
                if (cloudAccountId <= 0)
                {
                    string errorMessage = "Invalid cloudAccountId supplied when toggling active state.";
                    throw DorrevioException.LogException(errorMessage, ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.WARN, new ArgumentException(errorMessage));
                }

                this.userDataAccess.UpdateCloudAccountActive(cloudAccountId, isActive);
            }
        }

        public void UpdateCloudAccountStatus(int cloudAccountId, bool isActive)
        {
            using (new ScopeLog())
            {
                // Same guard as DeactivateCloudAccount: zero or negative IDs throw before any
                // store call.
                if (cloudAccountId <= 0)
                {
                    string errorMessage = "Invalid cloudAccountId supplied when toggling active state.";
                    throw DorrevioException.LogException(errorMessage, ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.WARN, new ArgumentException(errorMessage));
                }

                this.userDataAccess.UpdateCloudAccountActive(cloudAccountId, isActive);
            }
        }

        public void UpdateToken(string tokenId, string action)
        {
            using (new ScopeLog())
            {
                // Only the first and last two characters are logged: for example, token "abcd1234"
                // is logged as "ab...34". A token shorter than two characters makes Substring
                // throw.
                string quotedToken = tokenId.Substring(0, 2) + "..." + tokenId.Substring(tokenId.Length - 2);
                // The action match ignores case, so "delete" and "Delete" both invalidate; any
                // other action is only logged as an error.
                if ("DELETE" == action.ToUpper())
                {
                    log.Debug($"Invalidating token {quotedToken} ({action} event received)");
                    this.InvalidateToken(tokenId);
                }
                else
                {
                    log.Error($"Can't {action} token {quotedToken} (don't know how to {action} a token)");
                }
            }
        }

        public void UpdateUser(string userName, string action,string token)
        {
            log.Debug("Processing " + action + " for user " + userName);
            using (new ScopeLog())
            {
                // A missing user is logged and the method returns, so events for unknown names do
                // not throw.
                User user = GetUserByUserName(userName);
                if (user == null)
                {
                    log.Error($"Can't {action} user {userName} (user not found)");
                    return;
                }

                if ("DELETE" == action.ToUpper())
                {
                    // CloudAccountId is held as a string; Int32.Parse throws if it is not numeric.
                    int accountId = Int32.Parse(user.CloudAccountId);
                    // If CMS reports the account closed, the whole cloud account is deactivated;
                    // otherwise only this user is. For example, status Terminated with type CLOUD
                    // turns off the account, while an empty CMS reply deactivates just the user.
                    if (!AccountStatusInCms(accountId, token,userName))
                    {
                        log.Info($"Deactivating account {accountId} for user {userName} (account closed in CMS)");
                        this.userDataAccess.UpdateCloudAccountActive(accountId, false);
                    }
                    else
                    {
                        log.Info($"Deactivating user {userName}. ({action} event received)");
                        this.userDataAccess.UpdateActive(user.ID, false);
                    }
                }
                else
                {
                    log.Error($"Can't {action} user {userName} (don't know how to {action} a user)");
                }
            }
        }

        /// <summary>
        /// Returns the same boolean as AccountStatusInCms: true unless CMS reports a closed CLOUD
        /// account. sourceName is used only in log messages.
        /// </summary>
        public bool GetAccountStatusInCms(int cloudAccountId, string token, string sourceName)
        {
            using (new ScopeLog())
            {
                if (AccountStatusInCms(cloudAccountId, token,sourceName))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts from true (open) and returns false only when the root element's status attribute
        /// is Closed, Terminated or Approval Denied and its type attribute is CLOUD. A blank reply,
        /// or a root with no attributes, keeps the default true. For example, status="Closed"
        /// type="CLOUD" gives false, while status="Closed" with any other type gives true.
        /// </summary>
        private bool AccountStatusInCms(int CloudAccountId, string token,string source)
        {
            using (new ScopeLog())
            {
                bool flag = true;
                string cmsAccountStatus = string.Empty;
                string cmsAccountType = string.Empty;
                string userName = string.Empty;

                userName = source;
                // The account ID is appended directly to the CMSURL setting, so that setting must
                // already end with whatever separator comes before the ID.
                string cmsEndPoint = YamlConfManager.GetScalarValue("appSetting", "CMSURL") +
                                     CloudAccountId.ToString();

                string cmsXMLResponse = CMSRequestForAccountStatus(cmsEndPoint, token);

                if (string.IsNullOrEmpty(cmsXMLResponse))
                {
                    log.Warn("CMS response is blank for account : " + CloudAccountId.ToString() + " and user name is : " +
                             userName);
                    log.Debug("Flag returned as : " + flag.ToString());
                    return flag;
                }

                XmlDocument doc = new XmlDocument();
                try
                {
                    // A parse error is only logged, and the code continues to the attribute check
                    // below.
                    doc.LoadXml(cmsXMLResponse);
                }
                catch (Exception ex)
                {
                    log.Warn("Could not load xml . error occured - " + ex.Message);
                }

                if (doc.DocumentElement != null && doc.DocumentElement.Attributes.Count > 0)
                {
                    cmsAccountStatus = doc.DocumentElement.GetAttribute("status");
                    cmsAccountType = doc.DocumentElement.GetAttribute("type");
                    log.Info("CMS status for Account Id : " + CloudAccountId.ToString() + " (user : " + userName +
                             ") is " + cmsAccountStatus + " and account type is " + cmsAccountType);

                    // These string comparisons are exact and case-sensitive, so "closed" or
                    // "Cloud" would not match.
                    if ((cmsAccountStatus == "Closed" ||
                         cmsAccountStatus == "Terminated" ||
                         cmsAccountStatus == "Approval Denied") &&
                        cmsAccountType == "CLOUD")
                    {
                        flag = false;
                    }
                }
                log.Debug("Flag returned as : " + flag.ToString());
                return flag;
            }
        }

        /// <summary>
        /// Sends a GET to the endpoint with the caller's token in the X-Auth-Token header and
        /// returns the response body. An invalid URL or any request failure is logged as a warning
        /// and yields an empty string, which AccountStatusInCms treats as an open account.
        /// </summary>
        private string CMSRequestForAccountStatus(string cmsEndPoint, string token)
        {
            using (new ScopeLog())
            {
                ServiceRequest _CmsGetStatus = null;
                string _strResponseFromCMS = string.Empty;

                try
                {
                    Uri cmsURL = new Uri(cmsEndPoint);
                    _CmsGetStatus = new ServiceRequest(cmsURL, HttpVerbs.GET,
                        new System.Collections.Specialized.NameValueCollection()
                        {
                            {"X-Auth-Token", token}
                        });
                    _CmsGetStatus.CreateRequest(null);
                    _strResponseFromCMS = _CmsGetStatus.GetResponseBody(true);
                    return _strResponseFromCMS;
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException(
                        "CMS call failed, Method CMSRequestForAccountStatus could not get response. ", ERROR_CODE.OK,
                        ERROR_SEVERITY.WARN, ex);
                }
                return _strResponseFromCMS;
            }
        }

        protected void InvalidateToken(string tokenId)
        {
            using (new ScopeLog())
            {
                object cachedValue;
                // The key is this fixed prefix followed by the full, unshortened token ID.
                string cacheKey = "QuattroAPI_Login_Ticket_" + tokenId;
                string quotedToken = tokenId.Substring(0, 2) + "..." + tokenId.Substring(tokenId.Length - 2);

                // A token not in the cache is only logged at debug level, so repeated DELETE
                // events for the same token just log and return.
                if (DorrevioCache.TryGet(cacheKey, out cachedValue))
                {
                    DorrevioCache.Remove(cacheKey);

                    // Remove() returns nothing, so check that the key is really gone.
                    if (DorrevioCache.TryGet(cacheKey, out cachedValue))
                    {
                        log.Error("Failed to remove token " + quotedToken + " from cache");
                    }
                }
                else
                {
                    log.Debug("Token " + quotedToken + " not in cache; nothing to invalidate");
                }
            }
        }

        /// <summary>
        /// One log4net logger shared by all instances and by the static method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(UserManager));
    }
}

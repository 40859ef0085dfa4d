/*
 * Handles user and cloud-account maintenance: it reads users and a project's machine agents,
 * toggles account and user activity, and reacts to DELETE events for users and tokens. User
 * deletion consults the CMS. AccountStatusInCms builds the account URL from the CMSURL setting,
 * CMSRequestForAccountStatus fetches it with the caller's token, and the XML root's status and
 * type attributes decide whether the whole cloud account or only the user is deactivated. Token
 * deletion removes the login-ticket entry from DorrevioCache. Most instance methods write through
 * the injected IUserDataAccess, while user-name lookup, agent listing and agent wakeup use
 * data-access classes directly.
 */
using System.Collections.Generic;
using System.Xml;
using Dorrevio.Net.Caching;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Portal;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using System.Threading.Tasks;
using log4net;
using System.Collections.Specialized;
using System;

namespace Dorrevio.Net.Managers.Users {
    public class UserManager : IUserManager {
        /// <summary>
        /// Shared logger for the class; token values are written to it only in masked form.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(UserManager));

        private IUserDataAccess userDataAccess;

        public UserManager(IUserDataAccess _userDataAccess) {
            this.userDataAccess = _userDataAccess;
        }

        /// <summary>
        /// Returns every agent of the project with Status set to Pinging. Each parallel iteration
        /// writes only its own agent, and the list is returned after Parallel.ForEach has finished
        /// with all of them.
        /// </summary>
        public List<MachineAgent> GetMachineAgentsForProject(string projectId) {
            using (new ScopeLog()) {
                List<MachineAgent> agents = MachineAgentDataAccess.GetMachineAgentsForProject(projectId);
                Parallel.ForEach(agents, agent => {
                    agent.Status = AgentStatus.Pinging.ToString();
                });

                return agents;
            }
        }

        public User GetUser(int userDomainId) {
            return userDataAccess.GetUser(userDomainId);
        }

        /// <summary>
        /// This is static and independent of the injected IUserDataAccess; it creates its own
        /// UserDataAccess on each call.
        /// </summary>
        public static User GetUserByUserName(string username) {
            using (new ScopeLog()) {
                return new UserDataAccess().GetUserByUserName(username);
            }
        }

        public void WakeupAllAgents() {
            using (new ScopeLog()) {
                RSEDataAccess.AwakenAgentsForUser();
            }
        }

        #region IUserManager Members

        /// <summary>
        /// Rejects ids of zero or below with a logged ArgumentException before writing. isActive is
        /// stored as given, so true activates the account and false deactivates it.
        /// </summary>
        public void DeactivateCloudAccount(int cloudAccountId, bool isActive) {
            using (new ScopeLog()) {
                if (cloudAccountId <= 0) {
                    string msg = "Invalid cloudAccountId supplied when toggling active state.";
                    throw DorrevioException.LogException(msg, ERROR_CODE.GENERIC, ERROR_SEVERITY.ERROR, new System.ArgumentException(msg));
                }

                userDataAccess.UpdateCloudAccountActive(cloudAccountId, isActive);
            }
        }

        /// <summary>
        /// Performs the same id check and the same write as DeactivateCloudAccount.
        /// </summary>
        public void UpdateCloudAccountStatus(int cloudAccountId, bool isActive) {
            using (new ScopeLog()) {
                if (cloudAccountId <= 0) {
                    string msg = "Invalid cloudAccountId supplied when toggling active state.";
                    throw DorrevioException.LogException(msg, ERROR_CODE.GENERIC, ERROR_SEVERITY.ERROR, new System.ArgumentException(msg));
                }

                userDataAccess.UpdateCloudAccountActive(cloudAccountId, isActive);
            }
        }

        /// <summary>
        /// Keeps the first and last two characters for logging, so token "abcdef12" is logged as
        /// "ab...12", and a token shorter than two characters makes Substring throw. Only an action
        /// matching DELETE in any letter case, such as "delete", removes the token; any other
        /// action is logged as an error and ignored.
        /// </summary>
        public void UpdateToken(string tokenId, string action) {
            using (new ScopeLog()) {
                string maskedToken = tokenId.Substring(0, 2) + "..." + tokenId.Substring(tokenId.Length - 2);
                if (("DELETE" == action.ToUpper())) {
                    log.Debug($"Invalidating token {maskedToken} ({action} event received)");
                    InvalidateToken(tokenId);
                }
                else {
                    log.Error($"Can't {action} token {maskedToken} (don't know how to {action} a token)");
                }
            }
        }

        public void UpdateUser(string userName, string action, string token) {
            log.Debug($"Processing {action} for user {userName}");
            using (new ScopeLog()) {
                // A missing user ends the call after an error log, without throwing.
                User user = GetUserByUserName(userName);
                if (user == null) {
                    log.Error($"Can't {action} user {userName} (user not found)");
                    return;
                }

                if (("DELETE" == action.ToUpper())) {
                    // CloudAccountId is held as a string, and int.Parse throws on non-numeric
                    // text.
                    int accountId = int.Parse(user.CloudAccountId);
                    // A false result means the CMS reports this cloud account as closed,
                    // terminated or approval-denied. In that case the whole account is
                    // deactivated; otherwise only this user's record is.
                    if (!AccountStatusInCms(accountId, token, userName)) {
                        log.Info($"Deactivating account {accountId} for user {userName} (account closed in CMS)");
                        userDataAccess.UpdateCloudAccountActive(accountId, false);
                    }
                    else {
                        log.Info($"Deactivating user {userName}. ({action} event received)");
                        userDataAccess.UpdateActive(user.ID, false);
                    }
                }
                else {
                    log.Error($"Can't {action} user {userName} (don't know how to {action} a user)");
                }
            }
        }

        /// <summary>
        /// Public wrapper that returns the private AccountStatusInCms result unchanged: true unless
        /// the CMS reports a closed cloud account.
        /// </summary>
        public bool GetAccountStatusInCms(int cloudAccountId, string token, string sourceName) {
            using (new ScopeLog()) {
                if (AccountStatusInCms(cloudAccountId, token, sourceName)) {
                    return true;
                }
                else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Defaults to true and returns false only when the response parses as XML whose root has
        /// attributes, status is Closed, Terminated or Approval Denied, and type is exactly CLOUD.
        /// A blank response or a root without attributes leaves the result true, and status Closed
        /// with any other type still returns true.
        /// </summary>
        private bool AccountStatusInCms(int CloudAccountId, string token, string source) {
            using (new ScopeLog()) {
                bool ret = true;
                string strRespone = string.Empty;
                string status = string.Empty;
                string accountType = string.Empty;
                string userName = string.Empty;

                userName = source;

                // The account id is appended directly to the CMSURL value with no separator added,
                // so for id 42 the URL is that value followed by 42.
                string strCmsEndPoint = YamlConfManager.GetScalarValue("appSetting", "CMSURL") + (CloudAccountId).ToString();

                string cmsSatus = CMSRequestForAccountStatus(strCmsEndPoint, token);

                if (string.IsNullOrEmpty(cmsSatus)) {
                    log.Warn("CMS response is blank for account : " + CloudAccountId.ToString() + " and user name is : " + userName);
                    log.Debug("Flag returned as : " + ret.ToString());
                    return ret;
                }

                XmlDocument xDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the response.
                xDoc.XmlResolver = null;
                try {
                    xDoc.LoadXml(cmsSatus);
                }
                catch (Exception ex) {
                    // Parse failures are only logged and never propagate, so a bad response cannot
                    // make this method throw here.
                    log.Warn("Could not load xml . error occured - " + ex.Message);
                }

                if (xDoc.DocumentElement != null && xDoc.DocumentElement.Attributes.Count > 0) {
                    status = xDoc.DocumentElement.GetAttribute("status");
                    accountType = xDoc.DocumentElement.GetAttribute("type");
                    log.Info("CMS status for Account Id : " + CloudAccountId.ToString() + " (user : " + userName + ") is " + status + " and account type is " + accountType);
                    // These comparisons are exact and case-sensitive, so "closed" or "cloud" would
                    // not count.
                    if (status == "Closed" || status == "Terminated" || status == "Approval Denied") {
                        if (accountType == "CLOUD") {
                            ret = false;
                        }
                    }
                }

                log.Debug("Flag returned as : " + ret.ToString());
                return ret;
            }
        }

        /// <summary>
        /// Sends a GET with the token in the X-Auth-Token header and returns the body. Any
        /// exception is logged and an empty string is returned, which AccountStatusInCms treats as
        /// blank and answers with true.
        /// </summary>
        private string CMSRequestForAccountStatus(string cmsEndPoint, string token) {
            using (new ScopeLog()) {
                string responseBody = string.Empty;
                try {
                    NameValueCollection headers = new NameValueCollection();
                    headers.Add("X-Auth-Token", token);
                    ServiceRequest bsReq = new ServiceRequest(new Uri(cmsEndPoint), HttpVerbs.GET, headers);
                    bsReq.CreateRequest(null);
                    responseBody = bsReq.GetResponseBody(true);
                    return responseBody;
                }
                catch (Exception ex) {
                    DorrevioException.LogException("CMS call failed, Method CMSRequestForAccountStatus could not get response. ", ERROR_CODE.UNKNOWN, ERROR_SEVERITY.ERROR, ex);
                }

                return responseBody;
            }
        }

        #endregion

        /// <summary>
        /// The ticket is cached under the key prefix followed by the raw token id. When an entry
        /// exists it is removed and then looked up again, logging an error if it is still there; an
        /// absent entry is only logged at debug level. The same two-character masking applies, so a
        /// token shorter than two characters throws.
        /// </summary>
        protected void InvalidateToken(string tokenId)
        {
            using (new ScopeLog()) {
                object token;
                string cachekey = "QuattroAPI_Login_Ticket_" + tokenId;
                string maskedToken = tokenId.Substring(0, 2) + "..." + tokenId.Substring(tokenId.Length - 2);

                if (DorrevioCache.TryGet(cachekey, out token)) {
                    DorrevioCache.Remove(cachekey);

                    //Now checking into cache it's deleted or not
                    if (DorrevioCache.TryGet(cachekey, out token)) {
                        log.Error("Failed to remove token " + maskedToken + " from cache");
                    }
                } else
                {
                    log.Debug("Token " + maskedToken + " not in cache; nothing to invalidate");
                }
            }
        }
    }
}

/*
 * Turns several kinds of credentials into login tickets and checks the account behind an admin's
 * login-as request. Most of the Authenticate overloads follow the same path:
 * AuthenticationDataAccess.CheckCredentials produces an AuthenticatedUserInfo, and
 * LoginTicketManager.CreateLoginTicket turns it into a LoginTicketData. A null ticket is logged
 * and returned. Most overloads also catch exceptions, log them and return null, so callers must
 * treat null as failure. The exception is the AgentCredentials overload, which has no catch.
 * ReAuthenticate refreshes the ticket that LoginTicketManager reports as active instead of
 * creating one.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.DataAccess.Security;
using Dorrevio.Net.DataAccess.Security.Authentication;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using log4net;
using log4net.Core;
using Dorrevio.Net.Core;

#endregion

namespace Dorrevio.Net.Managers.Authentication
{
    public partial class AuthenticationManager : IAuthenticationManager
    {
        /// <summary>
        /// One shared logger for all static and instance members of the class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger (typeof (AuthenticationManager));
        /// <summary>
        /// Returns null both when ticket creation yields nothing and when any step throws, so a
        /// null result does not tell which of the two happened.
        /// </summary>
        public static LoginTicketData Authenticate (CloudAuthCredentials auth)
        {
            using (new ScopeLog ()) {
                try {
                    // If the user is known locally, the region on the caller's credentials object
                    // is overwritten with that user's default datacenter before the check. The
                    // passed-in object is therefore changed as a side effect. An unknown user
                    // keeps whatever region the caller set.
                    var user = Users.UserManager.GetUserByUserName(auth.Username);
                    if (user != null) {
                        auth.Region = user.DefaultDatacenter;
                    }
                    AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials (auth);
                    var ticket = LoginTicketManager.CreateLoginTicket (ui);
                    if (ticket == null) {
                        log.Error("received null ticket for " + auth.Username);
                    }
                    return ticket;
                    
                }catch(Exception e){
                    DorrevioException.LogException("Error while creating login Ticket(Cloud Authenticate)",ERROR_CODE.OPERATION_FAILED, ERROR_SEVERITY.CRITICAL, e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike <see cref="Authenticate(CloudAuthCredentials)" />, this method
        /// will not create a new <see cref="LoginTicketData" />
        /// </summary>
        /// <param name="auth"></param>
        /// <returns></returns>
        public static LoginTicketData ReAuthenticate(CloudAuthCredentials auth)
        {
            using (new ScopeLog())
            {
                try
                {
                    var user = Users.UserManager.GetUserByUserName(auth.Username);
                    if (user != null)
                    {
                        auth.Region = user.DefaultDatacenter;
                    }
                    AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials(auth);
                    // Requires an active ticket. If there is none, reading AuthToken throws, and
                    // the catch below turns that into a null result.
                    var existing_ticket = LoginTicketManager.GetActiveLoginTicket ();
                    // The refreshed user info is attached to the existing ticket's auth token, so
                    // the caller keeps the same ticket identity.
                    var ticket = LoginTicketManager.UpdateLoginTicket(ui, existing_ticket.AuthToken);
                    if (ticket == null) {
                       log.Error("Problem reauthing " + auth.Username + " (null ticket?)");
                    }
                    return ticket;
                    
                } catch (Exception e)
                {
                // Only the message goes to the error log; the full exception and stack go to the
                // debug level.
                log.Error($"Error reauthing {auth.Username} ({e.Message})");
                log.Debug(e.Message, e);
                    return null;
                }
            }
        }

        public static LoginTicketData Authenticate (RegisterAgentCredentials agentCreds)
        {
            using (new ScopeLog ()) {

                // Declared outside the try so the single return after the catch can report it. On
                // an exception it is still null, because nothing after its assignment can throw.
                LoginTicketData ticket = null;
                try {
                    AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials (agentCreds);
                    ticket = LoginTicketManager.CreateLoginTicket (ui);
                    if (ticket == null) {
                        // A fresh Exception is passed only so LogException has an exception object
                        // to record; nothing was actually thrown.
                        DorrevioException.LogException ("Error while creating login adminTicket(Agent Auth). Possibly a memcache issue.", ERROR_CODE.CONFIG_SETTING_NOT_FOUND, ERROR_SEVERITY.CRITICAL, new Exception ());
                    }
                    return ticket;
                } catch (Exception ex) {
                    DorrevioException.LogException ("Error while creating login adminTicket(Agent Auth)", ERROR_CODE.OPERATION_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                }
                return ticket;
            }
        }

        public static LoginTicketData Authenticate (ZenvimexImpersonationRequest zenvimexImpersonationRequest)
        {
            using (new ScopeLog()) {
                try {
                    // Flags are set only after CreateLoginTicket succeeds, so a failed creation
                    // never yields a half-marked ticket.
                    AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials (zenvimexImpersonationRequest);
                    var adminTicket = LoginTicketManager.CreateLoginTicket (ui);
                    if (adminTicket != null) {
                        // Marks the ticket as created through impersonation and records the
                        // impersonating username taken from the request.
                        adminTicket.IsZenvimex = true;
                        adminTicket.ZenvimexUsername = zenvimexImpersonationRequest.Username;

                        // Writes the flagged ticket back through LoginTicketManager before
                        // returning it, so the returned ticket and the managed one carry the same
                        // flags.
                        LoginTicketManager.UpdateLoginTicket (adminTicket);

                        return adminTicket;
                    }
                    else {
                        DorrevioException.LogException("Error while creating login adminTicket(Zenvimex Auth). Possibly a memcache issue.", ERROR_CODE.CONFIG_SETTING_NOT_FOUND, ERROR_SEVERITY.CRITICAL, new Exception());
                        return null;
                    }
                } catch (Exception e) {
                    DorrevioException.LogException ("Error while creating login adminTicket(Zenvimex Auth)", ERROR_CODE.OPERATION_FAILED, ERROR_SEVERITY.CRITICAL, e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike the other overloads there is no try/catch here, so exceptions from
        /// CheckCredentials or the ticket manager reach the caller. It returns a non-null
        /// placeholder whenever the user fails a presence check, and null only when both checks
        /// pass but ticket creation fails.
        /// </summary>
        public static LoginTicketData Authenticate (AgentCredentials auth)
        {
            LoginTicketData adminTicket = null;
            AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials (auth);
            if (ui != null) {
                // A real ticket is issued only when the user is present in both the database and
                // the cloud. For example, IsInDatabase=true with IsInCloud=false takes the else
                // branch and returns an empty ticket carrying true and false.
                if (ui.IsInDatabase && ui.IsInCloud) {
                    adminTicket = LoginTicketManager.CreateLoginTicket (ui);
                    if (adminTicket != null) {
                        LoginTicketManager.UpdateLoginTicket (ui, adminTicket.AuthToken);
                    }
                    else {
                        DorrevioException.LogException ("Error while creating login adminTicket(Authenticate Agent). Possibly a memcache issue.", ERROR_CODE.CONFIG_SETTING_NOT_FOUND, ERROR_SEVERITY.CRITICAL, new Exception ());
                    }
                } else {
                    // This placeholder carries no auth data; its two flags let the caller report
                    // which presence check failed.
                    adminTicket = new LoginTicketData();
                    adminTicket.UserIsInDatabase = ui.IsInDatabase;
                    adminTicket.UserIsInCloud = ui.IsInCloud;

                }
            }
            else{
                // A null user info is reported the same way as a user found nowhere: both flags
                // are false.
                adminTicket = new LoginTicketData();
                adminTicket.UserIsInDatabase = false;
                adminTicket.UserIsInCloud = false;
            }
            return adminTicket;
        }

        public static LoginTicketData AuthenticateToken(string authToken)
        {
            try
            {
                // Validates a bare token string rather than a credentials object, then issues a
                // new ticket from the result.
                AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials(authToken);
                var adminTicket = LoginTicketManager.CreateLoginTicket(ui);
                if (adminTicket == null)
                {
                    DorrevioException.LogException("Cannot insert authticket to memcache.", ERROR_CODE.CONFIG_SETTING_NOT_FOUND, ERROR_SEVERITY.CRITICAL, new Exception());
                }

                return adminTicket;
            }
            catch (Exception e)
            {
                DorrevioException.LogException("Error while authenticating token ", ERROR_CODE.OPERATION_FAILED, ERROR_SEVERITY.CRITICAL, e);
                return null;
            }
        }

        public static LoginTicketData Authenticate(CloudAuthToken cloudAuthToken)
        {
            try{
                AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials (cloudAuthToken);
                var adminTicket = LoginTicketManager.CreateLoginTicket(ui);
                if (adminTicket == null){
                    DorrevioException.LogException("Error while creating login adminTicket(Authenticate using CloudAuth Token). Possibly a memcache issue.", ERROR_CODE.CONFIG_SETTING_NOT_FOUND, ERROR_SEVERITY.CRITICAL, new Exception());
                }
                return adminTicket;
            }catch(Exception e){
                DorrevioException.LogException("Error while creating login adminTicket(Authenticate using CloudAuth Token)", ERROR_CODE.OPERATION_FAILED, ERROR_SEVERITY.CRITICAL, e);
                return null;
            }
        }

        /// <summary>
        /// This overload is an instance method, unlike the static overloads above. It logs through
        /// log4net directly instead of through DorrevioException.LogException.
        /// </summary>
        public LoginTicketData Authenticate (AppUserCredentials authToken)
        {
            using(new ScopeLog()){
                try {
                    AuthenticatedUserInfo ui = AuthenticationDataAccess.CheckCredentials(authToken);
                    var adminTicket = LoginTicketManager.CreateLoginTicket(ui);
                    if (adminTicket == null) {
                        log.Error("Problem creating login adminTicket(Authenticate AppUser). Possibly a memcache issue."); 
                    }
                    return adminTicket;
                } catch(Exception ex){
                    log.Error($"Problem creating login adminTicket: {ex}",ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Checks the storage token and tenant name of the current ticket. There is no null check,
        /// so calling this without a current ticket throws.
        /// </summary>
        public static bool IsCloudFilesTokenValid()
        {
            using (new ScopeLog())
            {
                var ticket = LoginTicketDataAccess.GetCurrent ();
                return CloudAuth_v2_0.IsCloudFilesTokenValid (ticket.CloudFilesToken, ticket.CloudFilesTenantName);
            }
        }

        public LoginTicketData Authenticate(string username) => ReAuthenticate(username);

        public static LoginTicketData ReAuthenticate(string userName)
        {
            using (new ScopeLog())
            {
                try
                {
                    // Looks up the user's API key by name, so re-authentication needs only the
                    // username. Failures here are caught below; failures inside the
                    // credentials-based ReAuthenticate are already turned into null there.
                    var key = PrivateCloudAuth_v2_0.GetAPIKey(userName);
                    var auth = new CloudAuthCredentials
                    {
                        Username = userName,
                        Key = key
                    };

                    return ReAuthenticate(auth);
                }
                catch (Exception e)
                {
                    log.Error($"Error reauthing {userName} ({e.Message})");
                    log.Debug(e.Message, e);
                    return null;
                }
            }
        }

        /// <summary>logs an admin in as the indicated user through an impersonation token; BadUser when that fails</summary>
        public LoginTicketData AuthenticateAs(string user)
        {
            AuthenticatedUserInfo ui;
            try { ui = PrivateCloudAuth_v2_0.ImpersonateUser(user, PrivateCloudAuth_v2_0.GetAdminAuthToken()); }
            catch (Exception e) { throw new BadUser($"user {user} cannot be impersonated ({e.Message})"); }
            // The impersonation answer carries no database id; it comes from the user's record.
            ui.ID = new Dorrevio.Net.DataAccess.Users.UserDataAccess().GetUserByUserName(user)?.ID ?? throw new BadUser($"user {user} is not a Cloud Backup user");
            return LoginTicketManager.CreateLoginTicket(ui) ?? throw new BadUser($"user {user} has no login ticket");
        }

        /// <summary>checks credentials. If invalid, checks how an admin may be able to login as the indicated user</summary>
        /// <param name="user">the username provided by an admin</param>
        /// <param name="account">valid? account id of a user pool through which an admin may be able to login as the indicated user</param>
        /// <returns></returns>
        public LoginTicketData AuthenticateAs(string user, int account)
        {
            // The single-argument overload is tried first. Only a BadUser from it triggers the
            // account check; any other exception propagates unchanged.
            try { return AuthenticateAs(user); }
            catch (BadUser first)
            {
                string first_msg = first.Message;
                try
                {
                    // If the account validates, the user failure still stands and is rethrown as
                    // BadUser with the account's status appended. For example, a user failure with
                    // message m and account 42 in status "Active" gives "m; account 42 active".
                    string status = ValidateAccount(account);
                    string account_msg = $"account {account} {status.ToLower()}";
                    throw new BadUser(first_msg + "; " + account_msg, first);
                }
                catch (BadAccount second)
                {
                    // When the account is also bad, both exceptions are kept as an
                    // AggregateException. The combined message reads, for account 0, "m; account
                    // id 0 not a positive integer".
                    List<Exception> inners = new List<Exception>() { first, second };
                    AggregateException inner = new AggregateException(inners);
                    string second_msg = second.Message;
                    throw new BadAccount(first_msg + "; " + second_msg, inner);
                }
            }
        }

        /// <summary>looks up the account's status</summary>
        /// <param name="account">a positive integer</param>
        /// <param name="bad_statuses">a <i>T:List<string></i> to be checked against the account's status</param>
        /// <returns>the account's status unless it's a "bad" status</returns>
        private string ValidateAccount(int account, List<string> bad_statuses = null)
        {
            // The default statuses are lowercase, and the status is lowercased before the
            // comparison, so "Closed" and "closed" are both rejected.
            if (bad_statuses == null) bad_statuses = new List<string>() { "closed", "terminated", "approval denied" };  // stupid case-sensitivity
            // Rejects zero and negative ids before making any remote call.
            if (account <= 0) throw new BadAccount($"account id {account} not a positive integer");
            // A null status from ClientManagementSystem means the account was not found and
            // becomes a BadAccount. The lookup is made with the admin auth token, not the user's.
            string status = ClientManagementSystem.AccountStatus(account, PrivateCloudAuth_v2_0.GetAdminAuthToken()) ?? throw new BadAccount($"account {account} does not exist");
            if (bad_statuses.Contains(status.ToLower())) throw new BadAccount($"account {account} {status.ToLower()}");  // stupid case-sensitivity
            // Returns the status with its original casing; callers that need lowercase, such as
            // AuthenticateAs, convert it themselves.
            return status;
        }
    }
}

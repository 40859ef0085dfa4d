/*
 * Turns several kinds of credentials (cloud username and key, agent registration, impersonation
 * request, agent credentials, raw token, cloud token, app user) into login tickets by passing each
 * to AuthenticationDataAccess.CheckCredentials and handing the result to LoginTicketManager. Most
 * entry points catch every exception, log it (often as a FATAL DorrevioException) and return null,
 * so callers see failure as a null ticket rather than a throw. Re-authentication updates the
 * ticket named by the currently active ticket's AuthToken; the username-only form first looks up
 * the user's API key. AuthenticateAs wraps a user check and, on BadUser, also checks the account,
 * merging both messages into one BadUser or BadAccount.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Dorrevio.Net.Utility;

using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.DataAccess.Security.Authentication;

using Dorrevio.Net.Models;

using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;

using log4net;

namespace Dorrevio.Net.Managers.Authentication
{
    public partial class AuthenticationManager : IAuthenticationManager
    {
        /// <summary>
        /// Shared log4net logger used by both the static and the instance methods below.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(typeof(AuthenticationManager));
        /// <summary>
        /// Authenticate User
        /// </summary>
        /// <param name="auth"></param>
        /// <returns></returns>
        public static LoginTicketData Authenticate(CloudAuthCredentials auth)
        {
            using (ScopeLog sl = new ScopeLog())
            {
                try
                {
                    // get previous ticket for this user, preserve the region if the user exists.
                    User u = UserManager.GetUserByUserName(auth.Username);
                    // When no stored user exists, auth.Region keeps whatever the caller supplied.
                    if (u != null)
                    {
                        // This writes into the caller's own credentials object, so after the call
                        // the caller's auth.Region holds the user's stored default datacenter.
                        auth.Region = u.DefaultDatacenter;
                    }

                    // get the new ticket
                    LoginTicketData ticket = LoginTicketManager.CreateLoginTicket(AuthenticationDataAccess.CheckCredentials(auth));

                    // return it...
                    if (ticket == null)
                        log.Error("received null ticket for " + auth.Username);
                    // A null ticket is only logged; no exception is raised, and the caller
                    // receives null.
                    return ticket;

                }
                catch (Exception ex)
                {
                    // lets log this failure...
                    DorrevioException.LogException("Error while creating login Ticket(Cloud Authenticate)", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AUTH_TOKEN, ERROR_SEVERITY.FATAL, ex);
                    // Any exception, including one from the user lookup or the credential check,
                    // ends here as a FATAL log entry and a null result.
                    return null;
                }
            }
        }

        public static LoginTicketData ReAuthenticate(CloudAuthCredentials auth)
        {
            using (new ScopeLog())
            {
                try
                {
                    // get previous ticket for this user, preserve the region if the user exists.
                    User u = UserManager.GetUserByUserName(auth.Username);
                    // Region handling matches Authenticate; the difference is the step below,
                    // which updates the ticket identified by the active ticket's AuthToken instead
                    // of creating a new one, and any exception from that lookup also lands in the
                    // catch.
                    if (u != null)
                    {
                        auth.Region = u.DefaultDatacenter;
                    }

                    // get the new ticket
                    LoginTicketData ticket = LoginTicketManager.UpdateLoginTicket(AuthenticationDataAccess.CheckCredentials(auth),
                                                                                    LoginTicketManager.GetActiveLoginTicket().AuthToken);

                    // return it...
                    if (ticket == null)
                        log.Error("Problem reauthing " + auth.Username + " (null ticket?)");
                    return ticket;

                }
                catch (Exception ex)
                {
                    // Unlike Authenticate, this only logs and does not raise a FATAL
                    // DorrevioException. A failed re-auth returns null quietly.
                    log.Error($"Error reauthing {auth.Username} ({ex.Message})");
                    // The Error line above carries only the message; the full exception with its
                    // stack trace is written at Debug level.
                    log.Debug(ex.Message, ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Authentication for Agent API
        /// </summary>
        /// <param name="agentCreds"></param>
        /// <returns></returns>
        public static LoginTicketData Authenticate(RegisterAgentCredentials agentCreds)
        {
            using (new ScopeLog())
            {
                // Declared outside the try so the final return can hand back null when the
                // credential check or ticket creation throws.
                LoginTicketData ticket = null;
                try
                {
                    ticket = LoginTicketManager.CreateLoginTicket(AuthenticationDataAccess.CheckCredentials(agentCreds));
                    if (ticket == null)
                    {
                        // There is no real exception for a null ticket, so a new empty Exception
                        // is passed just to satisfy LogException; the null ticket is still
                        // returned.
                        DorrevioException.LogException("Error while creating login adminTicket(Agent Auth). Possibly a memcache issue.", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AGENT_REGISTERED, ERROR_SEVERITY.FATAL, new Exception());
                    }
                    return ticket;
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("Error while creating login adminTicket(Agent Auth)", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AUTH_TOKEN, ERROR_SEVERITY.FATAL, ex);
                }
                // Reached only after the catch has logged; ticket is still null because the
                // assignment in the try never completed.
                return ticket;
            }
        }

        /// <summary>
        /// Authentication for Zenvimex Impersonation service
        /// </summary>
        /// <param name="zenvimexImpersonationRequest"></param>
        /// <returns></returns>
        public static LoginTicketData Authenticate(ZenvimexImpersonationRequest zenvimexImpersonationRequest)
        {
            using (new ScopeLog())
            {

                try
                {
                    LoginTicketData ticket = LoginTicketManager.CreateLoginTicket(AuthenticationDataAccess.CheckCredentials(zenvimexImpersonationRequest));
                    if (ticket != null)
                    {
                        // The impersonation flag and username are set after creation and then
                        // written through UpdateLoginTicket(ticket); the object returned is the
                        // same one passed in, and UpdateLoginTicket's own result is not used.
                        ticket.IsZenvimex = true;
                        ticket.ZenvimexUsername = zenvimexImpersonationRequest.Username;
                        LoginTicketManager.UpdateLoginTicket(ticket);
                        return ticket;
                    }
                    else
                    {
                        DorrevioException.LogException("Error while creating login adminTicket(Zenvimex Auth). Possibly a memcache issue.", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AGENT_REGISTERED, ERROR_SEVERITY.FATAL, new Exception());
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("Error while creating login adminTicket(Zenvimex Auth)", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AUTH_TOKEN, ERROR_SEVERITY.FATAL, ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike the other overloads this has no try/catch and no ScopeLog, so exceptions from the
        /// credential check or the ticket manager reach the caller. It returns null only when
        /// CreateLoginTicket returns null; otherwise it returns either a real ticket or a bare
        /// ticket that carries only the two membership flags.
        /// </summary>
        public static LoginTicketData Authenticate(AgentCredentials auth)
        {
            LoginTicketData ticket = null;
            AuthenticatedUserInfo authInfo = AuthenticationDataAccess.CheckCredentials(auth);

            if (authInfo != null)
            {
                // Example: IsInDatabase true and IsInCloud false skips ticket creation and returns
                // a new LoginTicketData with UserIsInDatabase true and UserIsInCloud false,
                // telling the caller which side is missing.
                if (authInfo.IsInDatabase && authInfo.IsInCloud)
                {
                    ticket = LoginTicketManager.CreateLoginTicket(authInfo);

                    //  generate loginTicket
                    if (ticket != null)
                    {
                        // The second call passes the same authInfo with the new ticket's
                        // CloudFilesToken; its return value is discarded and the ticket from
                        // CreateLoginTicket is returned.
                        LoginTicketManager.UpdateLoginTicket(authInfo, ticket.CloudFilesToken);
                    }
                    else
                    {
                        DorrevioException.LogException("Error while creating login adminTicket(Authenticate Agent). Possibly a memcache issue.", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AGENT_REGISTERED, ERROR_SEVERITY.FATAL, new Exception());
                    }
                }
                else
                {
                    ticket = new LoginTicketData();
                    ticket.UserIsInDatabase = authInfo.IsInDatabase;
                    ticket.UserIsInCloud = authInfo.IsInCloud;
                }
            }
            else
            {
                // A null credential result is reported in the same shape as a partial match, with
                // both flags false.
                ticket = new LoginTicketData();
                ticket.UserIsInDatabase = false;
                ticket.UserIsInCloud = false;
            }

            return ticket;
        }



        /// <summary>
        /// Authenticate using an auth token
        /// </summary>
        /// <param name="authToken"></param>
        /// <returns></returns>
        public static LoginTicketData AuthenticateToken(string authToken)
        {

            // Same null-on-failure pattern as the other overloads, but without a ScopeLog.
            try
            {
                LoginTicketData ticket = LoginTicketManager.CreateLoginTicket(AuthenticationDataAccess.CheckCredentials(authToken));
                if (ticket == null)
                {
                    // A null ticket is logged as FATAL with a placeholder Exception and then
                    // returned as null.
                    DorrevioException.LogException("Cannot insert authticket to memcache.", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AGENT_REGISTERED, ERROR_SEVERITY.FATAL, new Exception());
                }
                return ticket;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Error while authenticating token ", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AUTH_TOKEN, ERROR_SEVERITY.FATAL, ex);
                return null;
            }
        }


        /// <summary>
        /// Authenticate User
        /// </summary>
        /// <param name="cloudAuthToken"></param>
        /// <returns></returns>
        public static LoginTicketData Authenticate(CloudAuthToken cloudAuthToken)
        {

            // Follows the AuthenticateToken pattern: a null ticket is logged and returned, and any
            // exception becomes a FATAL log entry and null.
            try
            {
                LoginTicketData ticket = LoginTicketManager.CreateLoginTicket(AuthenticationDataAccess.CheckCredentials(cloudAuthToken));
                if (ticket == null)
                {
                    DorrevioException.LogException("Error while creating login adminTicket(Authenticate using CloudAuth Token). Possibly a memcache issue.", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AGENT_REGISTERED, ERROR_SEVERITY.FATAL, new Exception());
                }
                return ticket;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Error while creating login adminTicket(Authenticate using CloudAuth Token)", ERROR_CODE.LOGIN_TICKET_CREATION_ERROR_AUTH_TOKEN, ERROR_SEVERITY.FATAL, ex);
                return null;
            }
        }

        /// <summary>
        /// Authenticate APP User
        /// </summary>
        /// <param name="authToken"></param>
        /// <returns></returns>
        public LoginTicketData Authenticate(AppUserCredentials authToken)
        {

            // An instance method, unlike most overloads here; failures are logged only through
            // log4net, not DorrevioException, and both a null ticket and an exception end as null.
            using (new ScopeLog())
            {
                try
                {
                    LoginTicketData ticket = LoginTicketManager.CreateLoginTicket(AuthenticationDataAccess.CheckCredentials(authToken));
                    if (ticket == null)
                        log.Error("Problem creating login adminTicket(Authenticate AppUser). Possibly a memcache issue.");
                    return ticket;
                }
                catch (Exception ex)
                {
                    // After logging, control falls through to the return null below.
                    log.Error($"Problem creating login adminTicket: {ex}", ex);
                }

                return null;
            }
        }


        /// <summary>
        /// Make sure the cloudfiles token is still valid...
        /// </summary>
        /// <returns></returns>
        public static bool IsCloudFilesTokenValid()
        {
            using (new ScopeLog())
            {
                // Reads the current ticket straight from the data-access layer and checks its
                // cloud files token and tenant name; with no catch here, any exception reaches the
                // caller.
                var ticket = LoginTicketDataAccess.GetCurrent();
                return CloudAuth_v2_0.IsCloudFilesTokenValid(ticket.CloudFilesToken,
                    ticket.CloudFilesTenantName);
            }
        }

        public static LoginTicketData ReAuthenticate(string userName)
        {
            using (new ScopeLog())
            {
                try
                {
                    // The API key is looked up first, then the call is delegated to
                    // ReAuthenticate(CloudAuthCredentials), which catches its own errors; this
                    // outer catch covers failures from the key lookup.
                    string key = PrivateCloudAuth_v2_0.GetAPIKey(userName);
                    return AuthenticationManager.ReAuthenticate(new CloudAuthCredentials { Username = userName, Key = key });
                }
                catch (Exception ex)
                {
                    log.Error($"Error reauthing {userName} ({ex.Message})");
                    log.Debug(ex.Message, ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Other exception types from AuthenticateAs(user) pass through unchanged. On BadUser the
        /// method always throws: a new BadUser when the account checks out, or a BadAccount whose
        /// inner AggregateException holds both original exceptions when it does not.
        /// </summary>
        public LoginTicketData AuthenticateAs(string user, int account)
        {
            try
            {
                return this.AuthenticateAs(user);
            }
            catch (BadUser _ex)
            {
                var _ex_user_Msg = _ex.Message;

                try
                {
                    // Example: user message "no such user" and account 42 with status "Active"
                    // give BadUser("no such user; account 42 active"); account -1 gives
                    // BadAccount("no such user; account id -1 not a positive integer").
                    var _account_status = this.ValidateAccount(account);
                    var _ex_account_Msg = $"account {account} {_account_status.ToLower()}";
                    // The catch below handles BadAccount raised by ValidateAccount; this throw
                    // carries the original BadUser as its inner exception.
                    throw new BadUser(_ex_user_Msg + "; " + _ex_account_Msg, _ex);
                }
                catch (BadAccount _ex2)
                {
                    var _aggregateEx = new AggregateException(new List<Exception> { _ex, _ex2 });
                    var _ex_account_Msg = _ex2.Message;
                    throw new BadAccount(_ex_user_Msg + "; " + _ex_account_Msg, _aggregateEx);
                }
            }
        }

        /// <summary>
        /// Make sure an account checks out. i.e. does not exist, a suspended account, etc.
        /// </summary>
        /// <param name="account">account id</param>
        /// <param name="bad_statuses">a default spec will be used if null</param>
        /// <returns>a long ignored report that
        ///     0) need not state: 'valid', but
        ///     1) must state any problems
        /// </returns>
        private string ValidateAccount(int account, List<string> bad_statuses = null)
        {
            // Matching below lowercases only the fetched status, so a caller-supplied list must
            // hold lower-case entries to match.
            if (bad_statuses == null)
            {
                bad_statuses = new List<string> { "closed", "terminated", "approval denied" };
            }

            // Zero and negative ids are rejected before any remote call is made.
            if (account <= 0)
            {
                throw new BadAccount($"account id {account} not a positive integer", null);
            }

            // AccountStatus is queried with an admin token from GetAdminAuthToken(false); a null
            // status is turned into a BadAccount saying the account does not exist.
            var _status = Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers.ClientManagementSystem.AccountStatus(
                account,
                PrivateCloudAuth_v2_0.GetAdminAuthToken(false)
                ) ?? throw new BadAccount($"account {account} does not exist", null);

            // Example: a status of "Closed" lowercases to "closed", which is in the default list,
            // so account 7 throws BadAccount("account 7 closed").
            if (bad_statuses.Contains(_status.ToLower()))
            {
                throw new BadAccount($"account {account} {_status.ToLower()}", null);
            }

            // Any status not in the list is returned in its original case; AuthenticateAs
            // lowercases it when building its message.
            return _status;
        }
    }
}

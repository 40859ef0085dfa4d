/*
 * Authenticates callers from several kinds of credentials and keeps a matching local user record.
 * Agent and application credentials are checked by salting and hashing the secret with a value
 * from application settings, then calling a stored procedure on the "Core" database. Agents that
 * match are also authenticated against the cloud identity service with an API key looked up by
 * username. Cloud credentials, tokens and registration credentials go to CloudAuth_v2_0 and then
 * to ProvisionUser, which creates or updates the local user and copies its ID onto the returned
 * info. Impersonation requests authenticate the requester, check that the customer is an active
 * local user, and then authenticate with an impersonation token.
 */
using System;
using System.Security.Authentication;
using log4net;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.Models;
using Dorrevio.Net.Settings;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;

namespace Dorrevio.Net.DataAccess.Security.Authentication
{
	public class AuthenticationDataAccess
	{
        /// <summary>
        /// Shared logger; CloudAuthenticateAgent writes cloud authentication failures to it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AuthenticationDataAccess));
        /// <summary>
        /// Check the credentials entered against our database.  If the credentials are valid, return an 
        /// AuthenticatedUserInfo object, otherwise, return an empty one.
        /// </summary>
        /// <param name="auth">Agent credentials that should be authenticated.</param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials( AgentCredentials auth )
        {
            using( new ScopeLog() )
            {
                AuthenticatedUserInfo uInfo = new AuthenticatedUserInfo();

                string salt = AppSetting.Settings[WEBSITE_SETTING.PasswordVerification.ToString()];

                // Only this salted hash is passed to the stored procedure and kept on
                // uInfo.AgentKey; the plain agent key goes no further.
                string hashedagentkey = Hashing.SHAHash(auth.AgentKey, salt);

                using( SqlHelper psh = new SqlHelper( "Core" ) )
                {
                    // The procedure receives the username and the hashed key, and each result row
                    // carries a retval flag plus the user's columns.
                    System.Data.SqlClient.SqlDataReader dr = psh.ExecuteReader( "spAuthentication_CheckAgentCredentials", auth.Username, hashedagentkey );

                    // Only the first row is used, because every path through the loop ends in
                    // break. With no rows or a false retval, uInfo is returned just as it was
                    // constructed.
                    while( dr.Read() )
                    {
                        if( !Convert.ToBoolean( dr["retval"] ) ) break;

                        uInfo.AgentKey = hashedagentkey;
                        uInfo.ID = Convert.ToInt32( dr["domain_username_id"] );
                        uInfo.Domain = dr["domain_name"].ToString();
                        uInfo.Username = auth.Username;
                        uInfo.CloudAccountId = dr["cloud_account_id"].ToString();
                        // A database null and an empty value both end up as string.Empty here,
                        // since DBNull converts to an empty string.
                        uInfo.DefaultDatacenter = string.IsNullOrEmpty(dr["datacenter"].ToString()) ? string.Empty : dr["datacenter"].ToString();
                        uInfo.IsInDatabase = true;
                        // This must run after DefaultDatacenter is set, because
                        // CloudAuthenticateAgent reads userInfo.DefaultDatacenter and writes the
                        // cloud fields onto this same object.
                        uInfo.IsInCloud = CloudAuthenticateAgent(auth, uInfo);
                        break;
                    }

                    dr.Close();
                }
                return uInfo;
            }
        }
        /// <summary>
        /// Looks up an API key for the username and, when one exists, authenticates with it and
        /// fills the cloud fields of userInfo. It returns whether a key was found.
        /// </summary>
        private static bool CloudAuthenticateAgent(AgentCredentials auth, AuthenticatedUserInfo userInfo)
        {
            using( new ScopeLog() )
            {
                string apiKey = string.Empty;

                try
                {
                    // Only the username is used for this lookup; the agent key plays no part in
                    // the cloud step.
                    apiKey = PrivateCloudAuth_v2_0.GetAPIKey(auth.Username);

                    //no api key means the response is empty
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        AuthenticatedUserInfo appUser = CloudAuth_v2_0.Authenticate(new CloudAuthCredentials(auth.Username, apiKey, userInfo.DefaultDatacenter), false, true);

                        // A new token is made on each successful call, in the form "bac-" followed
                        // by a new GUID.
                        userInfo.AuthToken = string.Format("bac-{0}", Guid.NewGuid().ToString());
                        userInfo.CloudAuthToken = appUser.CloudAuthToken;
                        userInfo.CloudFilesUrl = appUser.CloudFilesUrl;
                        userInfo.CloudServersUrl = appUser.CloudServersUrl;
                        userInfo.CloudDatabasesUrl = appUser.CloudDatabasesUrl;
                        userInfo.CloudFilesTenantName = appUser.CloudFilesTenantName;
                        userInfo.CloudAuthExpiration = appUser.CloudAuthExpiration;
                        userInfo.IsManaged = appUser.IsManaged;
                        userInfo.CloudFilesUrls = appUser.CloudFilesUrls;
                        userInfo.CloudServersUrls = appUser.CloudServersUrls;
                        userInfo.OpenStackServersAPIUrls = appUser.OpenStackServersAPIUrls;
                        userInfo.HasAdminRole = appUser.HasAdminRole;
                    }
                    // This is true exactly when a key was found and Authenticate returned without
                    // throwing.
                    return !string.IsNullOrEmpty(apiKey);
                }
                catch (DorrevioException ex)
                {
                    log.Error("Error authing agent for " + auth.Username + ": " + ex.Message);
                    // A DorrevioException is logged and rethrown, so it passes out through
                    // CheckCredentials to its caller.
                    throw;
                }
                catch (Exception ex)
                {
                    log.Error("Error authing agent for " + auth.Username + ": " + ex.Message);
                    log.Debug(ex.Message, ex);
                    // Any other error is logged, with its stack at debug level, and treated as not
                    // in the cloud. The caller still gets the database fields, with IsInCloud
                    // false.
                    return false;
                }
            }
        }
        /// <summary>
        /// Check if the cloud credentials are valid
        /// </summary>
        /// <param name="auth"></param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials( CloudAuthCredentials auth )
        {
            using( new ScopeLog() )
            {
                // The result is null when Authenticate gives null or ProvisionUser gives no user.
                // An inactive existing user makes ProvisionUser throw AuthenticationException, and
                // that exception is not caught here.
                AuthenticatedUserInfo authUserInfo = CloudAuth_v2_0.Authenticate( auth, true, true );
                if( authUserInfo != null
                    && ( ProvisionUser( authUserInfo ) ) != null )
                {
                    return authUserInfo;
                }
                return null;
            }
        }
        /// <summary>
        /// Check if auth token is valid.  
        /// If so returns the authenticated user info.
        /// </summary>
        /// <param name="authToken"></param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials( string authToken )
        {
            using( new ScopeLog() )
            {
                // This path authenticates from the token alone, then provisions the same way as
                // the cloud-credentials overload.
                AuthenticatedUserInfo authUserInfo = CloudAuth_v2_0.Authenticate( authToken );

                if( authUserInfo != null
                    && ( ProvisionUser( authUserInfo ) ) != null )
                {
                    return authUserInfo;
                }
                return null;
            }
        }
        /// <summary>
        /// Check if cloudAuthToken is valid
        /// </summary>
        /// <param name="cloudAuthToken"></param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials( CloudAuthToken cloudAuthToken )
        {
            using( new ScopeLog() )
            {
                var userDataAccess = new UserDataAccess();
                // The stored DefaultDatacenter of a known user is copied onto the token, so cloud
                // authentication uses it. For an unknown username, the token keeps whatever
                // datacenter it already had.
                User user = userDataAccess.GetUserByUserName( cloudAuthToken.Username );
                if( user != null )
                {
                    cloudAuthToken.DefaultDatacenter = user.DefaultDatacenter;
                }
                AuthenticatedUserInfo authUserInfo = CloudAuth_v2_0.Authenticate( cloudAuthToken );
                if( ( ProvisionUser( authUserInfo ) ) != null )
                {
                    return authUserInfo;
                }
                return null;
            }
        }
        /// <summary>
        /// Check if customer entered username and apiKey authenticates against cloud idm
        /// </summary>
        /// <param name="agentCreds"></param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials( RegisterAgentCredentials agentCreds )
        {
            using( new ScopeLog() )
            {
                // The registration credentials are cast to CloudAuthCredentials, so only the
                // fields of that type are used for authentication.
                AuthenticatedUserInfo authUserInfo = CloudAuth_v2_0.Authenticate( (CloudAuthCredentials)agentCreds, true, true );
                if( authUserInfo != null )
                {
                    if( ( ProvisionUser( authUserInfo ) ) != null )
                    {
                        return authUserInfo;
                    }
                    return null;
                }
                // A null authentication result is returned as it is, and provisioning is skipped.
                return authUserInfo;
            }
        }
        /// <summary>
        /// Applications are supposed to use AppUserCredentials
        /// PL apps are valid with any Dorrevio Cloud customer.  Provision them automatically.
        /// </summary>
        /// <param name="appUserCreds"></param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials( AppUserCredentials appUserCreds )
        {
            using( new ScopeLog() )
            {
                // Authenticate always returns an object. Its AuthToken is set only when the stored
                // procedure returned a row, so an empty token marks a failed check.
                AuthenticatedUserInfo authUserInfo = Authenticate( appUserCreds );

                //Provision
                if( authUserInfo != null
                    && !string.IsNullOrEmpty( authUserInfo.AuthToken ) )
                {
                    // Application users always go into the ServiceAccount group, without the
                    // IsManaged choice. The returned user is ignored, and the caller gets
                    // authUserInfo either way.
                    ProvisionUser( authUserInfo, UserGroup.ServiceAccount );
                }
                return authUserInfo;
            }
        }
        /// <summary>
        /// Add user if not already in database, grant user access
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        private static User ProvisionUser( AuthenticatedUserInfo userInfo )
        {
            using( new ScopeLog() )
            {
                // Customer is the default group; ManagedCustomer is used when cloud authentication
                // reported the account as managed.
                var group = UserGroup.Customer;
                
                if ( userInfo.IsManaged )
                {
                    group = UserGroup.ManagedCustomer;
                }
                return ProvisionUser( userInfo, group );
            }
        }
        /// <summary>
        /// Provision user in database
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="userGroup"></param>
        private static User ProvisionUser( AuthenticatedUserInfo userInfo, UserGroup userGroup )
        {
            using( new ScopeLog() )
            {
                var uda = new UserDataAccess();
                var ada = new AuthorizationDataAccess();
                // Lookup and creation both use the trimmed username, so "user1 " and "user1"
                // resolve to the same record within a domain.
                User user = uda.GetUser( userInfo.Domain, userInfo.Username.Trim() );

                if( user == null )
                {
                    user = new User( userInfo.Username.Trim(), userInfo.Domain, userInfo.CloudAccountId );
                    user.Group = userGroup;
                    user.DefaultDatacenter = userInfo.DefaultDatacenter;
                    // CreateUser returns the new record's ID, which is copied onto userInfo so the
                    // caller's info carries the local ID.
                    user.ID = uda.CreateUser( user );
                    userInfo.ID = user.ID;
                    // Each new user is granted access to its own USER entity.
                    ada.GrantEntityAccess( ENTITY.USER, user.ID, user );
                }
                else //a user exists with username and domain
                {
                    /*
                     * don't provision existing inactive users
                     */
                    if( !user.IsActive )
                    {
                        // Existing inactive users are rejected with an exception rather than a
                        // null, so callers see an AuthenticationException.
                        throw new AuthenticationException( $"Refusing to provision inactive user {user.ID}:{user.UserName}" );
                    }
                    // Group and datacenter are overwritten on every login. For example, a Customer
                    // whose account is now reported as managed is saved as ManagedCustomer.
                    user.Group = userGroup;
                    user.DefaultDatacenter = userInfo.DefaultDatacenter;
                    userInfo.ID = user.ID;
                    // IsPrivileged is copied from the stored record only on this existing-user
                    // path.
                    userInfo.IsPrivileged = user.IsPrivileged;
                    uda.UpdateUser( user );
                }
                return user;
            }
        }
        /// <summary>
        /// Check the credentials entered against our database.  If the credentials are valid, return an 
        /// AuthenticatedUserInfo object with an auth token, otherwise, return an empty one.
        /// </summary>
        /// <param name="appUserCreds">Application user credentials that should be authenticated.</param>
        /// <returns></returns>
        private static AuthenticatedUserInfo Authenticate( AppUserCredentials appUserCreds )
        {
            using( new ScopeLog() )
            {
                AuthenticatedUserInfo uInfo = new AuthenticatedUserInfo();

                string salt = AppSetting.Settings[WEBSITE_SETTING.PasswordVerification.ToString()];

                // This uses the same PasswordVerification salt as the agent-key check, applied to
                // the application password.
                string hashedpass = Hashing.SHAHash( appUserCreds.Password, salt );

                using( SqlHelper psh = new SqlHelper( "Core" ) )
                {
                    // There is no retval column check here, so any returned row counts as a match.
                    System.Data.SqlClient.SqlDataReader dr = psh.ExecuteReader( "[spAuthentication_CheckAppUserCredentials]", appUserCreds.Username, hashedpass );

                    while( dr.Read() )
                    {
                        // The token is a bare GUID, unlike the "bac-" prefixed token given to
                        // agents.
                        uInfo.AuthToken = Guid.NewGuid().ToString();
                        uInfo.Username = appUserCreds.Username;
                        // Application users get their domain from the DomainAdmin setting, cloud
                        // account "0", and empty cloud URL and token fields.
                        uInfo.Domain = AppSetting.Settings[WEBSITE_SETTING.DomainAdmin.ToString()];
                        uInfo.CloudAccountId = "0";
                        uInfo.CloudDatabasesUrl = string.Empty;
                        uInfo.CloudAuthToken = string.Empty;

                        break;
                    }

                    dr.Close();
                }
                return uInfo;
            }
        }
        /// <summary>
        /// Check zenvimexImpersonationRequest is valid
        /// </summary>
        /// <param name="zenvimexImpersonationRequest"></param>
        /// <returns></returns>
        public static AuthenticatedUserInfo CheckCredentials(ZenvimexImpersonationRequest zenvimexImpersonationRequest)
        {
            using (new ScopeLog())
            {
                //Check if user has cbu role
                AuthenticatedUserInfo zenvimex = PrivateCloudAuth_v2_0.AuthenticateZenvimex(zenvimexImpersonationRequest);

                if (zenvimex == null)
                {
                    //either the credentials are wrong or the user doesnt have 
                    //cloud backup admin role, as determined by cloudauth
                    return null;
                }

                var userDataAccess = new UserDataAccess();

                //Check if to be impersonated user is a customer of cloud backup (in MSC DB)
                User user = userDataAccess.GetUserByUserName(zenvimexImpersonationRequest.CustomerUsername);
                // The customer being impersonated must exist locally and be active. Otherwise a
                // minor NOT_CLOUD_BACKUP_USER error is logged and null is returned.
                if (user == null || (user != null && !user.IsActive))
                {
                    DorrevioException.LogException("Authentication", "Not an active Cloud Backup user",
                        ERROR_CODE.NOT_CLOUD_BACKUP_USER, ERROR_SEVERITY.Minor, new Exception());
                    return null;
                }
                
                // The impersonation token is requested with the requester's own cloud token.
                AuthenticatedUserInfo impersonatedUser = PrivateCloudAuth_v2_0.ImpersonateUser(zenvimexImpersonationRequest.CustomerUsername, zenvimex.CloudAuthToken);

                //now, authenticate using the impersonated token
                AuthenticatedUserInfo authUserInfo = CloudAuth_v2_0.Authenticate(new CloudAuthToken(zenvimexImpersonationRequest.CustomerUsername, impersonatedUser.CloudAuthToken));

                // this is for the logging and auditing purposes
                authUserInfo.ID = user.ID;

                // ProvisionUser is not called on this path, so the local record's group and
                // datacenter stay unchanged. The ID comes from the customer's existing record.
                return authUserInfo;
            }
        }
	}
}

using System;
using System.Linq;
using log4net;
using System.Threading;
using Newtonsoft.Json;
using System.Security.Principal;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    /// <summary>
    /// login actions
    /// </summary>
    public class LoginTicketManager
    {
        /// <summary>
        /// retrieves login ticket for given auth token
        /// </summary>
        /// <param name="AuthToken"></param>
        /// <returns></returns>
        public static LoginTicketData GetActiveLoginTicket(string AuthToken)
        {
            return GetActiveLoginTicket(AuthToken, false);
        }

        /// <summary>
        /// retrieves login ticket for given auth token - provides ability to extend expiration time
        /// </summary>
        /// <param name="AuthToken"></param>
        /// <param name="resetExpire"></param>
        /// <returns></returns>
        public static LoginTicketData GetActiveLoginTicket(string AuthToken, bool resetExpire)
        {
            // A cache miss returns null and leaves the thread principal unchanged.
            LoginTicketData ltd = LoginTicketDataAccess.GetFromCache(AuthToken);
            if (ltd != null)
            {
                // When resetExpire is set, a failed cache write turns ltd to null. Login then
                // installs a principal built from null.
                if (resetExpire) ltd = ResetExpiration(ltd);
                Login(ltd);
            }
            else
            {
                log.Debug("Login Ticket not found in memcache");
            }
            return ltd;
        }

        /// <summary>
        /// retrieve current logged in ticket - this needs to be static for use with other objects such as the soap client object which can't be dependancy injected in native location that require it's value
        /// </summary>
        /// <returns></returns>
        public static LoginTicketData GetActiveLoginTicket()
        {
            return LoginTicketDataAccess.GetCurrent();
        }

        /// <summary>
        /// updates login ticket with new user information (but does not log them in) - doesn't remove preexisting info (for example: Zenvimex impersonation)
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="currentAuthToken"></param>
        /// <returns></returns>
        public static LoginTicketData UpdateLoginTicket(AuthenticatedUserInfo userInfo, string currentAuthToken)
        {
            // The ticket is read back from the cache after it is written, so the caller gets the
            // stored copy rather than the one built here.
            LoginTicketData ltd = new LoginTicketData(userInfo, currentAuthToken);

            if (UpdateLoginTicket(ltd))
            {
                ltd = LoginTicketDataAccess.GetFromCache(ltd.AuthToken);
            }
            else
            {
                ltd = null;
            }

            return ltd;
        }

        /// <summary>
        /// creates a new login ticket which is not tied to preexisting login session
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public static LoginTicketData CreateLoginTicket(AuthenticatedUserInfo userInfo)
        {
            LoginTicketData ltd = new LoginTicketData(userInfo);

            if (UpdateLoginTicket(ltd))
            {
                ltd = LoginTicketDataAccess.GetFromCache(ltd.AuthToken);
            }
            else
            {
                ltd = null;
            }

            return ltd;
        }

        /// <summary>
        /// updates existing login ticket with new user information (but does not log them in) - doesn't remove preexisting info (for example: Zenvimex impersonation)
        /// </summary>
        /// <param name="lt"></param>
        /// <returns></returns>
        public static bool UpdateLoginTicket(LoginTicketData lt)
        {
            // The expiry must be reset and the ticket stored before Login, which runs only when the
            // store succeeded.
            lt = ResetExpiration(lt);
            if (lt != null)
                Login(lt);
            return lt != null;
        }

        /// <summary>
        /// resets the expiration of the login ticket to something within 6 and 12 hours
        /// </summary>
        /// <param name="lt"></param>
        /// <returns></returns>
        private static LoginTicketData ResetExpiration(LoginTicketData lt)
        {
            Random r = new Random();
            // Next's upper bound is exclusive, so the timeout is 360 to 719 minutes, between 6 and
            // just under 12 hours.
            int timeOutLength = r.Next(360, 720);

            // When a cloud token expiry is known, the ticket lives exactly as long as that token
            // and the random timeout is ignored.
            if (lt.CloudAuthExpirationTS != DateTime.MinValue)
            {
                lt.ExpireTS = lt.CloudAuthExpirationTS;
            }
            else
            {
                lt.ExpireTS = (DateTime.Now.AddMinutes(timeOutLength)).ToUniversalTime();
            }

            // A failed cache write is reported by returning null, not by throwing.
            if (!LoginTicketDataAccess.AddToCache(lt)) lt = null;

            return lt;
        }

        /// <summary>
        /// removes login ticket from cache matching given auth token
        /// </summary>
        /// <param name="AuthToken"></param>
        /// <returns></returns>
        public static bool Logout(string AuthToken)
        {
            return LoginTicketDataAccess.RemoveFromCache(AuthToken);
        }

        /// <summary>
        /// logs the user into the current context
        /// </summary>
        /// <param name="ticket"></param>
        private static void Login(LoginTicketData ticket)
        {
            string userName = ticket?.Username ?? "(null)";

            log.Debug("setting login ticket to " + userName);

            // The principal carries one empty role, so IsInRole checks on it never match a real
            // role name.
            string[] roles = { "" };
            // The whole ticket is stored as JSON in the identity name, which GetCurrent later
            // deserializes. A null ticket serializes as "null".
            GenericIdentity id = new GenericIdentity(JsonConvert.SerializeObject(ticket));
            GenericPrincipal gp = new GenericPrincipal(id, roles);
            Thread.CurrentPrincipal = gp;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(LoginTicketManager));
    }
}

/*
 * Builds, stores, looks up and removes login tickets, and attaches the active one to the current
 * thread. Creating and updating share one path: build a LoginTicketData from
 * AuthenticatedUserInfo, set its expiry, write it to the cache through LoginTicketDataAccess and
 * serialize it into the thread's principal. The ticket is then read back from the cache, so the
 * caller gets the stored copy. Lookup by auth token reads the cache and, when found, attaches the
 * ticket to the thread, optionally refreshing its expiry first. Logout only deletes the cache
 * entry.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Dorrevio.Net.Utility;
using Newtonsoft.Json;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    /// <summary>
    /// Provides methods to create and lookup login tickets.  These are the tickets created when a
    /// user logs in through the QuattroAPI CoreServices.  
    /// </summary>
    public class LoginTicketManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LoginTicketManager));

        /// <summary>
        /// Returns an active Login Ticket based on the specified Auth Token.
        /// </summary>
        /// <param name="AuthToken">The Auth Token associated with the login ticket (same as AuthToken in LoginTicketData)</param>
        /// <returns>A LoginTicketData.  If the ticket is not valid or not found, it returns a null reference</returns>
        public static LoginTicketData GetActiveLoginTicket(string AuthToken)
        {
            return GetActiveLoginTicket(AuthToken, false);
        } 

        /// <summary>
        /// Returns an active Login Ticket based on the specified Auth Token.
        /// </summary>
        /// <param name="AuthToken">The Auth Token associated with the login ticket (same as AuthToken in LoginTicketData)</param>
        /// <returns>A LoginTicketData.  If the ticket is not valid or not found, it returns a null reference</returns>
        public static LoginTicketData GetActiveLoginTicket(string AuthToken, bool resetExpire)
        {
            LoginTicketData loginTicketData = LoginTicketDataAccess.GetFromCache(AuthToken);

            if (loginTicketData != null)
            {
                if (resetExpire)
                {
                    // ResetExpiration stores the ticket again with a new expiry. If that store
                    // fails it returns null, Login attaches the JSON text null, and this method
                    // returns null.
                    loginTicketData = ResetExpiration(loginTicketData);
                }
                Login(loginTicketData);
            } 
            else
            {
                // On a miss the thread's current principal is left unchanged.
                log.Debug("Login Ticket not found in memcache");
            }
            return loginTicketData;
        }

        /// <summary>
        /// Returns a login ticket for the active thread.
        /// </summary>
        /// <returns></returns>
        public static LoginTicketData GetActiveLoginTicket()
        {
            return LoginTicketDataAccess.GetCurrent();
        }

        /// <summary>
        /// Updates an existing Login Ticket based upon the AuthToken
        /// </summary>
        /// <param name="AuthToken">The AuthToken to update</param>
        /// <returns>A LoginTicketData object.  If the ticket is not found, it returns a null reference. </returns>
        public static LoginTicketData UpdateLoginTicket(AuthenticatedUserInfo userInfo, string currentAuthToken)
        {
            LoginTicketData loginTicketData = new LoginTicketData(userInfo, currentAuthToken);
            if (UpdateLoginTicket(loginTicketData))
            {
                // Returns the copy read back from the cache, not the instance built above. If it
                // cannot be read back, the result is null even though storing succeeded.
                loginTicketData = LoginTicketDataAccess.GetFromCache(loginTicketData.AuthToken);
            }
            else
            {
                loginTicketData = null;
            }
            return loginTicketData;
        }

        /// <summary>
        /// Creates a new LoginTicket and stores the ticket.
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns>A LoginTicketData object. If the ticket is not created, it returns a null reference.</returns>
        public static LoginTicketData CreateLoginTicket(AuthenticatedUserInfo userInfo)
        {
            // Uses the constructor that takes the token and impersonation fields from userInfo,
            // then stores the ticket exactly as the update path does.
            LoginTicketData loginTicketData = new LoginTicketData(userInfo);
            if (UpdateLoginTicket(loginTicketData))
            {
                loginTicketData = LoginTicketDataAccess.GetFromCache(loginTicketData.AuthToken);
            }
            else
            {
                loginTicketData = null;
            }
            return loginTicketData;
        }

        /// <summary>
        /// Updates the LoginTicket store with the specified LoginTicketData
        /// </summary>
        /// <param name="lt">The LoginTicketData to be updated</param>
        /// <returns>A boolean. True if the update was successful. False if it was not.</returns>
        public static bool UpdateLoginTicket(LoginTicketData lt)
        {
            lt = ResetExpiration(lt);
            // Login runs only when storing succeeded; the return value is the only sign of a
            // failure.
            if (lt != null)
            {
                Login(lt);
            }
            return (lt != null);
        }

        /// <summary>
        /// Changes lt in place and writes it to the cache. ExpireTS becomes CloudAuthExpirationTS
        /// when that is not default(DateTime). Otherwise it is now plus Random.Next(360, 720)
        /// minutes, which spans 360 to 719 because the upper bound is exclusive; a draw of 500
        /// gives 8 hours 20 minutes. Returns null when AddToCache reports failure.
        /// </summary>
        private static LoginTicketData ResetExpiration(LoginTicketData lt)
        {
            //set ExpireTS six to twelve hours after it is created
            Random rd = new Random();
            //use the cloud auth expiration if it has been set
            if (lt.CloudAuthExpirationTS != new DateTime())
            {
                lt.ExpireTS = lt.CloudAuthExpirationTS;
            }
            else
            {
                lt.ExpireTS = DateTime.Now.AddMinutes(rd.Next(360, 720)).ToUniversalTime();
            }

            if (!LoginTicketDataAccess.AddToCache(lt))
            {
                lt = null;
            }

            return (lt);
        }

        /// <summary>
        /// Removes the specified Login Ticket with the given AuthToken from the LoginTicket store
        /// </summary>
        /// <param name="AuthToken">The AuthToken for the LoginTicketData to be removed</param>
        /// <returns>true if the ticket was logged out / removed else false</returns>
        public static bool Logout(string AuthToken)
        {
            // The thread principal is not cleared here.
            return LoginTicketDataAccess.RemoveFromCache(AuthToken);
        }

        /// <summary>
        /// Used internally to set a login ticket on the current thread.
        /// </summary>
        /// <param name="ticket"></param>
        private static void Login(LoginTicketData ticket)
        {
            var id = ticket?.Username ?? "(null)";
            log.Debug("setting login ticket to " + id);
            var roleNames = new string[] { "" }; // We need to specify at least one role in our user identity.
            var ticketString = JsonConvert.SerializeObject(ticket);
            // The whole ticket JSON becomes the identity name, which
            // LoginTicketDataAccess.GetCurrent parses back. The only role is an empty string, so
            // IsInRole on this principal is false for any real role name.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(ticketString), roleNames);
        }
    }
}

/*
 * Stores login tickets as JSON strings in the shared DorrevioCache, keyed by a fixed prefix plus
 * the ticket's auth token. An ID passed here must therefore be that auth token to find a ticket.
 * The cache lifetime is taken from the ticket's ExpireTS at the moment it is stored. GetCurrent
 * does not touch the cache; it parses the ticket JSON that LoginTicketManager.Login puts into the
 * current thread's principal. Each read deserializes a new LoginTicketData, so changes to it reach
 * the cache only through another AddToCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Caching;




namespace Dorrevio.Net.Core.Security.LoginTicket
{
    /// <summary>
    /// Used to manage data storage for Login Tickets.  This class uses the shared cache
    /// as the underlying storage for the Login Ticket data, stored as JSON with an expiration
    /// taken from the ticket's ExpireTS.
    /// </summary>
    public class LoginTicketDataAccess : ILoginTicketDataAccess
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LoginTicketDataAccess));

        #region Public Constants

        public const string LOGIN_TICKET_KEY_PREFIX = "QuattroAPI_Login_Ticket_";

        #endregion Public Constants

        #region Public Methods

        /// <summary>
        /// Stores the specified LoginTicketData object in the cache, keyed by its auth token.
        /// </summary>
        /// <param name="loginTicketData">The LoginTicketData object to be added to Cache</param>
        /// <returns>true if the object was stored successfully, otherwise false</returns>
        public static bool AddToCache(LoginTicketData loginTicketData)
        {
            TimeSpan expireTime;
            string loginTicketDataJson;

            // The lifetime is ExpireTS minus now, both in UTC, so an ExpireTS eight hours ahead
            // gives eight hours. ToUniversalTime treats an ExpireTS of unspecified kind as local
            // time.
            expireTime = loginTicketData.ExpireTS.ToUniversalTime().Subtract(DateTime.Now.ToUniversalTime());

            loginTicketDataJson = JsonConvert.SerializeObject(loginTicketData);

            return (DorrevioCache.Insert(LOGIN_TICKET_KEY_PREFIX + loginTicketData.AuthToken, loginTicketDataJson, expireTime));
        }

        /// <summary>
        /// Checks to see if an item with the specified key value and type is already in the Cache object.
        /// </summary>
        /// <returns>true if an item with the specified key value and type is already in Cache, false if it isn't</returns>
        public static bool IsInCache(string ID)
        {
            object value;
            return DorrevioCache.TryGet(LOGIN_TICKET_KEY_PREFIX + ID, out value);
        }

        /// <summary>
        /// Returns the object associated with the specified item ID.
        /// </summary>
        /// <param name="ID">The item ID indexing the object is to be returned</param>
        /// <returns>the object associated with the specified item ID</returns>
        public static LoginTicketData GetFromCache(string ID)
        {
            string ltJson = DorrevioCache.Get<string>(LOGIN_TICKET_KEY_PREFIX + ID);
            // A missing entry or an empty string gives null rather than an exception.
            if (!string.IsNullOrEmpty(ltJson))
            {
                var loginTicketData =
                    JsonConvert.DeserializeObject<LoginTicketData>(ltJson);
                return loginTicketData;
            }
            else
                return null;
        }

        /// <summary>
        /// Instance form of GetCurrent, for callers that use ILoginTicketDataAccess.
        /// </summary>
        public LoginTicketData GetCurrentTicket()
        {
            return GetCurrent();
        }

        public static LoginTicketData GetCurrent()
        {
            // Expects the identity name to hold ticket JSON as written by
            // LoginTicketManager.Login. With no principal the result is null. The text null, which
            // Login writes for a null ticket, also deserializes to null.
            var ticketJson = Thread.CurrentPrincipal?.Identity.Name;
            LoginTicketData ticket = null;
            if (ticketJson != null)
            {
                ticket = JsonConvert.DeserializeObject<LoginTicketData>(ticketJson);
            }

            var id = ticket?.Username ?? "(null)";
            DorrevioLog.Trace(log, "Retrieved active login ticket (" + id + ")");

            return ticket;
        }

        /// <summary>
        /// Removes the object associated with the specified item ID from the Cache object.
        /// </summary>
        /// <param name="ID">The item ID indexing the object is to be deleted from Cache</param>
        /// <returns>true, if the item is successfully deleted; otherwise, false</returns>
        public static bool RemoveFromCache(string ID)
        {
            // Removes only the cache entry; a ticket already attached to a thread principal stays
            // there.
            return DorrevioCache.Remove(LOGIN_TICKET_KEY_PREFIX + ID);
        }

        #endregion Public Methods
    }
}

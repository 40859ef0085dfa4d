using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Caching;
using Newtonsoft.Json;
using log4net;
using Dorrevio.Net.Utility;
using System.Threading;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public class LoginTicketDataAccess : ILoginTicketDataAccess

    {
        /// <summary>
        /// key to find login ticket in memcache
        /// </summary>
        public const string LOGIN_TICKET_KEY_PREFIX = "QuattroAPI_Login_Ticket_";

        /// <summary>
        /// add login ticket to cache
        /// </summary>
        /// <param name="loginTicketData"></param>
        /// <returns></returns>
        public static bool AddToCache(LoginTicketData loginTicketData)
        {
            // The expiry is measured from now in UTC. If ExpireTS is already past, the TimeSpan is
            // negative, and the result depends on how DorrevioCache treats that.
            TimeSpan expire = loginTicketData.ExpireTS.ToUniversalTime().Subtract(DateTime.Now.ToUniversalTime());
            string loginTicketDataJson = JsonConvert.SerializeObject(loginTicketData);
            // The cache key is the prefix plus the auth token. Adding a ticket again with the same
            // token replaces the earlier one.
            return DorrevioCache.Insert(LOGIN_TICKET_KEY_PREFIX + loginTicketData.AuthToken, loginTicketDataJson, expire);
        }

        /// <summary>
        /// is the authentication token (ie: "ID") in cache valid?
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static bool IsInCache(string ID)
        {
            // Only the key's presence is checked. The cached value is not read or deserialized.
            return DorrevioCache.TryGet(LOGIN_TICKET_KEY_PREFIX + ID, out object j);
        }

        /// <summary>
        /// get loginticket from cache by authentication token (ie: "ID")
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static LoginTicketData GetFromCache(string ID)
        {
            // A missing or empty entry gives null rather than throwing.
            string ticket = DorrevioCache.Get<string>(LOGIN_TICKET_KEY_PREFIX + ID);

            if (!String.IsNullOrEmpty(ticket))
            {
                return JsonConvert.DeserializeObject<LoginTicketData>(ticket);
            }

            return null;
        }

        /// <summary>
        /// gets current logged in ticket for current thread
        /// </summary>
        /// <returns></returns>
        public LoginTicketData GetCurrentTicket()
        {
            // Instance wrapper over the static lookup, so callers can use it through
            // ILoginTicketDataAccess.
            return LoginTicketDataAccess.GetCurrent();
        }

        /// <summary>
        /// gets current logged in ticket for current thread - this needs to be static for use with other objects such as the soap client object which can't be dependancy injected in native location that require it's value
        /// </summary>
        /// <returns></returns>
        public static LoginTicketData GetCurrent()
        {
            // find login ticket in the Principal Identity object
            string CurrentPrincipalData = Thread.CurrentPrincipal?.Identity.Name;
            // The ticket is rebuilt from the principal's identity name, which Login set to the
            // ticket JSON. Any other principal's name would fail to deserialize here.
            LoginTicketData ltd = null;
            if (CurrentPrincipalData != null)
            {
                ltd = JsonConvert.DeserializeObject<LoginTicketData>(CurrentPrincipalData);
            }

            string userName = ltd?.Username ?? "(null)";

            DorrevioLog.Trace(log, "Retrieved active login ticket (" + userName + ")");

            return ltd;
        }

        /// <summary>
        /// remove login ticket from cache by authentication token (ie: "ID")
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static bool RemoveFromCache(string ID)
        {
            return DorrevioCache.Remove(LOGIN_TICKET_KEY_PREFIX + ID);
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(LoginTicketDataAccess));
    }
}

/*
 * Answers access questions for the current user and records or removes per-entity grants in the
 * "Core" database. Feature access is read from the user's record, and entity access first checks a
 * cached dictionary of grants keyed by user or cloud account and entity type. On a cache miss,
 * spDirectObjRef_Check decides. The grant and revoke methods insert or delete a grant row through
 * stored procedures, and they add the cloud account ID as an extra parameter only when one is
 * known.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Caching;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Users;
using System.Linq;

namespace Dorrevio.Net.DataAccess.Security.Authorization
{
    public class AuthorizationDataAccess : IAuthorizationDataAccess
    {
        /// <summary>
        /// Loads the user by domain user ID and reports whether their feature list contains the
        /// requested feature; a missing user or a null feature list gives false.
        /// </summary>
        public bool HasFeatureAccess(FEATURE feature, int  UserDomainID)
        {
            using (ScopeLog log = new ScopeLog())
            {
                bool hasFeatureAccess = false;

                UserDataAccess userAccess = new UserDataAccess();
                User user = userAccess.GetUser(UserDomainID);

                var featureAccess = new FeatureAccess((int)feature);

                if (user != null)
                {
                    if (user.FeaturesAccess != null)
                        hasFeatureAccess = user.FeaturesAccess.Contains(featureAccess);
                }

                return hasFeatureAccess;
            }
        }

        /// <summary>
        /// Determines if logged in user has access to the entity passed in
        /// </summary>
        public bool HasEntityAccess(ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType)
        {
            using (ScopeLog log = new ScopeLog())
            {
                #region initialization

                string cacheKey = string.Empty;

                bool hasDirectObjectAccess = false;

                var domainUsernameId = LoginTicketDataAccess.GetCurrent().UserDomainID;
                var cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

                // With no cloud account (empty or "0"), grants are cached per domain user;
                // otherwise one cache entry is shared per cloud account. For user 42 and
                // BACKUP_CONFIGURATIONS the key is "DirectObjectAccess_42_BACKUP_CONFIGURATIONS".
                if (string.IsNullOrEmpty(cloudAccountId) || cloudAccountId == "0")
                {
                    cacheKey = string.Format("{0}_{1}_{2}", "DirectObjectAccess", domainUsernameId, EntityType.ToString());
                }
                else
                {
                    cacheKey = string.Format("{0}_{1}_{2}", "DirectObjectAccess", cloudAccountId, EntityType.ToString());
                }
               
                #endregion

                #region get from cache

	            IDictionary<int, DirectObjectAccess> directObjectsAccess = DorrevioCache.Get<IDictionary<int, DirectObjectAccess>>(cacheKey);

                if (directObjectsAccess != null && directObjectsAccess.ContainsKey(EntityID))
                {
                    // A cached grant counts only when its access type equals the requested one
                    // exactly; a cached READ grant gives false for a MANAGE request.
                    hasDirectObjectAccess = directObjectsAccess[EntityID].entityAccess.Equals(AccessType);
                }
			
	            #endregion
                else



                #region get from database

                {
                    int? intHasEntityAccess;
                    
                    // On a cache miss, the database decides: the check procedure receives the
                    // user, entity type, entity ID and cloud account ID, and only a scalar result
                    // of 1 means access.
                    using (SqlHelper sqlHelper = new SqlHelper("Core"))
                    {
                        intHasEntityAccess =
                            sqlHelper.ExecuteScalar("spDirectObjRef_Check", new object[] {domainUsernameId, EntityType, EntityID, cloudAccountId});
                    }
                    // A NULL result counts as no access; this path returns at once and does not
                    // write to the cache.
                    return intHasEntityAccess.HasValue && (intHasEntityAccess.Value == 1);
                #endregion
                }

                return hasDirectObjectAccess;
            }
        }
        /// <summary>
        /// Does the same check for an explicitly given user instead of the logged-in one; its cache
        /// key is always built from the domain user ID, and no cloud account ID is sent to the
        /// check procedure.
        /// </summary>
        public bool HasEntityAccess(int domainUsernameId, ENTITY entityType, int entityId, ENTITY_ACCESS_TYPE accessType)
        {
            bool hasDirectObjectAccess = false;

            var directObjectsAccess = (IDictionary<int, DirectObjectAccess>)
                DorrevioCache.Get($"DirectObjectAccess_{domainUsernameId}_{entityType.ToString()}");

            if (directObjectsAccess != null && directObjectsAccess.ContainsKey(entityId))
            {
                hasDirectObjectAccess = directObjectsAccess[entityId].entityAccess.Equals(accessType);
            }
            else
            {
                int? intHasEntityAccess;

                using (var sqlHelper = new SqlHelper("Core"))
                {
                    intHasEntityAccess = (int?)sqlHelper.ExecuteScalar("spDirectObjRef_Check",
                        new object[] { domainUsernameId, entityType, entityId });
                }

                return intHasEntityAccess.HasValue && intHasEntityAccess.Value == 1;
            }

            return hasDirectObjectAccess;
        }

        /// <summary>
        /// Records a grant for the logged-in user on one entity; the cloud account ID is added as a
        /// fifth parameter only when the ticket has one.
        /// </summary>
        public void GrantEntityAccess(ENTITY EntityType, int EntityID)
        {
            var domainUsernameId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var updatedBy = LoginTicketDataAccess.GetCurrent().AuditName;
            var cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

            if (string.IsNullOrEmpty(cloudAccountId))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spDirectObjRef_Insert",
                        new object[] { domainUsernameId, EntityType, EntityID, updatedBy });
                }
            }
            else
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spDirectObjRef_Insert",
                        new object[] { domainUsernameId, EntityType, EntityID, updatedBy, cloudAccountId });
                }
            }
        }

        /// <summary>
        /// Records a grant for the given user; the audit name defaults to "domain | username" built
        /// from that user, but the current login ticket's audit name replaces it whenever a ticket
        /// exists.
        /// </summary>
        public void GrantEntityAccess(ENTITY EntityType, int EntityID, User user)
        {
            var domainUsernameId = user.ID;
            var updatedBy = user.DomainName + " | " + user.UserName;

            // The cloud account comes from the given user, not from the login ticket, so a grant
            // made on another user's behalf lands under that user's account.
            string cloudAccountNumber = user.CloudAccountId;

            if (LoginTicketDataAccess.GetCurrent() != null)
            {
                updatedBy = LoginTicketDataAccess.GetCurrent().AuditName;
            }

            if (string.IsNullOrEmpty(cloudAccountNumber))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spDirectObjRef_Insert",
                        new object[] { domainUsernameId, EntityType, EntityID, updatedBy.ToUpper() });
                }
            }
            else
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spDirectObjRef_Insert",
                        new object[] { domainUsernameId, EntityType, EntityID, updatedBy.ToUpper(), cloudAccountNumber });
                }
            }
        }

        /// <summary>
        /// Deletes the logged-in user's grant on one entity, passing the upper-cased audit name
        /// and, when present, the cloud account ID, in the same way as GrantEntityAccess.
        /// </summary>
        public void RevokeEntityAccess(ENTITY EntityType, int EntityID)
        {
            var domainUsernameId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var updatedBy = LoginTicketDataAccess.GetCurrent().AuditName;
            var cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

            if (string.IsNullOrEmpty(cloudAccountId))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spDirectObjRef_Delete",
                        new object[] { domainUsernameId, EntityType, EntityID, updatedBy.ToUpper() });
                }
            }
            else
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spDirectObjRef_Delete",
                        new object[] { domainUsernameId, EntityType, EntityID, updatedBy.ToUpper(), cloudAccountId });
                }
            }
        }
    }
}

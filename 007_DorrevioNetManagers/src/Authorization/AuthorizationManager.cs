/*
 * Answers permission questions by forwarding each call to the injected authorization data access.
 * Only the feature check reads the active login ticket itself and takes the domain user ID from
 * it. The entity checks either receive a domain user ID from the caller or pass none, and granting
 * and revoking take only the entity type and ID.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.Managers.Authorization
{
    public class AuthorizationManager : IAuthorizationManager
    {
        private readonly IAuthorizationDataAccess _authorizationDataAccess;

        public AuthorizationManager(IAuthorizationDataAccess authorizationDataAccess) 
        {
            _authorizationDataAccess = authorizationDataAccess;
        }


        /// <summary>
        /// Determines if the current user is authorized to do specified feature.
        /// </summary>
        /// <param name="feature">Product feature.</param>
        /// <returns>True if the user is authorized, false otherwise.</returns>
        public bool HasFeatureAccess(FEATURE feature)
        {
            // Needs an active login ticket; access is checked for that ticket's domain user.
            int DomainUserID = LoginTicketManager.GetActiveLoginTicket().UserDomainID;
            return _authorizationDataAccess.HasFeatureAccess(feature, DomainUserID);
        }

        /// <summary>
        /// Determines if the current user is authorized to do specified action on specified entity.
        /// </summary>
        /// <param name="EntityType">Entity type.</param>
        /// <param name="EntityID">The id of the entity.</param>
        /// <param name="AccessType">Access type.</param>
        /// <returns>True if the user is authorized, false otherwise.</returns>
        public bool HasEntityAccess(ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType)
        {
            // No user ID is passed here, unlike the overload below, so the user being checked is
            // left to the data access call.
            return _authorizationDataAccess.HasEntityAccess(EntityType, EntityID, AccessType);
        }

        /// <summary>
        /// Determines if the specified domain user is authorized to do specified action on specified entity.
        /// </summary>
        /// <param name="domainUserId">Domain User ID.</param>
        /// <param name="entityType">Entity type.</param>
        /// <param name="entityId">The id of the entity.</param>
        /// <param name="accessType">Access type.</param>
        /// <returns>True if the user is authorized, false otherwise.</returns>
        public bool HasEntityAccess(int domainUserId, ENTITY entityType, int entityId, ENTITY_ACCESS_TYPE accessType)
        {
            // The caller names the domain user, so this method reads no login ticket.
            return _authorizationDataAccess.HasEntityAccess(domainUserId, entityType, entityId, accessType);
        }

        /// <summary>
        /// Grants current user action level access on the specified resource
        /// </summary>
        /// <param name="EntityType">Entity type.</param>
        /// <param name="EntityID">The id of the entity.</param>
        public void GrantEntityAccess(ENTITY EntityType, int EntityID)
        {
            // Only the entity is passed; the user receiving access is not named in this call.
            _authorizationDataAccess.GrantEntityAccess(EntityType, EntityID);
        }

        /// <summary>
        /// Revokes current user action level access on the specified resource
        /// </summary>
        /// <param name="EntityType">Entity type.</param>
        /// <param name="EntityID">The id of the entity.</param>
        public void RevokeEntityAccess(ENTITY EntityType, int EntityID)
        {
            // Mirrors GrantEntityAccess, passing only the entity type and ID.
            _authorizationDataAccess.RevokeEntityAccess(EntityType, EntityID);
        }

    }
}

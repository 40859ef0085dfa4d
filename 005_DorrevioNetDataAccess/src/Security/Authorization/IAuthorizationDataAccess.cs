using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.DataAccess.Security.Authorization
{
	public interface IAuthorizationDataAccess
	{
        /// <summary>
        /// Does user have privilege to do action
        /// </summary>
        /// <param name="domainUsernameId"></param>
        /// <param name="entityType"></param>
        /// <param name="entityId"></param>
        /// <param name="accessType"></param>
        /// <returns></returns>
        bool HasEntityAccess(int domainUsernameId, ENTITY entityType, int entityId, ENTITY_ACCESS_TYPE accessType);

        /// <summary>
        /// Deos user have privilege
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="UserDomainID"></param>
        /// <returns></returns>
        bool HasFeatureAccess(FEATURE feature, int UserDomainID);

        /// <summary>
        /// Checks to see if the user has entity_access specified
        /// </summary>
        /// <param name="EntityType">Entity that we're checking for access</param>
        /// <param name="EntityID">ID of entity</param>
        /// <param name="AccessType">Access that we're checking for (READ, WRITE, DELETE, EXECUTE, CREATE)</param>
        /// <returns></returns>
        bool HasEntityAccess(ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType);

        /// <summary>
        /// Grants the current user access for the entity that's specified by the EntityType and the EntityID.
        /// </summary>
        /// <param name="EntityType">Entity that we're checking for access</param>
        /// <param name="EntityID">ID of entity</param>
        void GrantEntityAccess(ENTITY EntityType, int EntityID);
        /// <summary>
        /// Grant user access to entity by user object
        /// </summary>
        /// <param name="EntityType"></param>
        /// <param name="EntityID"></param>
        /// <param name="user"></param>
        void GrantEntityAccess( ENTITY EntityType, int EntityID, User user );

        /// <summary>
        /// Revokes the current user access for the entity that's specified by the EntityType and the EntityID.
        /// </summary>
        /// <param name="EntityType">Entity that we're checking for access</param>
        /// <param name="EntityID">ID of entity</param>
        void RevokeEntityAccess(ENTITY EntityType, int EntityID);
	}
}

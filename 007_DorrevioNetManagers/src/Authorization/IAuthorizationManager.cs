/*
 * Declares bool-returning permission checks for a kind of access to an entity, identified by type
 * and id, and for access to a feature.
 */
#region

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using System.Security.Principal;
using Dorrevio.Net.Models.Security;

#endregion

namespace Dorrevio.Net.Managers.Authorization
{
    public interface IAuthorizationManager
    {
        bool HasEntityAccess(int domainUserId, ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType);
        /// <summary>
        /// Unlike the overload above, this takes no user id, so the implementation decides whose
        /// access is checked.
        /// </summary>
        bool HasEntityAccess(ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType);
        bool HasFeatureAccess(FEATURE feature);
    }
}

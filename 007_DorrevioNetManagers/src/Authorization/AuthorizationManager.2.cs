using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.Managers.Authorization
{
	/// <summary>
	/// Access checks and grants for the current user, delegated to the data access layer.
	/// </summary>
	public class AuthorizationManager : IAuthorizationManager
	{
		private readonly IAuthorizationDataAccess _authorizationDataAccess;

		public AuthorizationManager(IAuthorizationDataAccess authorizationDataAccess)
		{
			_authorizationDataAccess = authorizationDataAccess;
		}

		/// <summary>
		/// Checks if user has access to feature
		/// </summary>
		/// <param name="feature"></param>
		/// <returns></returns>
		public bool HasFeatureAccess(FEATURE feature)
		{
            // Requires an active login ticket; feature access is checked for that ticket's user
            // domain.
            int userDomainId = Dorrevio.Net.Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().UserDomainID;
			return this._authorizationDataAccess.HasFeatureAccess(feature, userDomainId);
		}

		/// <summary>
		/// Checks if user has access to speciic entity (user or machine agent)
		/// </summary>
		/// <param name="EntityType"></param>
		/// <param name="EntityID"></param>
		/// <returns></returns>
		public bool HasEntityAccess(ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType)
		{
			return this._authorizationDataAccess.HasEntityAccess(EntityType, EntityID, AccessType);
		}

		/// <summary>
		/// This overload checks a given domain user instead of the current one.
		/// </summary>
		public bool HasEntityAccess(int domainUserId, ENTITY entityType, int entityId, ENTITY_ACCESS_TYPE accessType)
		{
			return this._authorizationDataAccess.HasEntityAccess(domainUserId, entityType, entityId, accessType);
		}

		/// <summary>
		/// Grant user access to all agents under agent identified by EntityID. 
		/// Note that some types cannot be granted. 
		/// </summary>
		/// <param name="EntityType"></param>
		/// <param name="EntityID"></param>
		public void GrantEntityAccess(ENTITY EntityType, int EntityID)
		{
			this._authorizationDataAccess.GrantEntityAccess(EntityType, EntityID);
		}

		/// <summary>
		/// Revokes user access to specific gid and all agents underneath it.
		/// </summary>
		/// <param name="EntityType"></param>
		/// <param name="EntityID"></param>
		public void RevokeEntityAccess(ENTITY EntityType, int EntityID)
		{
			this._authorizationDataAccess.RevokeEntityAccess(EntityType, EntityID);
		}
	}
}

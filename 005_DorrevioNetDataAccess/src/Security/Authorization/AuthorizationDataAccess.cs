using Dorrevio.Net.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Caching;
using Dorrevio.Net.DataAccess.Users;

namespace Dorrevio.Net.DataAccess.Security.Authorization
{
	public class AuthorizationDataAccess :IAuthorizationDataAccess
		{
		//checks if the user has the feature
		public bool HasFeatureAccess(FEATURE feature, int UserDomainID)
			{
			using (new ScopeLog())
				{
				bool IsAuthorized = false;
				UserDataAccess userDA = new UserDataAccess();
				User user = userDA.GetUser(UserDomainID);

				FeatureAccess featureAccess = new FeatureAccess((int)feature);
				if (user != null && user.FeaturesAccess != null)
					{
					IsAuthorized = user.FeaturesAccess.Contains(featureAccess);
					}

				return IsAuthorized;
				}
			}


		public bool HasEntityAccess(ENTITY EntityType, int EntityID, ENTITY_ACCESS_TYPE AccessType)
			{
			using (new ScopeLog())
				{
				String cacheKey = String.Empty;
				bool IEntityIDAccess = false;

				int currentDomainUserID = LoginTicketDataAccess.GetCurrent().UserDomainID;
				string cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;
				if (string.IsNullOrEmpty(cloudAccountId) || cloudAccountId == "0")
					{
					cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", currentDomainUserID, EntityType.ToString());
					}
				else
					{
					cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", cloudAccountId, EntityType.ToString());
					}

				
				IDictionary<int, DirectObjectAccess> listEntityID = DorrevioCache.Get<IDictionary<int, DirectObjectAccess>>(cacheKey);

				//We only get the cache if the object of the user are already in cache
				if (listEntityID != null && listEntityID.ContainsKey(EntityID))
					{
					if (listEntityID[EntityID].entityAccess.Equals(AccessType))
						IEntityIDAccess = true;
					else
						IEntityIDAccess = false;
					}
				else
					{
					int? ID = 0;
					using (SqlHelper sh = new SqlHelper("Core"))
						{
						//For normal users, 0 accountId
						//For cloud users, actual accountId
						//For admin, accountId doesn't matter. they can delete anything
						ID = sh.ExecuteScalar("spDirectObjRef_Check",
													   currentDomainUserID,
													   EntityType,
													   EntityID,
													   cloudAccountId
													   );
						}//end using

					return ID.HasValue && ID.Value == 1;
					}

				return IEntityIDAccess;
				}
			}

		/// <summary>
		/// Gets if the specified user has access to the specific entity.
		/// </summary>
		/// <param name="domainUsernameId">The domain users identification you want to check.</param>
		/// <param name="entityType"> The entity type in question</param>
		/// <param name="entityId">The entity identification in question.</param>
		/// <param name="accessType"> The type of access requested</param>
		/// <returns>Whether the user has specific access to the entity.</returns>
		public bool HasEntityAccess(int domainUsernameId, ENTITY entityType, int entityId, ENTITY_ACCESS_TYPE accessType)
			{
			bool entityIdAccess = false;

			String cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", domainUsernameId, entityType.ToString());
			IDictionary<int, DirectObjectAccess> userEntities = (IDictionary<int, DirectObjectAccess>)DorrevioCache.Get(cacheKey);

			//We only get the cache if the object of the user are already in cache
			if (userEntities != null && userEntities.ContainsKey(entityId))
				{
				if (userEntities[entityId].entityAccess.Equals(accessType))
					entityIdAccess = true;
				else
					entityIdAccess = false;
				}
			else
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					//For normal users, 0 accountId
					//For cloud users, actual accountId
					//For admin, accountId doesn't matter. they can delete anything
					int? id = sh.ExecuteScalar("spDirectObjRef_Check", domainUsernameId, entityType, entityId);

					return id.HasValue && id.Value == 1;
					} //end using
				}

			return entityIdAccess;
			}

		public void GrantEntityAccess(ENTITY EntityType, int EntityID)
			{
			String cacheKey = String.Empty;

			int DomainUserID = LoginTicketDataAccess.GetCurrent().UserDomainID;
			string DomainUserName = LoginTicketDataAccess.GetCurrent().AuditName;
			string cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;


			if (string.IsNullOrEmpty(cloudAccountId))
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					sh.ExecuteNonQuery("spDirectObjRef_Insert", DomainUserID, EntityType, EntityID, DomainUserName);
					}

				cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", DomainUserID, EntityType.ToString());
				}
			else
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					sh.ExecuteNonQuery("spDirectObjRef_Insert", DomainUserID, EntityType, EntityID, DomainUserName, cloudAccountId);
					}

				cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", cloudAccountId, EntityType.ToString());
				}
			}
		public void GrantEntityAccess(ENTITY EntityType, int EntityID, Dorrevio.Net.Models.User user)
			{
			int currDomainUserId = user.ID;
			string currDomainUserName = user.DomainName + " | " + user.UserName;
			string cloudAccountId = user.CloudAccountId;
			LoginTicketData ticket = LoginTicketDataAccess.GetCurrent();
			if (ticket != null)
				currDomainUserName = LoginTicketDataAccess.GetCurrent().AuditName;


			if (string.IsNullOrEmpty(cloudAccountId))
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					sh.ExecuteNonQuery("spDirectObjRef_Insert", currDomainUserId, EntityType, EntityID, currDomainUserName.ToUpper());
					}
				}
			else
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					sh.ExecuteNonQuery("spDirectObjRef_Insert", currDomainUserId, EntityType, EntityID, currDomainUserName.ToUpper(), cloudAccountId);
					}
				}
			}

		//removes user from direct object access
		public void RevokeEntityAccess(ENTITY EntityType, int EntityID)
			{

			String cacheKey = String.Empty;

			int DomainUserID = LoginTicketDataAccess.GetCurrent().UserDomainID;
			string DomainUserName = LoginTicketDataAccess.GetCurrent().AuditName;
			string cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;


			if (string.IsNullOrEmpty(cloudAccountId))
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					sh.ExecuteNonQuery("spDirectObjRef_Delete", DomainUserID, EntityType, EntityID, DomainUserName.ToUpper());
					}
				}
			else
				{
				using (SqlHelper sh = new SqlHelper("Core"))
					{
					sh.ExecuteNonQuery("spDirectObjRef_Delete", DomainUserID, EntityType, EntityID, DomainUserName.ToUpper(), cloudAccountId);
					}
				}

			if (string.IsNullOrEmpty(cloudAccountId) || cloudAccountId == "0")
				cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", DomainUserID, EntityType.ToString());
			else
				cacheKey = String.Format("{0}_{1}_{2}", "DirectObjectAccess", cloudAccountId, EntityType.ToString());

			IDictionary<int, DirectObjectAccess> listEntityID = DorrevioCache.Get<IDictionary<int, DirectObjectAccess>>(cacheKey);
			if (listEntityID != null)
				listEntityID.Remove(EntityID);
			}
		}
}

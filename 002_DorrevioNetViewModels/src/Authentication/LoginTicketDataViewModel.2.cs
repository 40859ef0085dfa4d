/*
 * Holds a signed-in user's session details, built by an explicit cast from LoginTicketData. The
 * cast copies each value, under a new name where the two types differ, and the ticket's Username
 * fills both DisplayName and UserName.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.Core.Identity.Response.Common;

namespace Dorrevio.Net.ViewModels.Authentication
{
	[Serializable]
	public class LoginTicketDataViewModel : ViewModelBase
	{
		public int DomainUserID { get; set; }

		public string AuthToken { get; set; }

		public string CloudFilesToken { get; set; }

		public string DisplayName { get; set; }

		public string AccountId { get; set; }

		public string Domain { get; set; }

		public DateTime ExpireTS { get; set; }

		public Boolean IsZenvimex { get; set; }

		public Boolean IsManaged { get; set; }

		public string TenantName { get; set; }

        public string CloudServersUrl { get; set; }

		public string UserName { get; set; }

        public List<string> Datacenters { get; set; }

        public string DefaultRegion { get; set; }

        public List<Role> Roles { get; set; }

		public static explicit operator LoginTicketDataViewModel(Core.Security.LoginTicket.LoginTicketData loginTicketData)
		{
			// Renamed pairs: UserDomainID goes to DomainUserID, AccountID to AccountId,
			// CloudFilesTenantName to TenantName and CloudServersBaseUrl to CloudServersUrl.
			// Datacenters and Roles are assigned as the ticket returns them.
			var data = new LoginTicketDataViewModel()
			{
				DomainUserID = loginTicketData.UserDomainID,
				AuthToken = loginTicketData.AuthToken,
				CloudFilesToken = loginTicketData.CloudFilesToken,
				ExpireTS = loginTicketData.ExpireTS,
				DisplayName = loginTicketData.Username,
				UserName = loginTicketData.Username,
				AccountId = loginTicketData.AccountID,
				Domain = loginTicketData.Domain,
				IsZenvimex = loginTicketData.IsZenvimex,
				IsManaged = loginTicketData.IsManaged,
				TenantName = loginTicketData.CloudFilesTenantName,
                CloudServersUrl = loginTicketData.CloudServersBaseUrl,
                Datacenters = loginTicketData.Datacenters,
                DefaultRegion = loginTicketData.DefaultRegion,
                Roles = loginTicketData.Roles
			};

			return data;
		}
	}
}

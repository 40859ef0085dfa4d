/*
 * Copies the fields of a LoginTicketData into a serializable view model through an explicit cast,
 * renaming several on the way. The object holds the user's tokens, identity, account, domain,
 * expiry time, two flags, tenant, server URL, datacenters, default region and roles.
 */
namespace Dorrevio.Net.ViewModels.Authentication
{
    using System;
    using System.Collections.Generic;

    using Dorrevio.Net.Core.Identity.Response.Common;
    using Dorrevio.Net.Core.Security.LoginTicket;
    using Dorrevio.Net.Utility;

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
        public bool IsZenvimex { get; set; }
        public bool IsManaged { get; set; }
        public string TenantName { get; set; }
        public string CloudServersUrl { get; set; }
        public string UserName { get; set; }
        public List<string> Datacenters { get; set; }
        public string DefaultRegion { get; set; }
        public List<Role> Roles { get; set; }

        public LoginTicketDataViewModel()
        {
        }

        /// <summary>
        /// Both DisplayName and UserName come from Username. DomainUserID comes from UserDomainID,
        /// TenantName from CloudFilesTenantName and CloudServersUrl from CloudServersBaseUrl.
        /// Datacenters and Roles keep the list instances the ticket data's getters return, without
        /// copying their items, so changes through either side are visible to the other.
        /// </summary>
        public static explicit operator LoginTicketDataViewModel(LoginTicketData loginTicketData)
        {
            return new LoginTicketDataViewModel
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
        }
    }
}

/*
 * Declares user and cloud account operations. These cover fetching a user, updating users and
 * tokens, checking and changing account status, listing agents for a project and waking all
 * agents.
 */
using Dorrevio.Net.Models;
using System.Collections.Generic;
using System.Security.Principal;

namespace Dorrevio.Net.Managers.Users
{
    public interface IUserManager
    {
        User GetUser(int userDomainId);

        void UpdateUser(string userName, string action, string token);

        void UpdateToken(string tokenId, string action);

        /// <summary>
        /// The explicit public modifier matches the default accessibility of interface members.
        /// </summary>
        public bool GetAccountStatusInCms(int accountId, string token, string source);
        void DeactivateCloudAccount(int cloudAccountId, bool action);
        void UpdateCloudAccountStatus(int cloudAccountId, bool isActive);

        /// <summary>
        ///     Gets the machine agents for a configured project id.
        /// </summary>
        /// <returns>List&lt;MachineAgent&gt;</returns>
        List<MachineAgent> GetMachineAgentsForProject(string projectId);
        void WakeupAllAgents();
    }

}

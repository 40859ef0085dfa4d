/*
 * Declares the operations on machine agents. Agents can be looked up by key, numeric id or host
 * server id. Their active, server, backup and shutdown state can be updated, volume passwords
 * managed, events read, and agents deleted or migrated. Many members take a MachineAgent, so a
 * caller that holds only a key or id loads the agent first.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Utility;
using System.Collections.Generic;
using System.Web;

namespace Dorrevio.Net.Managers.Agent
{
    public interface IAgentManager
    {
        void UpdateActive(int machineAgentId, bool isActive);

        /// <summary>
        /// Only serverId and eventType are required. The three trailing strings default to empty,
        /// so UpdateServer(id, type) leaves all three at their defaults.
        /// </summary>
        void UpdateServer(string serverId, string eventType, string optionalNextGenId = "",
            string optionalPublicIp = "", string optionalTenantId = "");

        void UpdateBackupDatabase(MachineAgent agent);

        MachineAgent GetMachineAgent(string agentKey);

        MachineAgent GetMachineAgent(int machineAgentId);

        MachineAgent GetMachineAgentById(int agentId);

        /// <summary>
        /// The overload is picked by argument types. GetMachineAgent("k") binds to the
        /// single-string overload, while GetMachineAgent("k", true, false) binds here with
        /// getLastSuccessfulBackup false.
        /// </summary>
        MachineAgent GetMachineAgent(string agentKey, bool getAgentStatus, bool getVaultSize,
            bool getLastSuccessfulBackup = false);

        /// <summary>
        /// An int id plus one bool binds here. For example, GetMachineAgent(5, true) sets
        /// getVaultSize and leaves the other two flags false, while an int alone binds to the
        /// one-argument overload.
        /// </summary>
        MachineAgent GetMachineAgent(int machineAgentID, bool getVaultSize, bool getOnlineStatus = false,
            bool getLastSuccessfulBackup = false);

        string EnableVolumeEncryption(MachineAgent agent, CreateVolumePassword createVolumePasswordViewModel);

        bool VerifyServerOwnershipByServerId(IpAddresses ipAddresses, MachineAgent agentInDB);

        void SyncCloudServer(MachineAgent agentInDB);

        bool UpdateAgentDetails(MachineAgent agentInDB, MachineAgent authenticatingAgent);

        void StartupAgent(string agentKey);

        void ShutdownAgent(MachineAgent agent);

        void VolumePasswordChanged(MachineAgent agent, AgentConfirmation agentConfirmationViewModel);

        List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters rseRequestParametersViewModel);

        void VolumePasswordCreated(MachineAgent agent, AgentConfirmation agentConfirmationViewModel);

        List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParametersViewModel);

        bool UpdateMachineAgent(MachineAgent machineAgent);

        bool MigrateMachineVault(int srcMachineId, int dstMachineId);

        bool DeleteAgent(MachineAgent agent);

        int GetAgentFlavor(string flavorName);

        MachineAgent GetMachineAgentByServerId(string hostServerId);

        bool StopBackup(int backupId);

        string ChangeVolumePassword(MachineAgent agent, ChangeVolumePassword changeVolumePasswordViewModel);
    }
}

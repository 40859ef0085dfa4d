/*
 * Manages machine agent records and the commands sent to agents. Records are read and saved
 * through MachineAgentDataAccess. GetMachineAgentDetails can add an online status from RSE echo
 * events, a vault size from the volume manager and the latest configuration run time. Ownership
 * checks compare the IP addresses an agent reports with the account's cloud servers, and can
 * refresh and save the host-server details on the way. Commands such as start or stop backup,
 * restore, browse, logs and encryption go through RSEDataAccess to the agent named by AgentKey,
 * usually after a backup or restore manager has updated its state. Only the agentKey constructor
 * sets AgentKey and _restore2Manager, and only the injected constructor sets the two dependencies,
 * so several methods build a key-bound AgentManager just to send a notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;

using log4net;

using Dorrevio.Net.Billing;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers.Response;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Cleanup;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Settings;
using Dorrevio.Net.SiblingAPIs;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Agent
{
    public class AgentManager : IAgentManager
    {
        /// <summary>
        /// Static so the static helpers, such as the PopulateMachineAgent overloads, can log
        /// through it too.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AgentManager));
        /// <summary>
        /// Only UpdateActive and the CleanupManager instances use this injected instance; every
        /// other data call goes through the static MachineAgentDataAccess class.
        /// </summary>
        private readonly IMachineAgentDataAccess _machineAgentDataAccess;
        /// <summary>
        /// Set only by the agentKey constructor and read only by StartRestore2.
        /// </summary>
        private IRestore2Manager _restore2Manager;
        /// <summary>
        /// Set only by the injected constructor and passed on to every BackupManager,
        /// ConfigurationManager, BackupConfigurationManager and CleanupManager this class creates;
        /// with the agentKey constructor it is null when passed on.
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager;

        /// <summary>
        /// Leaves AgentKey and _restore2Manager unset, so anything that notifies AgentKey or calls
        /// StartRestore2 needs an instance built with the other constructor.
        /// </summary>
        public AgentManager(IMachineAgentDataAccess machineAgentDataAccess, IAuthorizationManager authorizationManager)
        {
            _machineAgentDataAccess = machineAgentDataAccess;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Binds the instance to one agent key for RSE notifications, with its own data-access and
        /// Restore2Manager instances; the injected dependencies stay null.
        /// </summary>
        public AgentManager(string agentKey)
        {
            AgentKey = agentKey;
            _machineAgentDataAccess = new MachineAgentDataAccess();
            _restore2Manager = new Restore2Manager(new Restore2DataAccess());
        }

        /// <summary>
        /// The two flags are swapped on the way through, because GetMachineAgentDetails takes vault
        /// size before online status; an unknown key gives null plus a logged warning.
        /// </summary>
        public MachineAgent GetMachineAgent(string agentKey, bool getAgentStatus, bool getVaultSize, bool getLastSuccessfulBackup = false)
        {
            using (new ScopeLog())
            {
                var machineAgent = MachineAgentDataAccess.GetMachineAgent(agentKey);
                return GetMachineAgentDetails(machineAgent, getVaultSize, getAgentStatus, getLastSuccessfulBackup);
            }
        }

        public bool VerifyServerOwnershipByServerId(IpAddresses ipAddresses, MachineAgent agent)
        {
            using (new ScopeLog())
            {
                try
                {
                    if (ipAddresses == null || string.IsNullOrWhiteSpace(agent.HostServerIpAddresses))
                    {
                        return true;
                    }

                    // The split uses a bare comma and trims nothing, which matches the comma-only
                    // join used by the PopulateMachineAgent overloads.
                    var ips = agent.HostServerIpAddresses.Split(',');

                    // verify with existing ip addresses
                    if (VerifyIpAddresses(ipAddresses, ips))
                    {
                        return true;
                    }

                    // try updating server and verifying again
                    UpdateServerIpAddresses(agent);
                    if (!string.IsNullOrWhiteSpace(agent.HostServerIpAddresses))
                    {
                        ips = agent.HostServerIpAddresses.Split(',');

                        // verify with existing ip addresses
                        if (VerifyIpAddresses(ipAddresses, ips))
                        {
                            return true;
                        }
                    }

                    // we did not find a match, the account should be treated
                    // as not owning the server
                    return false;
                }
                catch (DorrevioException ex)
                {
                    log.Error($"Error verifying server ownership for agent {agent.ID} ({ex.Message})");
                    log.Debug(ex.Message, ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Refreshes MachineName and HostServerStatus on the passed object only and saves nothing,
        /// so callers must persist the agent themselves. Agents without a host server ID, disabled
        /// or deleted agents, and flavors other than Agent_8 are left untouched.
        /// </summary>
        public void SyncCloudServer(MachineAgent machineAgent)
        {
            using (new ScopeLog())
            {
                var ticket = LoginTicketDataAccess.GetCurrent();

                // If no host id, do nothing
                if (string.IsNullOrWhiteSpace(machineAgent.HostServerId) || machineAgent.IsDisabled || machineAgent.IsDeleted ||
                    machineAgent.Flavor != Flavor.Agent_8)
                {
                    return;
                }

                // Host server types other than the two listed, such as None, fall through the
                // switch and leave the agent unchanged.
                switch (machineAgent.HostServerType)
                {
                    case HostServerType.LegacyCloudServers:
                        // The legacy endpoint is always the ticket's first CloudServersBaseUrls
                        // entry, whereas the OpenStack branch picks its endpoint by the agent's
                        // Datacenter.
                        var legacyCloudServer = new LegacyCloudServer(ticket.CloudServersBaseUrls[0].PublicURL);
                        try
                        {
                            var serverInfo = legacyCloudServer.GetServerDetailsByServerId(machineAgent.HostServerId);
                            machineAgent.MachineName = serverInfo.ServerName;
                            machineAgent.HostServerStatus = serverInfo.ServerStatus;
                        }   
                        catch (DorrevioException dorrevio) 
                        {
                            // A missing server ID marks the agent "DELETED" and is logged as a
                            // warning; any other DorrevioException is only logged, and the name
                            // and status keep their old values.
                            if (dorrevio.ErrorCode == ERROR_CODE.CRM_SERVER_ID_NOT_FOUND)
                            {
                                machineAgent.HostServerStatus = "DELETED";
                                DorrevioException.LogException(string.Format("ServerID not found  {0} | {1}", machineAgent.HostServerId, machineAgent.ID),
                                    ERROR_CODE.UNEXPECTED_END_OF_STREAM, ERROR_SEVERITY.Warning, dorrevio);
                            }
                            else
                            {
                                log.Error($"Error syncing server {machineAgent.HostServerId} for agent {machineAgent.ID} ({dorrevio.Message})");
                                log.Debug(dorrevio.Message, dorrevio);
                            }
                        } 


                        break;
                    case HostServerType.OpenStackServers:
                        // The OpenStack endpoint is picked from the ticket by the agent's
                        // datacenter.
                        var openStackServer = new OpenStackServers(ticket.GetOpenStackServersBaseUrl(machineAgent.Datacenter).PublicURL);

                        try
                        {
                            var serverInfo = openStackServer.GetServerDetailsByServerId(machineAgent.HostServerId);
                            machineAgent.MachineName = serverInfo.ServerName;
                            machineAgent.HostServerStatus = serverInfo.ServerStatus;
                        }

                        catch (DorrevioException dorrevio)
                        {
                            if (dorrevio.ErrorCode == ERROR_CODE.CRM_SERVER_ID_NOT_FOUND)
                            {
                                machineAgent.HostServerStatus = "DELETED";
                                DorrevioException.LogException(string.Format("ServerID not found  {0} | {1}", machineAgent.HostServerId, machineAgent.ID),
                                    ERROR_CODE.UNEXPECTED_END_OF_STREAM, ERROR_SEVERITY.Warning, dorrevio);
                            }
                            else
                            {
                                log.Error($"Error syncing server {machineAgent.HostServerId} for agent {machineAgent.ID} ({dorrevio.Message})");
                                log.Debug(dorrevio.Message, dorrevio);
                            }
                        }

                        break;
                }
            }
        }

        //Updates the Agent Properties which come from the agent communication
        public bool UpdateAgentDetails(MachineAgent agentInDB, MachineAgent authenticatingAgent)
        {
            if (LoginTicketManager.GetActiveLoginTicket().IsPrivilegedUser && string.IsNullOrEmpty(agentInDB.Datacenter))
            {
                // A null API-instance datacenter becomes an empty string instead of null.
                agentInDB.Datacenter = DorrevioUtil.GetDataCenterOfAPIInstance() == null ? string.Empty : DorrevioUtil.GetDataCenterOfAPIInstance().ToString();
                agentInDB.UseServiceNet = false;
            }

            agentInDB.AgentVersion = authenticatingAgent.AgentVersion;
            agentInDB.Architecture = authenticatingAgent.Architecture;
            agentInDB.OS = authenticatingAgent.OS;
            agentInDB.OSVersion = authenticatingAgent.OSVersion;

            return MachineAgentDataAccess.UpdateAgent(agentInDB);
        }

        /// <summary>
        /// Status is always overwritten: with the live RSE result when asked, otherwise with
        /// Unknown. A vault-size failure becomes placeholder text in VaultSize and a logged error
        /// instead of an exception. A null agent logs a warning and returns null.
        /// </summary>
        public MachineAgent GetMachineAgentDetails(MachineAgent agent, bool getVaultSize = false, bool getOnlineStatus = false, bool getLastSuccessfulBackup = false)
        {
            if (agent != null)
            {
                if (getOnlineStatus)
                {
                    agent.Status = GetOnlineStatus(agent).ToString();
                }
                else
                {
                    agent.Status = AgentStatus.Unknown.ToString();
                }
                if (getVaultSize)
                {
                    try
                    {
                        // StorageLocation, when set, overrides Datacenter as the region for the
                        // volume lookup; UpdateBackupDatabase applies the same rule when
                        // provisioning.
                        var dataCenter = agent.StorageLocation == null ? agent.Datacenter : agent.StorageLocation.ToString();
                        agent.VaultSize = GetVaultSize(agent.VaultGuid, dataCenter);
                    }
                    catch (Exception ex)
                    {
                        // Any exception lands here, including a non-numeric size from
                        // GetVaultSize. MigrateMachineVault only accepts "0 KB", so this text also
                        // blocks a migration.
                        agent.VaultSize = "Error determining vault size";

                        DorrevioException.LogException("Unauthorized", ERROR_CODE.HTTP_STATUS_UNAUTHORIZED, Notification.ErrorLevel.ERROR,
                            new DorrevioNullObjectReferenceException("Backup vault size cannot be determined. " + ex.Message));
                    }
                }

                if (getLastSuccessfulBackup)
                {
                    // The value is the latest LastRun among the agent's backup configurations, not
                    // a time read from backup records.
                    agent.TimeOfLastSuccessfulBackup = GetLastSuccessfulBackup(agent.ID);
                }

                return agent;
            }

            DorrevioException.LogException("Unauthorized", ERROR_CODE.HTTP_STATUS_UNAUTHORIZED, Notification.ErrorLevel.WARNING,
                            new DorrevioNullObjectReferenceException("The _machine you are trying to access does not exist."));
            return null;
        }

        private static bool VerifyIpAddresses(IpAddresses suppliedIpAddresses, string[] agentIpAddresses)
        {
            if (suppliedIpAddresses == null || agentIpAddresses == null || (agentIpAddresses != null && !agentIpAddresses.Any()))
            {
                return true;
            }

            // Verify if any of the ipv4 address match
            foreach (var suppliedIpAddress in suppliedIpAddresses.Ipv4)
            {
                // Contains here is LINQ over the string array, so whitespace or letter case that
                // differs in the stored addresses prevents a match.
                if (agentIpAddresses.Contains(suppliedIpAddress))
                {
                    return true;
                }
            }

            // Verify if any of the ipv6 address match
            foreach (var suppliedIpAddress in suppliedIpAddresses.Ipv6)
            {
                if (agentIpAddresses.Contains(suppliedIpAddress))
                {
                    return true;
                }
            }

            // None of the addresses match
            return false;
        }

        /// <summary>
        /// Sorts the configurations by LastRun in ascending order and takes the last, so the result
        /// is the greatest LastRun; no configurations gives null.
        /// </summary>
        private DateTime? GetLastSuccessfulBackup(int machineAgentId)
        {
            var backupConfigurationManager = new BackupConfigurationManager(_authorizationManager);
            List<BackupConfigurationDetails> backupConfigurationDetailsList =
                backupConfigurationManager.GetBackupConfigurationsForMachineAgent(machineAgentId);

            if (backupConfigurationDetailsList.Count > 0)
            {
                var lastRun = backupConfigurationDetailsList.OrderBy(config => config.Config.LastRun).ToList().Last().Config.LastRun;
                return lastRun;
            }

            return null;
        }

        /// <summary>
        /// Asks RSE for up to 1000 events from id 0 with Echo set. The result starts as Offline and
        /// stays Offline for an empty list. A null reply gives Unknown, and a fresh echo event
        /// gives Active and ends the loop. Any non-echo event sets Unknown, and a stale echo is
        /// skipped without change. Traces: [other, echo age 10] gives Unknown then Active; [echo
        /// age 40] stays Offline; [other] gives Unknown.
        /// </summary>
        private AgentStatus GetOnlineStatus(MachineAgent agent)
        {
            var responseStatus = AgentStatus.Offline;

            // LastKnownId 0 starts from the beginning of the event stream, and MaxEvents caps how
            // many events one call returns.
            var rseRequestParameters = new RSERequestParameters() { Echo = true, LastKnownId = 0, MaxEvents = 1000 };
            var responseEvents = GetEvents(agent.AgentKey, rseRequestParameters);

            // if the RCDS returns null, don't mark the agent as offline
            // we just didn't get a proper response from the service
            if (responseEvents != null)
            {
                foreach (var rseResponse in responseEvents)
                {
                    if (rseResponse.data.Event == RSEEventType.Echo.ToString())
                    {
                        //Filter those messages which are sent more than 25 seconds before
                        if (rseResponse.age > 25)
                            continue;

                        responseStatus = AgentStatus.Active;
                        break;
                    }
                    responseStatus = AgentStatus.Unknown;
                    //No active instance found
                }
            }
            else
            {
                responseStatus = AgentStatus.Unknown;
            }

            return responseStatus;
        }

        /// <summary>
        /// Reloads the host server's details with the API that matches HostServerType and copies
        /// them into the agent. The agent is then saved for any type, including types the switch
        /// ignores. Cloud API exceptions are not caught here; VerifyServerOwnershipByServerId
        /// catches the DorrevioException ones.
        /// </summary>
        public void UpdateServerIpAddresses(MachineAgent agent)
        {
            // agent._machine server is not a cloud server, no make the call
            if (string.IsNullOrWhiteSpace(agent.HostServerId))
            {
                return;
            }

            var ticket = LoginTicketDataAccess.GetCurrent();

            // based on the host server type fetch the right data
            switch (agent.HostServerType)
            {
                case HostServerType.LegacyCloudServers:
                    // As in SyncCloudServer, legacy servers use the first base URL and OpenStack
                    // servers the datacenter-specific one.
                    var legacyCloudServer = new LegacyCloudServer(ticket.CloudServersBaseUrls[0].PublicURL);
                    var serverInfo = legacyCloudServer.GetServerDetailsByServerId(agent.HostServerId);
                    PopulateMachineAgent(agent, serverInfo);
                    break;
                case HostServerType.OpenStackServers:
                    var openStackServer = new OpenStackServers(ticket.GetOpenStackServersBaseUrl(agent.Datacenter).PublicURL);
                    var openStackServerInfo = openStackServer.GetServerDetailsByServerId(agent.HostServerId);
                    PopulateMachineAgent(agent, openStackServerInfo);
                    break;
            }

            // The save runs even when neither case matched, so the agent is written back unchanged
            // in that case.
            UpdateMachineAgent(agent);
        }

        public bool UpdateMachineAgent(MachineAgent machineAgent)
        {
            using (new ScopeLog())
            {
                return MachineAgentDataAccess.UpdateAgent(machineAgent);
            }
        }

        /// <summary>
        /// Copies the next-gen server's identity into the agent and joins all its addresses into
        /// one comma list, public ones before private ones. For example, public [a] and private [b,
        /// c] give "a,b,c". An empty Region keeps the current Datacenter.
        /// </summary>
        private static void PopulateMachineAgent(MachineAgent ma, NextGenCloudServer serverInfo)
        {
            try
            {
                ma.HostServerId = serverInfo.ServerId;
                ma.HostServerHostId = serverInfo.HostId;
                ma.MachineName = serverInfo.ServerName;
                if (!String.IsNullOrEmpty(serverInfo.Region))
                {
                    ma.Datacenter = serverInfo.Region;
                }

                IEnumerable<string> ipAddresses = serverInfo.IpAddresses
                    .SelectMany(a => a.@public)
                    .Select(p => p.addr);

                ipAddresses = ipAddresses.Concat(serverInfo.IpAddresses
                    .SelectMany(a => a.@private)
                    .Select(p => p.addr));

                // Aggregate throws on an empty sequence. The catch then leaves
                // HostServerIpAddresses as it was, while the ID, host ID, name and datacenter
                // assigned above keep their new values.
                ma.HostServerIpAddresses = ipAddresses.Aggregate((current, next) => current + "," + next);
            }
            catch (Exception ex)
            {
                log.Error($"problem populating agent {ma.ID}: {ex.Message}");
                log.Debug(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns "0 KB" unless a volume exists for the vault and its metadata lists exactly one
        /// vault with the same GUID; only then is the stored byte count formatted. A non-numeric
        /// VaultSize makes Int64.Parse throw, and GetMachineAgentDetails catches that.
        /// </summary>
        private static string GetVaultSize(string vaultGuid, string region)
        {
            var vaultSize = "0 KB";
            var volMgr = new DorrevioVolumeManager(region);

            var volumeName = volMgr.GetBackupVolume(vaultGuid);

            if (!string.IsNullOrEmpty(volumeName))
            {
                // Validate that volume metadata is in the expected format and that the volume is in the correct DC
                List<CFBackupVaultMetaData> backupVaults = volMgr.GetBackupVaultsInVolume(volumeName);
                // Requiring exactly one entry with this GUID means a volume holding several
                // vaults, or another vault, reports "0 KB" instead of a size.
                if (backupVaults.Count == 1 && backupVaults[0].VaultGuid == vaultGuid)
                {
                    vaultSize = DorrevioUtil.FormatBytes(Int64.Parse(backupVaults[0].VaultSize));
                }
            }
            return vaultSize;
        }

        /// <summary>
        /// A thin ScopeLog wrapper; GetOnlineStatus reaches RSE through this method.
        /// </summary>
        public List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters rseRequestParameters)
        {
            using (new ScopeLog())
            {
                return RSEDataAccess.GetEvents(agentKey, rseRequestParameters);
            }
        }

        private static void PopulateMachineAgent(MachineAgent ma, FirstGenCloudServer serverInfo)
        {
            try
            {
                ma.HostServerId = serverInfo.ServerId;
                ma.HostServerHostId = serverInfo.HostId;
                ma.MachineName = serverInfo.ServerName;
                ma.Datacenter = serverInfo.Region;

                IEnumerable<string> ipAddresses = serverInfo.@public.Select(a => a);
                ipAddresses = ipAddresses.Concat(serverInfo.@private.Select(a => a));

                ma.HostServerIpAddresses = ipAddresses.Aggregate((current, next) => current + "," + next);
            }
            catch (Exception ex)
            {
                DorrevioException.LogException(String.Format("RegisterAgent (Legacy Cloud Server) - ServerId is Null. {0} | {1}", ma.MachineName, ma.CloudAccountId),
                                            ERROR_CODE.UNEXPECTED_END_OF_STREAM, ERROR_SEVERITY.Critical, ex);
            }
        }

        /// <summary>
        /// Uses the container name stored for the vault and falls back to the BackupVolumePrefix
        /// setting joined to the GUID by an underscore, e.g. prefix "bv" and GUID "g1" give
        /// "bv_g1".
        /// </summary>
        public static string GetCFVolumeName(string vaultGuid)
        {
            var cfname = MachineAgentDataAccess.GetContainerName(vaultGuid);
            if (string.IsNullOrEmpty(cfname))
            {
                cfname = AppSetting.Settings[WEBSITE_SETTING.BackupVolumePrefix.ToString()] + "_"+vaultGuid;
            }
            return cfname;
        }

        #region Public properties

        /// <summary>
        /// Set only by the agentKey constructor and used as the target of every RSE call in this
        /// class that does not take an agent key of its own.
        /// </summary>
        private string AgentKey { get; set; }

        #endregion

        /// <summary>
        /// A restore whose sourceDatacenter is given and differs from GetWhereAmI is loaded
        /// remotely. The snapshot ID and source agent then come from that datacenter's backup;
        /// otherwise both come from the local restore. ServiceNet is used only when the source
        /// agent allows it and the two datacenters in the restore match, ignoring case. The restore
        /// is marked Restoring before the agent is told to start.
        /// </summary>
        public void StartRestore2(int restoreId, string encryptedPassword, string sourceDatacenter = null)
        {
            Restore restore = null;
            MachineAgent sourceAgent = null;
            // A null or empty sourceDatacenter counts as local here, unlike StartRestore, where a
            // null value never equals GetWhereAmI.
            if (!string.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI())
            {
                restore = _restore2Manager.GetRestoreRemoteAgent(restoreId);

                // Get the snapshot ID
                var cloudBackup = CloudBackup.GetBackupRemote(restore.BackupId, sourceDatacenter, null);
                restore.SnapShotId = cloudBackup.SnapshotId;

                sourceAgent = cloudBackup.SourceMachine;
            }
            else
            {
                restore = _restore2Manager.GetRestore(restoreId);
                sourceAgent = restore.SourceMachine;
            }

            // ConvertAll casts each item, so any element that is not a RestoreFile throws
            // InvalidCastException.
            var restoredFiles = _restore2Manager.GetRestoreFilesForRestore(restore.ID, Models.BackupsAndRestores.FileEnum.RestoredFile).ConvertAll(i => (RestoreFile)i);
            var excludedFiles = _restore2Manager.GetRestoreFilesForRestore(restore.ID, Models.BackupsAndRestores.FileEnum.ExcludedFile).ConvertAll(i => (RestoreFile)i);

            var useServiceNet = sourceAgent.UseServiceNet
                                && restore.DestinationMachine.Datacenter.Equals(restore.SourceMachine.Datacenter,
                                                                                StringComparison.OrdinalIgnoreCase);

            var useFailoverUri = restore.DestinationMachine.UseFailoverUri;

            var configManager = new ConfigurationManager(_authorizationManager);
            var backupConfig = configManager.GetVolumes(sourceAgent, useServiceNet, useFailoverUri);

            // Only the first volume from GetVolumes is sent, with the caller's encrypted password
            // placed on it.
            backupConfig[0].Password = encryptedPassword;

            _restore2Manager.UpdateRestoreState(restore.ID, RestoreState.Restoring);

            // Issue restore notification on a new thread
            ThreadPool.QueueUserWorkItem(delegate { BillingManager.RaiseLicenseBillingEvent(restore.DestinationMachine, BillingEventTriggers.restore, null); });

            RSEDataAccess.NotifyStartRestore(AgentKey, restore, backupConfig[0], restoredFiles, excludedFiles);
        }

        /// <summary>
        /// Run when an agent starts up. All six lists are read before anything changes. Running and
        /// queued backups are sent to the agent again. Running restores are closed as Aborted, and
        /// running and queued cleanups are recorded as Error reports. Queued restores are started
        /// again through Restore2Manager. An unknown key gives a null agent, and the first agent.ID
        /// read throws.
        /// </summary>
        public void StartupAgent(string agentKey)
        {
            // StartBackup sends to the instance's AgentKey, so the backups are restarted through
            // this key-bound instance rather than through this one.
            var agentManager = new AgentManager(agentKey);
            var backupManager = new BackupManager(_authorizationManager);
            var restoreManager = new RestoreManager();
            var restore2Manager = new Restore2Manager(new Restore2DataAccess());
            var cleanupManager = new CleanupManager(new CleanupDataAccess(new AuthorizationDataAccess()), _machineAgentDataAccess, _authorizationManager);

            // get the agent
            var agent = GetMachineAgent(agentKey);

            //Check for active backups on agent
            var runningBackups = backupManager.GetRunningBackups(agent.ID);

            // Check for active restores on agent
            List<Restore> activeRestores = restore2Manager.GetRunningRestores(agent.ID);

            // Check for active cleanups on agent
            List<CleanupReport> runningCleanups = cleanupManager.GetRunningCleanups(agent.ID);

            // Check for queued backups on agent
            var queuedBackups = backupManager.GetQueuedBackups(agent.ID);

            // Check for queued restores on agent
            List<Restore> queuedRestores = restore2Manager.GetQueuedRestores(agent.ID);

            // Check for queued cleanups on agent
            List<CleanupReport> queuedCleanups = cleanupManager.GetQueuedCleanups(agent.ID);


            // start all running backups again
            foreach (var currentRunningBackup in runningBackups)
            {
                agentManager.StartBackup(currentRunningBackup.ID);
            }

            // start all running restores again
            foreach (var runningRestore in activeRestores)
            {
                // The report ends the restore at once with zero counts and ReasonCode OK; only
                // CurrentState and Diagnostics record that the agent restarted.
                var restoreReport = new RestoreReport()
                                        {
                                            NumBytesRestored = 0,
                                            NumFilesRestored = 0,
                                            RestoreId = runningRestore.ID,
                                            CurrentState = RestoreState.Aborted,
                                            StartedTime = DateTime.UtcNow,
                                            EndedTime = DateTime.UtcNow,
                                            LUD = DateTime.UtcNow,
                                            SourceMachine = runningRestore.SourceMachine,
                                            DestinationMachine = runningRestore.DestinationMachine,
                                            ReasonCode = AgentErrorCode.OK,
                                            NumErrors = 0,
                                            Diagnostics = "Agent restarted while restore was in progress"
                                        };

                // CompleteRestore receives both the synthetic report and the stored restore it
                // closes.
                restoreManager.CompleteRestore(restoreReport, runningRestore);
            }

            // start all running cleanups again
            foreach (var runningCleanup in runningCleanups)
            {
                // The cleanup is not run again: a report in Error state with zero byte counts and
                // equal start and end times is added instead.
                var cleanupReport = new CleanupReport()
                {
                    CleanupReportId = runningCleanup.CleanupReportId,
                    CleanupState = CleanupReport.CleanupStates.Error,
                    Reason = "Agent restarted while cleanup was in progress.",
                    FileBytesAfter = 0,
                    FileBytesBefore = 0,
                    SourceMachine = runningCleanup.SourceMachine,
                    StartedTime = DateTime.UtcNow,
                    EndedTime = DateTime.UtcNow
                };

                cleanupManager.AddCleanupReport(cleanupReport);
            }

            // start all running backups again
            foreach (var currentQueuedBackup in queuedBackups)
            {
                agentManager.StartBackup(currentQueuedBackup.ID);
            }

            // start all running restores again
            foreach (var queuedRestore in queuedRestores)
            {
                // Queued restores keep their stored encrypted password and source datacenter, so
                // each restarts with the settings it was queued with.
                restore2Manager.StartRestore(queuedRestore.ID, queuedRestore.EncryptedPassword, queuedRestore.SourceDatacenter);
            }

            // start all running cleanups again
            foreach (var queuedCleanup in queuedCleanups)
            {
                // Queued cleanups are closed the same way as running ones, but with a reason that
                // says they were still queued.
                var cleanupReport = new CleanupReport()
                {
                    CleanupReportId = queuedCleanup.CleanupReportId,
                    CleanupState = CleanupReport.CleanupStates.Error,
                    Reason = "Agent restarted while cleanup was queued.",
                    FileBytesAfter = 0,
                    FileBytesBefore = 0,
                    SourceMachine = queuedCleanup.SourceMachine,
                    StartedTime = DateTime.UtcNow,
                    EndedTime = DateTime.UtcNow
                };

                cleanupManager.AddCleanupReport(cleanupReport);
            }
        }

        /// <summary>
        /// This overload always makes an RSE call for the online status, and it sets VaultSize to
        /// "0", not the "0 KB" that GetVaultSize returns. A missing agent logs a warning and
        /// returns null.
        /// </summary>
        public MachineAgent GetMachineAgent(int machineAgentID)
        {
            using (new ScopeLog())
            {
                var machineAgent = GetMachineAgentById(machineAgentID);
                if (machineAgent != null)
                {
                    machineAgent.Status = GetOnlineStatus(machineAgent).ToString();
                    machineAgent.VaultSize = "0";
                    return machineAgent;
                }
                DorrevioException.LogException("Unauthorized", ERROR_CODE.HTTP_STATUS_UNAUTHORIZED, Notification.ErrorLevel.WARNING,
                            new DorrevioNullObjectReferenceException("The _machine you are trying to access does not exist."));
                return null;

            }
        }

        /// <summary>
        /// No status or vault details are added; the record comes back exactly as loaded.
        /// </summary>
        public MachineAgent GetMachineAgentById(int machineAgentId)
        {
            using (new ScopeLog())
            {
                return MachineAgentDataAccess.GetMachineAgentByMachineId(machineAgentId);
            }
        }

        /// <summary>
        /// Provisions a new vault volume under a fresh GUID in StorageLocation, or in Datacenter
        /// when no StorageLocation is set. Only if that succeeds is the agent saved with the new
        /// vault, container name and IsEncrypted false; its existing snapshots are then purged and
        /// its contacts emailed. Purge errors propagate, while notification errors are only logged.
        /// Addresses are de-duplicated in lower case, so "A@x" and "a@x" send one mail.
        /// </summary>
        public void UpdateBackupDatabase(MachineAgent agent)
        {
            var vaultGuid = Guid.NewGuid().ToString();
            var dataCenter = agent.StorageLocation == null ? agent.Datacenter : agent.StorageLocation.ToString();

            if (ProvisionBackupDatabase(vaultGuid, dataCenter))
            {
                agent.VaultGuid = vaultGuid;
                agent.ContainerName = GetCFVolumeName(vaultGuid);
                agent.IsEncrypted = false;
                UpdateMachineAgent(agent);

                new AgentManager(agent.AgentKey);

                var backupManager = new BackupManager(_authorizationManager);
                List<int> snapshotIds = backupManager.GetMachineSnapshots(agent.ID);

                if (snapshotIds.Count > 0)
                {
                    int[] arrIds = snapshotIds.ToArray();
                    var cleanupManager = new CleanupManager(new CleanupDataAccess(new AuthorizationDataAccess()), _machineAgentDataAccess, _authorizationManager);
                    cleanupManager.PurgeSnapshots(agent.ID, arrIds);
                    try
                    {
                        var backupConfigurationManager = new BackupConfigurationManager(_authorizationManager);
                        List<BackupConfigurationDetails> backupConfigs =
                        backupConfigurationManager.GetBackupConfigurationsForMachineAgent(agent.ID);

                        var emailAddresses = new List<string>();
                        foreach (var config in backupConfigs)
                        {
                            if (!string.IsNullOrEmpty(config.NotificationPreferences.EmailAddress) &&
                                !emailAddresses.Contains(config.NotificationPreferences.EmailAddress.ToLower()))
                            {
                                emailAddresses.Add(config.NotificationPreferences.EmailAddress.ToLower());
                            }
                        }

                        NotificationManager.NotifyBackupVaultRecreated(emailAddresses, agent, NotificationChannel.Default);
                    }
                    catch (Exception ex)
                    {
                        DorrevioException.LogException("Could not notify user that their vault was recreated", ERROR_CODE.EVENT_NOTIFICATION_ERROR, ErrorLevel.ERROR, ex);
                    }
                }
            }
        }

        /// <summary>
        /// The result is the AddBackupVolume result; UpdateBackupDatabase treats false as "leave
        /// the agent unchanged".
        /// </summary>
        public static bool ProvisionBackupDatabase(string vaultGuid, string region)
        {
            var volmanager = new DorrevioVolumeManager(region);
            return volmanager.AddBackupVolume(vaultGuid);
        }

        /// <summary>
        /// Sends the change to AgentKey, so it needs the agentKey constructor; callers elsewhere in
        /// this class build a key-bound instance for this.
        /// </summary>
        public void NotifyConfigurationChanged()
        {
            using (new ScopeLog())
            {
                RSEDataAccess.NotifyConfigurationChanged(AgentKey);
            }
        }

        /// <summary>
        /// Includes the live online status but skips the vault size and the last-backup time.
        /// </summary>
        public MachineAgent GetMachineAgent(string agentKey)
        {
            return GetMachineAgent(agentKey, true, false);
        }

        /// <summary>
        /// The backup is marked starting before the RSE call, and the state stays starting even
        /// when the notification returns false.
        /// </summary>
        public bool StartBackup(int backupId)
        {
            using (new ScopeLog())
            {
                var backupManager = new BackupManager(_authorizationManager);
                backupManager.UpdateBackupState(backupId, Backup.BackupState.starting);
                return RSEDataAccess.NotifyStartBackup(AgentKey, backupId);
            }
        }

        /// <summary>
        /// Validates the agent and creates its vault if needed. A newly created vault is announced
        /// to the agent as a configuration change. The first configured volume's primary and
        /// failover URIs are then copied into the request before it is sent. Validation failures
        /// throw ValidationException, because all properties are validated.
        /// </summary>
        public string EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword)
        {
            using (new ScopeLog())
            {
                Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent, null, null), true);
                var configManager = new ConfigurationManager(_authorizationManager);
                if (configManager.CreateVaultIfDoesntExist(machineAgent))
                {
                    // notify the agent
                    var agentManager = new AgentManager(machineAgent.AgentKey);
                    agentManager.NotifyConfigurationChanged();
                }

                var configurationFile = configManager.GetConfigurationFile(machineAgent.AgentKey);

                // Set the volume URIs
                createVolumePassword.VolumeUri = configurationFile.Volumes[0].Uri;
                createVolumePassword.VolumeFailoverUri = configurationFile.Volumes[0].FailoverUri;

                return RSEDataAccess.NotifyEnableVolumeEncryption(machineAgent.AgentKey, createVolumePassword);
            }
        }

        /// <summary>
        /// Only notifies the agent; the backup's stored state is not changed here.
        /// </summary>
        public bool StopBackup(int backupId)
        {
            new BackupManager(_authorizationManager);
            return RSEDataAccess.NotifyStopBackup(AgentKey, backupId);
        }

        /// <summary>
        /// Gives the agent a new GUID as its plain key and stores the salted SHA hash of it.
        /// ServiceNet is decided by the storage URL check for every flavor except Agent_Ftp.
        /// Privileged tickets get a default datacenter and ServiceNet off. RSE is notified only
        /// when registration returns an agent.
        /// </summary>
        public static MachineAgent Register(MachineAgent machineAgent)
        {
            Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent, null, null), true);
            var uniqueId = Guid.NewGuid().ToString();
            var machineAgentSalt = AppSetting.Settings[WEBSITE_SETTING.MachineAgentKeySalt.ToString()];
            var hashedKey = Hashing.SHAHash(uniqueId, machineAgentSalt);
            machineAgent.HashedAgentKey = hashedKey;
            machineAgent.AgentKey = uniqueId;
            if (machineAgent.Flavor != Flavor.Agent_Ftp)
            {
                machineAgent.UseServiceNet = IsServiceNetAvailableForCurrentUser(machineAgent.Datacenter);
            }

            machineAgent.VaultGuid = String.Empty;

            if (LoginTicketManager.GetActiveLoginTicket().IsPrivilegedUser)
            {
                if (string.IsNullOrEmpty(machineAgent.Datacenter))
                {
                    machineAgent.Datacenter = DorrevioUtil.GetDataCenterOfAPIInstance() == null ? string.Empty :
                        DorrevioUtil.GetDataCenterOfAPIInstance().ToString();
                }

                machineAgent.UseServiceNet = false;
            }

            // Enum.Parse ignores case here but throws ArgumentException for an empty or unknown
            // datacenter name, so such an agent is never saved.
            machineAgent.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation),machineAgent.Datacenter, true);

            machineAgent = MachineAgentDataAccess.RegisterAgent(machineAgent);

            if (machineAgent != null)
            {
                RSEDataAccess.NotifyAgentRegistered(machineAgent);
            }

            return machineAgent;
        }

        /// <summary>
        /// Only a successful confirmation marks the agent encrypted, saves the settings and sends a
        /// configuration change; the confirmation is forwarded to RSE either way.
        /// </summary>
        public void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
        {
            using (new ScopeLog())
            {
                Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent, null, null), true);
                if (agentConfirmation.Succeeded)
                {
                    machineAgent.IsEncrypted = true;
                    MachineAgentDataAccess.SetEncryptionSettings(machineAgent);
                    var agentManager = new AgentManager(machineAgent.AgentKey);
                    agentManager.NotifyConfigurationChanged();
                }

                RSEDataAccess.NotifyVolumeEncryptionEnabled(machineAgent.AgentKey, agentConfirmation);
            }
        }

        /// <summary>
        /// Same URI filling as EnableVolumeEncryption, but it does not create the vault and does
        /// not announce a configuration change.
        /// </summary>
        public string ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword)
        {
            using (new ScopeLog())
            {
                Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent, null, null), true);

                var configManager = new ConfigurationManager(_authorizationManager);
                var configurationFile = configManager.GetConfigurationFile(machineAgent.AgentKey);

                // Set the volume URIs
                changeVolumePassword.VolumeUri = configurationFile.Volumes[0].Uri;
                changeVolumePassword.VolumeFailoverUri = configurationFile.Volumes[0].FailoverUri;

                return RSEDataAccess.NotifyChangeVolumePassword(machineAgent.AgentKey, changeVolumePassword);
            }
        }

        /// <summary>
        /// Validates the agent and forwards the confirmation to RSE; no record is changed.
        /// </summary>
        public void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
        {
            using (new ScopeLog())
            {
                Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent, null, null), true);
                RSEDataAccess.NotifyVolumePasswordChanged(machineAgent.AgentKey, agentConfirmation);
            }
        }

        /// <summary>
        /// Requests every extra, so this lookup makes the RSE status call, the volume lookup and
        /// the configuration query; an unknown server ID gives null.
        /// </summary>
        public MachineAgent GetMachineAgentByServerId(string hostServerId)
        {
            var machineAgent = MachineAgentDataAccess.GetMachineAgentByServerId(hostServerId);

            return GetMachineAgentDetails(machineAgent,true,true,true);
        }

        /// <summary>
        /// With (int, bool) arguments this overload is chosen over the one-argument form, so
        /// callers get the vault size but no RSE status unless they ask for it.
        /// </summary>
        public MachineAgent GetMachineAgent(int machineAgentID, bool getVaultSize, bool getOnlineStatus = false, bool getLastSuccessfulBackup = false)
        {
            using (new ScopeLog())
            {
                var machineAgent = GetMachineAgentById(machineAgentID);
                return GetMachineAgentDetails(machineAgent, getVaultSize, getOnlineStatus, getLastSuccessfulBackup);
            }
        }

        /// <summary>
        /// A prepared_restore skips the lookup. Otherwise the restore is loaded remotely whenever
        /// sourceDatacenter differs from GetWhereAmI, including when it is null. The remaining
        /// steps match StartRestore2, using RestoreManager in place of Restore2Manager.
        /// </summary>
        public void StartRestore(int restoreId, string encryptedPassword, string sourceDatacenter, Restore prepared_restore=null)
        {
            var restoreManager = new RestoreManager();

            // Get Restore entity
            Restore restore = null;

            // The prepared restore is used when restoring directly to filesystem
            if (prepared_restore != null)
            {
                restore = prepared_restore;
            }
            else
            {
                restore = restoreManager.GetRestore(restoreId, sourceDatacenter != DorrevioUtil.GetWhereAmI());
            }

            // Get machine agent being restored from
            MachineAgent machineBeingRestored = restore.SourceMachine;

            // Get restore file list
            List<RestoreFile> restoredFiles = restoreManager.GetRestoreFilesForRestore(restore.ID, Models.Restores.FileEnum.RestoredFile);

            // Get Excluded files for restore
            List<RestoreFile> excludedFiles = restoreManager.GetRestoreFilesForRestore(restore.ID, Models.Restores.FileEnum.ExcludedFile);

            var useServiceNet = machineBeingRestored.UseServiceNet
                                && restore.DestinationMachine.Datacenter.Equals(restore.SourceMachine.Datacenter,
                                                                                StringComparison.OrdinalIgnoreCase);

            var useFailoverUri = restore.DestinationMachine.UseFailoverUri;
            // Get Connection details for storage account

            var configManager = new ConfigurationManager(_authorizationManager);
            var backupConfig = configManager.GetVolumes(machineBeingRestored, useServiceNet, useFailoverUri);
			
            // As in StartRestore2, only the first volume is sent, with the caller's password.
            backupConfig[0].Password = encryptedPassword;

            // Restore state as agent has accepted start restore request - given 
            restoreManager.UpdateRestoreState(restore.ID, RestoreState.Restoring);            
            
            // Issue restore notification on a new thread
            ThreadPool.QueueUserWorkItem(delegate { BillingManager.RaiseLicenseBillingEvent(restore.DestinationMachine, BillingEventTriggers.restore, null); });

            // send RSE event
            RSEDataAccess.NotifyStartRestore(AgentKey, restore, backupConfig[0], restoredFiles, excludedFiles);
        }

        /// <summary>
        /// The stop is sent to the agent first. The restore's source datacenter is then looked up,
        /// the restore is loaded locally or remotely to match, and it is marked Aborting.
        /// </summary>
        public void StopRestore(int restoreId)
        {
            RSEDataAccess.NotifyStopRestore(AgentKey, restoreId);
            var restoreManager = new RestoreManager();
            var sourceDatacenter = restoreManager.GetRestoreSourceDatacenter(restoreId);
            var restore = restoreManager.GetRestore(restoreId, sourceDatacenter != DorrevioUtil.GetWhereAmI());
            restoreManager.UpdateRestoreState(restore.ID, RestoreState.Aborting);
        }

        public string BrowseFolder(string parentFolderPath)
        {
            // Forwards the folder path unchanged to the agent, and the agent's reply is returned
            // as given.
            return RSEDataAccess.NotifyBrowseFolder(AgentKey, parentFolderPath);
        }

        /// <summary>
        /// Builds a unique object path of the form "{upload location}/AgentLogs/{guid}.gz" and
        /// signs a PUT URL for it. It sends that URL to the agent and records the request under the
        /// ID RSE returns. The stored FileName is the unsigned URI, so later GET links can be
        /// signed again.
        /// </summary>
        public string RequestLogs()
        {
            using (new ScopeLog())
            {
                string logFileUploadLocation = AppSetting.Settings[WEBSITE_SETTING.AgentLogFileUploadPath.ToString()];
                var uri = new Uri(string.Format("{0}/AgentLogs/{1}.gz", logFileUploadLocation, Guid.NewGuid().ToString()));
                Uri urlWarmForPutOperation = GetLogFileTempUrl(uri, "PUT");

                string logRequestId = RSEDataAccess.NotifyRequestLogs(AgentKey, urlWarmForPutOperation.OriginalString);
                MachineAgent machineAgent = GetMachineAgent(AgentKey);

                MachineAgentDataAccess.CreateLogUploadRequest(new LogFile
                {
                    MachineAgentId = machineAgent.ID,
                    FileName = uri.AbsoluteUri,
                    CurrentState = AgentLogUploadState.Requested,
                    RequestId = logRequestId
                });
                return logRequestId;
            }
        }

        /// <summary>
        /// Only InProgress and Completed update the stored request and notify RSE; any other state
        /// is ignored, although the agent and log record are still loaded.
        /// </summary>
        public void UpdateLogUploadState(string logRequestId, AgentLogUploadState newState)
        {
            using (new ScopeLog())
            {
                MachineAgent machineAgent = GetMachineAgent(AgentKey);
                LogFile logFile = MachineAgentDataAccess.GetAgentLogFile(machineAgent.ID, logRequestId);
                switch (newState)
                {
                    case AgentLogUploadState.InProgress:
                        {
                            logFile.CurrentState = AgentLogUploadState.InProgress;
                            MachineAgentDataAccess.UpdateLogUploadRequest(logFile);
                            RSEDataAccess.NotifyLogUploadStarted(AgentKey, logRequestId, machineAgent.ID);
                            break;
                        }
                    case AgentLogUploadState.Completed:
                        {
                            logFile.CurrentState = AgentLogUploadState.Completed;
                            MachineAgentDataAccess.UpdateLogUploadRequest(logFile);
                            RSEDataAccess.NotifyLogUploadFinished(AgentKey, logRequestId, machineAgent.ID);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Each file gets a fresh GET link signed at call time, so the links expire ten minutes
        /// after this call.
        /// </summary>
        public List<LogFile> GetLogFilesList()
        {
            List<LogFile> logFiles = MachineAgentDataAccess.GetAgentLogs(GetMachineAgent(AgentKey).ID);
            foreach (LogFile file in logFiles)
            {
                file.TempUrl = GetLogFileTempUrl(new Uri(file.FileName), "GET").AbsoluteUri;
            }
            return logFiles;
        }

        public LogFile GetLogFile(string logRequestId)
        {
            using (new ScopeLog())
            {
                LogFile logFile = MachineAgentDataAccess.GetAgentLogFile(GetMachineAgent(AgentKey).ID, logRequestId);
                logFile.TempUrl = GetLogFileTempUrl(new Uri(logFile.FileName), "GET").AbsoluteUri;
                return logFile;
            }
        }

        /// <summary>
        /// The expiry is now plus ten minutes in Unix seconds; for example, a current time of
        /// 1,000,000 seconds after the epoch gives 1,000,600. The signing key is decrypted from
        /// settings, using the MachineAgentKeySalt setting as the key.
        /// </summary>
        private Uri GetLogFileTempUrl(Uri FilePath, string HttpMethod)
        {
            using (new ScopeLog())
            {
                long expires = (long)(DateTime.UtcNow.AddMinutes(10) - new DateTime(1970, 1, 1)).TotalSeconds;
                string logFileUploadAccessKey =
                    Crypto.Decrypt(AppSetting.Settings[WEBSITE_SETTING.AgentLogFileUploadAccessKey.ToString()],
                                   AppSetting.Settings[WEBSITE_SETTING.MachineAgentKeySalt.ToString()]);
                return new Uri(CloudFiles.CreateTempUrl(HttpMethod, FilePath, expires, logFileUploadAccessKey));
            }
        }

        /// <summary>
        /// The agent itself checks the password against the given volume URIs; the reply string is
        /// returned as received.
        /// </summary>
        public string VerifyVolumePassword(string encryptedPassword, string volumeUri, string volumeFailoverUri)
        {
            return RSEDataAccess.NotifyVerifyVolumePassword(AgentKey, encryptedPassword, volumeUri, volumeFailoverUri);
        }

        /// <summary>
        /// A source agent from another datacenter is used as passed. A local one is reloaded
        /// through its backup configuration's source machine. The browsing agent is the one behind
        /// AgentKey. ServiceNet is used only when the source allows it and both agents share a
        /// datacenter, ignoring case.
        /// </summary>
        public string BrowseBackup(int backupConfigurationId, int snapshotId, string parentFolderPath, string encryptedPassword, MachineAgent sourceAgent)
        {
            using (new ScopeLog())
            {
                // get the source agent
                var backupConfigurationManager = new BackupConfigurationManager(_authorizationManager);
                MachineAgent machineAgent = null;


                var localDatacenter = DorrevioUtil.GetWhereAmI();
                if (sourceAgent.Datacenter != localDatacenter)
                {
                    machineAgent = sourceAgent;
                }
                else
                {
                    var config = backupConfigurationManager.GetBackupConfiguration(backupConfigurationId, sourceAgent.Datacenter);
                    machineAgent = GetMachineAgent(config.Config.SourceMachine.ID);
                }

                // get the agent performing the operation
                var destinationAgent = GetMachineAgent(AgentKey);

                var useServiceNet = machineAgent.UseServiceNet
                                    && destinationAgent.Datacenter.Equals(machineAgent.Datacenter,
                                                                          StringComparison.OrdinalIgnoreCase);

                var useFailoverUri = destinationAgent.UseFailoverUri;

                // Get Volumes from agent
                
                var configManager = new ConfigurationManager(_authorizationManager);
                var backupConfig = configManager.GetVolumes(machineAgent, useServiceNet, useFailoverUri);

                // Only the first volume is sent, with the caller's encrypted password.
                backupConfig[0].Password = encryptedPassword;

                return RSEDataAccess.NotifyBrowseBackup(AgentKey, parentFolderPath, backupConfigurationId, snapshotId, backupConfig[0]);
            }
        }

        public List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParameters)
        {
            return RSEDataAccess.GetAllEventsForUser(rseRequestParameters);
        }

        /// <summary>
        /// Deletes each of the agent's backup configurations before the agent record itself; a null
        /// agent returns false and changes nothing.
        /// </summary>
        public bool DeleteAgent(MachineAgent agent)
        {
            if (agent != null)
            {
                var backupConfigurationManager = new BackupConfigurationManager(_authorizationManager);
                foreach (BackupConfigurationDetails config in backupConfigurationManager.GetBackupConfigurationsForMachineAgent(agent.ID))
                {
                    backupConfigurationManager.DeleteBackupConfiguration(config.Config.ID);
                }

                MachineAgentDataAccess.DeleteMachineAgent(agent);
                return true;
            }
            return false;
        }

        /// <summary>
        /// this call notifies the agent to shutdown itself.
        /// </summary>
        /// <param name="agent"></param>
        public void ShutdownAgent(MachineAgent agent)
        {
            // Uses the passed agent's own key, so it works on an instance built with either
            // constructor.
            RSEDataAccess.NotifyShutdown(agent.AgentKey, agent.ID);
        }

        /// <summary>
        /// Event types are matched exactly and case-sensitively. "MIGRATE" applies the first-gen to
        /// next-gen property update with the optional IDs. "DELETE" obscures the agent key of the
        /// server's agent. Any other type is only logged.
        /// </summary>
        public void UpdateServer(string serverId, string eventType,
                                string optionalNextGenId = "", string optionalPublicIp = "", string optionalTenantId = "")
        {
            log.Debug("Processing " + eventType + " event for server " + serverId);

            using (new ScopeLog())
            {
                //check for 1st GEN to 2nd GEN migration
                if (eventType == "MIGRATE")
                {
                    log.Info($"Applying nextgen migration for server {serverId} ({eventType} event received)");
                    MachineAgentDataAccess.UpdateServerPropertiesFG2NGMigration(serverId, optionalNextGenId,
                                                                                optionalPublicIp, optionalTenantId);
                }

                if ("DELETE" == eventType)
                {
                    log.Info($"Deactivating server {serverId} ({eventType} event received)");
                    MachineAgentDataAccess.ObscureAgentKey(serverId);
                }
            }
        }

        /// <summary>
        /// Rejects IDs of zero or less, and agents that are missing or deleted, by throwing the
        /// exception LogException returns. Otherwise it stores the flag through the injected
        /// data-access instance and tells the agent, by its own key, that its configuration
        /// changed.
        /// </summary>
        public void UpdateActive(int machineAgentId, bool isActive)
        {
            // check machineAgentId
            if (machineAgentId <= 0)
            {
                throw DorrevioException.LogException("Invalid machineAgentId supplied when toggling active state.", ERROR_CODE.INVALID_FIELD_VALUE,
                   ErrorLevel.WARNING, null);
            }

            // check we got a valid machine agent
            var machineAgent = MachineAgentDataAccess.GetMachineAgentByMachineId(machineAgentId);
            if (machineAgent == null || (machineAgent != null && machineAgent.IsDeleted))
            {
                throw DorrevioException.LogException("Cannot update active status because machine agent could not be found or has been deleted.", ERROR_CODE.HTTP_STATUS_UNAUTHORIZED,
                    ErrorLevel.WARNING, new DorrevioDirectObjectReferenceException());
            }

            _machineAgentDataAccess.UpdateActive(machineAgentId, isActive);
            RSEDataAccess.NotifyConfigurationChanged(machineAgent.AgentKey);
        }

        /// <summary>
        /// Takes the second dot-separated part of the storage URL for the datacenter. The result is
        /// true if that part and the datacenter share their first three letters, ignoring case, or
        /// if that part contains the datacenter name. For example, part "abc1" and datacenter "ABC"
        /// match. A URL with no dot, or a part shorter than three characters with a datacenter of
        /// three or more, throws.
        /// </summary>
        private static bool IsServiceNetAvailableForCurrentUser(string dcLocation)
        {
            if (string.IsNullOrEmpty(dcLocation))
            {
                return false;
            }

            var currentUserStorageLocation = false;

            var storageUrl = LoginTicketManager.GetActiveLoginTicket().GetCloudFilesStorageUrl(dcLocation);
            if (storageUrl == null)
            {
                return false;
            }

            var locationFromUrl = storageUrl.PublicURL.Split('.')[1];
            if (dcLocation.Length >= 3 && locationFromUrl.Substring(0, 3).ToLowerInvariant() == dcLocation.Substring(0, 3).ToLowerInvariant())
            {
                currentUserStorageLocation = true;
            }
            if (locationFromUrl.ToLowerInvariant().Contains(dcLocation.ToLowerInvariant()))
            {
                currentUserStorageLocation = true;
            }

            return currentUserStorageLocation;
        }

        /// <summary>
        /// Lists every server in the agent's datacenter and searches the supplied addresses in a
        /// fixed order: public IPv4, public IPv6, private IPv4, private IPv6, then isolated-network
        /// IPv4 and IPv6. The first match copies that server's details into the agent and returns
        /// true. Public and isolated matches also set PublicIPAddress, while private matches leave
        /// it as it was. Matching ignores case.
        /// </summary>
        private static bool VerifyServerOwnerShipWithOpenStackServers(IpAddresses ip, MachineAgent ma)
        {
            var ticket = LoginTicketDataAccess.GetCurrent();

            var openStackServer = new OpenStackServers(ticket.GetOpenStackServersBaseUrl(ma.Datacenter).PublicURL);
            var servers = openStackServer.GetServersInformation();

            // A null server list counts as failed ownership, the same as no address matching.
            if (servers == null)
            {
                // couldn't find server... ownership verification failed
                return false;
            }

            // verify if public ipv4 addresses belong to this account
            foreach (var ipAddress in ip.Ipv4)
            {
                foreach (var server in servers)
                {
                    foreach (var addresses in server.IpAddresses)
                    {
                        if (addresses.@public != null)
                        {
                            foreach (var publicIp in addresses.@public)
                            {
                                if (publicIp.addr.ToLowerInvariant().Equals(ipAddress.ToLowerInvariant()))
                                {
                                    ma.PublicIPAddress = ipAddress.ToLowerInvariant();
                                    PopulateMachineAgent(ma, server);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // verify if public ipv6 addresses belong to this account
            foreach (var ipAddress in ip.Ipv6)
            {
                foreach (var server in servers)
                {
                    foreach (var addresses in server.IpAddresses)
                    {
                        if (addresses.@public != null)
                        {
                            foreach (var publicIp in addresses.@public)
                            {
                                if (publicIp.addr.ToLowerInvariant().Equals(ipAddress.ToLowerInvariant()))
                                {
                                    ma.PublicIPAddress = ipAddress.ToLowerInvariant();
                                    PopulateMachineAgent(ma, server);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // verify if private ipv4 addresses belong to this account
            foreach (var ipAddress in ip.Ipv4)
            {
                foreach (var server in servers)
                {
                    foreach (var addresses in server.IpAddresses)
                    {
                        if (addresses.@private != null)
                        {
                            foreach (var privateIp in addresses.@private)
                            {
                                if (privateIp.addr.ToLowerInvariant().Equals(ipAddress.ToLowerInvariant()))
                                {
                                    // no need to update server public IP address, jst get the other information
                                    PopulateMachineAgent(ma, server);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // verify if private ipv6 addresses belong to this account
            foreach (var ipAddress in ip.Ipv6)
            {
                foreach (var server in servers)
                {
                    foreach (var addresses in server.IpAddresses)
                    {
                        if (addresses.@private != null)
                        {
                            foreach (var privateIp in addresses.@private)
                            {
                                if (privateIp.addr.ToLowerInvariant().Equals(ipAddress.ToLowerInvariant()))
                                {
                                    // no need to update server public IP address, jst get the other information
                                    PopulateMachineAgent(ma, server);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // verify if public ipv4 addresses from isolated networks belong to this account
            foreach (var ipAddress in ip.Ipv4)
            {
                foreach (var server in servers)
                {
                    foreach (var addresses in server.IpAddresses)
                    {
                        if (addresses.isloatedNetworksIp != null)
                        {
                            foreach (var privateIp in addresses.isloatedNetworksIp)
                            {
                                if (privateIp.addr.ToLowerInvariant().Equals(ipAddress.ToLowerInvariant()))
                                {
                                    ma.PublicIPAddress = ipAddress.ToLowerInvariant();
                                    PopulateMachineAgent(ma, server);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // verify if public ipv6 addresses from isolated networks belong to this account
            foreach (var ipAddress in ip.Ipv6)
            {
                foreach (var server in servers)
                {
                    foreach (var addresses in server.IpAddresses)
                    {
                        if (addresses.isloatedNetworksIp != null)
                        {
                            foreach (var publicIp in addresses.isloatedNetworksIp)
                            {
                                if (publicIp.addr.ToLowerInvariant().Equals(ipAddress.ToLowerInvariant()))
                                {
                                    ma.PublicIPAddress = ipAddress.ToLowerInvariant();
                                    PopulateMachineAgent(ma, server);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resets HostServerType to None before any check, so every early return leaves it None.
        /// PublicIPAddress becomes the first IPv4 address, or else the first IPv6 one, in lower
        /// case. A null ip, a privileged ticket, or the Docker and FTP flavors return true without
        /// a server lookup. Only an OpenStack match sets OpenStackServers.
        /// </summary>
        public static bool VerifyServerOwnership(IpAddresses ip, MachineAgent ma)
        {
            ma.HostServerType = HostServerType.None;
            // host id not supplied
            if (ip == null)
            {
                return true;
            }

            // public all agent installed without a server
            ma.PublicIPAddress = (ip.Ipv4?.FirstOrDefault() ?? ip.Ipv6?.FirstOrDefault())?.ToLowerInvariant();

            if (LoginTicketManager.GetActiveLoginTicket().IsPrivilegedUser
                || ma.Flavor == Flavor.Agent_Docker
                || ma.Flavor == Flavor.Agent_Ftp)
            {
                return true;
            }

            if (VerifyServerOwnerShipWithOpenStackServers(ip, ma))
            {
                ma.HostServerType = HostServerType.OpenStackServers;
                return true;
            }
            
            // Verification filed
            return false;
        }

        /// <summary>
        /// Passes the query through unchanged, with no status or vault details added.
        /// </summary>
        public static List<MachineAgent> GetMachineAgentsWithConfigurations()
        {
            return MachineAgentDataAccess.GetMachineAgentsWithConfigurations();
        }

        /// <summary>
        /// Both IDs must belong to the current ticket's cloud account. The destination's vault size
        /// must be exactly "0 KB", the value GetVaultSize returns when it finds no matching vault.
        /// A formatted size or the error placeholder makes it return false without migrating.
        /// </summary>
        public bool MigrateMachineVault(int srcMachineId, int dstMachineId)
        {
            using (new ScopeLog())
            {
                //validate that the src and dst ids sent are agents on the project before migrating.
                List<MachineAgent> projAgentList = MachineAgentDataAccess.GetMachineAgentsForProject(LoginTicketDataAccess.GetCurrent().CloudAccountId);

                if (projAgentList.Find(x => x.ID == srcMachineId) == null
                    || projAgentList.Find(x => x.ID == dstMachineId) == null)
                {
                    return false;
                }

                //validate that the new agent doesnt already have a backup vault with at least 1 snap.
                MachineAgent dstAgent = GetMachineAgent(dstMachineId, true);
                if (!"0 KB".Equals(dstAgent.VaultSize))
                {
                    return false;
                }

                MachineAgentDataAccess.MigrateMachineVault(srcMachineId, dstMachineId);
                return true;
            }
        }

        /// <summary>
        /// An empty or null name gives Agent_8. Other names are parsed ignoring case, and parse
        /// failures are logged and give -1. Enum.Parse also accepts numeric text, so "7" gives 7
        /// even when no flavor has that value.
        /// </summary>
        public int GetAgentFlavor(string flavorName)
        {
            try
            {
                if (!string.IsNullOrEmpty(flavorName))
                {
                    return (int)Enum.Parse(typeof(Flavor), flavorName, true);
                }
                else
                {
                    return (int)Flavor.Agent_8;
                }
            }
            catch (Exception ex)
            {
                DorrevioException.LogException(" Can not get agent flavor ", ERROR_CODE.UNKNOWN, ERROR_SEVERITY.Unknown, ex);
                return -1;
            }
        }
    }
}

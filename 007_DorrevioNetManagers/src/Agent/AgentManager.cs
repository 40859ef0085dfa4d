/*
 * Coordinates backup agents on customer servers. It registers agents and fills in their server,
 * vault and status details, checks server ownership by matching reported IP addresses against
 * cloud server listings, and relays backup, restore, cleanup, encryption, folder browsing and log
 * upload requests to agents through RSEDataAccess. Most operations load or validate state through
 * data access and sibling managers, update the stored state, then send an RSE notification keyed
 * by an agent key. Instance methods that address "this" agent use the AgentKey given to the string
 * constructor, while the other constructor supplies the authorization manager that the managers
 * built inside receive. Static members need neither.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers.Response;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers.Cleanup;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Flavor = Dorrevio.Net.Models.Flavor;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.SiblingAPIs;
using log4net;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Configuration;
using AgentStatus = Dorrevio.Net.Models.AgentStatus;
using System.Threading;
using Dorrevio.Net.Billing;
using Dorrevio.Net.Models.Billing;

namespace Dorrevio.Net.Managers.Agent
{
   /// <summary>
   /// The two constructors fill different fields. The (data access, authorization) form sets the
   /// authorization manager but no agent key or restore2 manager. The agent key form sets the key,
   /// its own data access and a restore2 manager, but leaves the authorization manager null.
   /// Callers pick the form that matches the members they call.
   /// </summary>
   public class AgentManager : IAgentManager
   {
      /// <summary>
      /// Key of the agent this instance talks to. Every notification for "this" agent passes it:
      /// start and stop backup, restores, browsing, logs and configuration changes. It stays null
      /// under the injected constructor.
      /// </summary>
      private string AgentKey{ get; set; }

      private static readonly ILog log = LogManager.GetLogger(typeof (AgentManager));
      /// <summary>
      /// Used for the instance-level calls such as toggling the active flag and building cleanup
      /// managers; most lookups go through the static MachineAgentDataAccess members instead.
      /// </summary>
      private readonly IMachineAgentDataAccess _machineAgentDataAccess;
      /// <summary>
      /// Only the agent key constructor assigns it, so StartRestore2 depends on that constructor.
      /// </summary>
      private IRestore2Manager _restore2Manager;

      private readonly IAuthorizationManager _authorizationManager;

      public AgentManager(IMachineAgentDataAccess machineAgentDataAccess, IAuthorizationManager authorizationManager )
      {
         this._machineAgentDataAccess = machineAgentDataAccess;
         this._authorizationManager = authorizationManager;
      }

      public AgentManager( string agentKey)
      {
         this.AgentKey = agentKey;
         this._machineAgentDataAccess = new MachineAgentDataAccess();
         this._restore2Manager = new Restore2Manager( new Restore2DataAccess() );
      }
      /// <summary>
      /// Start the restore.
      /// </summary>
      /// <param name="restoreId"></param>
      /// <param name="encryptedPassword"></param>
      /// <param name="sourceDatacenter"></param>
      /// <returns>Nothing</returns>
      public void StartRestore2(int restoreId, string encryptedPassword, string sourceDatacenter = null)
      {
         // A restore is remote when a source datacenter is given and differs from the one this API
         // runs in; an empty or null sourceDatacenter is treated as local.
         Restore restore = null;
         MachineAgent source = null;

         // Prepare the restore
         if (!String.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI()) {
            // For a remote restore the backup is fetched from the source datacenter, so its
            // snapshot id and source machine, rather than the local record's, drive the restore.
            restore = _restore2Manager.GetRestoreRemoteAgent( restoreId );
            Backup backup = CloudBackup.GetBackupRemote( restore.BackupId, sourceDatacenter, null );
            restore.SnapShotId = backup.SnapshotId;
            source = backup.SourceMachine;
         } else {
            restore = _restore2Manager.GetRestore( restoreId );
            source = restore.SourceMachine;
         }

         // Get the files/folders.
         var backupRestoreFilesFiles = _restore2Manager.GetRestoreFilesForRestore(restore.ID, Models.BackupsAndRestores.FileEnum.FILE );
         // Files and folders are loaded separately by FileEnum and cast to RestoreFile, because
         // the agent notification takes them as two lists.
         var filesToRestore = backupRestoreFilesFiles.ConvertAll(i => (RestoreFile)i);
         var backupRestoreFilesFolders = _restore2Manager.GetRestoreFilesForRestore(restore.ID, Models.BackupsAndRestores.FileEnum.FOLDER);
         var foldersToRestore = backupRestoreFilesFolders.ConvertAll( i => (RestoreFile)i );

         // Get the volume
         var serviceNetOn = source.UseServiceNet && restore.DestinationMachine.Datacenter.Equals(restore.SourceMachine.Datacenter, StringComparison.OrdinalIgnoreCase);
         // ServiceNet, computed just above, is used only when the source machine has it enabled
         // and both restore machines share a datacenter, compared case-insensitively. Failover
         // follows the destination machine's setting.
         var failoverOn = restore.DestinationMachine.UseFailoverUri;
         var configurationManager = new ConfigurationManager( _authorizationManager );
         // Only the first returned volume is used: it receives the caller's encrypted password and
         // is the one sent to the agent, so GetVolumes has to return at least one entry.
         var restoreVolumes = configurationManager.GetVolumes(source, serviceNetOn, failoverOn);
         restoreVolumes[0].Password = encryptedPassword;

         // Set the state for it.
         this._restore2Manager.UpdateRestoreState(restore.ID, RestoreState.RESTORE_REQUEST_SENT);

         // The state is recorded before the agent is notified. The billing event is queued on the
         // thread pool, so the notification that follows does not wait for it.
         ThreadPool.QueueUserWorkItem(o =>
                                      BillingManager.RaiseLicenseBillingEvent(restore.DestinationMachine, BillingEventTriggers.RestoreStarted, null));

         // Initiate the restore workflow.
         RSEDataAccess.NotifyStartRestore(AgentKey, restore, restoreVolumes[0], filesToRestore, foldersToRestore);

      }

      /// <summary>
      /// Start the restore using the restore manager.
      /// </summary>
      /// <param name="restoreId"></param>
      /// <param name="encryptedPassword"></param>
      /// <param name="sourceDatacenter"></param>
      /// <param name="prepared_restore">An already loaded restore, if any</param>
      public void StartRestore(int restoreId, string encryptedPassword, string sourceDatacenter, Restore prepared_restore = null)
      {
         // Same flow as StartRestore2 but through RestoreManager, whose restore lookup takes a
         // remote flag instead of a separate remote call.
         RestoreManager restoreManager = new RestoreManager();
         Restore restore = null;

         // A restore the caller has already loaded is used as is, which skips the lookup and its
         // remote decision.
         if (prepared_restore != null)
         {
            restore = prepared_restore;
         }
         else
         {
            // As in StartRestore2, an empty sourceDatacenter counts as local.
            restore = restoreManager.GetRestore(restoreId, !String.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI());
         }

         // Unlike StartRestore2, the source machine always comes from the loaded restore; no
         // backup is fetched from another datacenter.
         MachineAgent source = restore.SourceMachine;

         // Get the files/folders.
         List<RestoreFile> filesToRestore = restoreManager.GetRestoreFilesForRestore(restore.ID, Models.Restores.FileEnum.FILE);
         List<RestoreFile> foldersToRestore = restoreManager.GetRestoreFilesForRestore(restore.ID, Models.Restores.FileEnum.FOLDER);

         // Get the volume
         bool serviceNetOn = source.UseServiceNet && restore.DestinationMachine.Datacenter.Equals(restore.SourceMachine.Datacenter, StringComparison.OrdinalIgnoreCase);
         bool failoverOn = restore.DestinationMachine.UseFailoverUri;
         ConfigurationManager configurationManager = new ConfigurationManager(_authorizationManager);
         // As in StartRestore2, the first volume carries the password and is the only one sent to
         // the agent.
         var restoreVolumes = configurationManager.GetVolumes(source, serviceNetOn, failoverOn);
         restoreVolumes[0].Password = encryptedPassword;

         // Set the state for it.
         restoreManager.UpdateRestoreState(restore.ID, RestoreState.RESTORE_REQUEST_SENT);

         // Billing runs on a pool thread after the state change; the agent notification below does
         // not wait for it.
         ThreadPool.QueueUserWorkItem(o =>
                                      BillingManager.RaiseLicenseBillingEvent(restore.DestinationMachine, BillingEventTriggers.RestoreStarted, null));

         // Initiate the restore workflow.
         RSEDataAccess.NotifyStartRestore(AgentKey, restore, restoreVolumes[0], filesToRestore, foldersToRestore);
      }

      public void StartupAgent(string agentKey)
      {
         // A separate manager bound to agentKey starts the backups, since this instance's AgentKey
         // may belong to another agent or be null.
         AgentManager agentManager = new AgentManager(agentKey);
         BackupManager backupManager = new BackupManager(_authorizationManager);
         RestoreManager restoreManager = new RestoreManager();
         Restore2Manager restore2Manager = new Restore2Manager(new Restore2DataAccess());
         CleanupManager cleanupManager =
             new CleanupManager(new CleanupDataAccess(new AuthorizationDataAccess()), _machineAgentDataAccess, _authorizationManager);

         // The key lookup also computes the online status; only the agent's ID is read below.
         MachineAgent agent = GetMachineAgent(agentKey);

         //Deal with running backups first
         List<Backup> startedBackups = backupManager.GetRunningBackups(agent.ID);
         List<Restore> startedRestores = restore2Manager.GetRunningRestores(agent.ID);
         List<CleanupReport> startedCleanups = cleanupManager.GetRunningCleanups(agent.ID);
         //Then deal with queued backups
         List<Backup> queuedBackups = backupManager.GetQueuedBackups(agent.ID);
         List<Restore> queuedRestores = restore2Manager.GetQueuedRestores(agent.ID);
         List<CleanupReport> queuedCleanups = cleanupManager.GetQueuedCleanups(agent.ID);

         // Running backups are re-sent to the agent, which sets their state to RUN_REQUEST_SENT
         // again.
         foreach (Backup backup in startedBackups)
         {
            agentManager.StartBackup(backup.ID);
         }
         // Running restores are not resumed. Each is completed as RESTORE_FAILED with zero bytes,
         // zero files and zero errors, start and end both set to now, and a diagnostic naming the
         // restart.
         foreach (Restore restore in startedRestores)
         {
            RestoreReport restoreReport = new RestoreReport();
            restoreReport.NumBytesRestored = 0;
            restoreReport.NumFilesRestored = 0;
            restoreReport.RestoreId = restore.ID;
            restoreReport.CurrentState = RestoreState.RESTORE_FAILED;
            restoreReport.StartedTime = DateTime.UtcNow;
            restoreReport.EndedTime = DateTime.UtcNow;
            restoreReport.LUD = DateTime.UtcNow;
            restoreReport.SourceMachine = restore.SourceMachine;
            restoreReport.DestinationMachine = restore.DestinationMachine;
            restoreReport.ReasonCode = AgentErrorCode.NONE;
            restoreReport.NumErrors = 0;
            restoreReport.Diagnostics = "Agent restarted while restore was in progress";
            restoreManager.CompleteRestore(restoreReport, restore);
         }
         // Running cleanups are closed with a FAILED report that reuses the existing
         // CleanupReportId and has zero byte counts.
         foreach (CleanupReport cleanup in startedCleanups)
         {
            var cleanupReport = new CleanupReport
            {
               CleanupReportId = cleanup.CleanupReportId,
               CleanupState = CleanupReport.CleanupStates.FAILED,
               Reason = "Agent restarted while cleanup was in progress.",
               FileBytesAfter = 0,
               FileBytesBefore = 0,
               SourceMachine = cleanup.SourceMachine,
               StartedTime = DateTime.UtcNow,
               EndedTime = DateTime.UtcNow
            };
            cleanupManager.AddCleanupReport(cleanupReport);
         }
         // Queued backups are started the same way as running ones.
         foreach (Backup backup in queuedBackups)
         {
            agentManager.StartBackup(backup.ID);
         }
         // Queued restores go through Restore2Manager.StartRestore with their stored encrypted
         // password and source datacenter.
         foreach (Restore restore in queuedRestores)
         {
            restore2Manager.StartRestore(restore.ID, restore.EncryptedPassword, restore.SourceDatacenter);
         }
         // Queued cleanups are failed rather than started, with a reason that names the queued
         // state.
         foreach (CleanupReport cleanup in queuedCleanups)
         {
            var cleanupReport = new CleanupReport
            {
               CleanupReportId = cleanup.CleanupReportId,
               CleanupState = CleanupReport.CleanupStates.FAILED,
               Reason = "Agent restarted while cleanup was queued.",
               FileBytesAfter = 0,
               FileBytesBefore = 0,
               SourceMachine = cleanup.SourceMachine,
               StartedTime = DateTime.UtcNow,
               EndedTime = DateTime.UtcNow
            };
            cleanupManager.AddCleanupReport(cleanupReport);
         }
      }

      /// <summary>
      /// Gets a machine agent by its agent key
      /// </summary>
      /// <param name="agentKey"></param>
      /// <returns></returns>
      public MachineAgent GetMachineAgent(string agentKey)
      {
         // Default lookup: online status on, vault size and last backup off.
         return this.GetMachineAgent(agentKey, true, false, false);
      }


      /// <summary>
      /// Gets a machine agent
      /// </summary>
      /// <param name="agentKey"></param>
      /// <param name="getAgentStatus"></param>
      /// <param name="getVaultSize"></param>
      /// <returns></returns>
      public MachineAgent GetMachineAgent(string agentKey, bool getAgentStatus, bool getVaultSize, bool getLastSuccessfulBackup = false)
      {
         using( new   ScopeLog() )
         {
            // Reads the record through the static data access, not the injected instance.
            MachineAgent machineAgent = MachineAgentDataAccess.GetMachineAgent(agentKey);
            // The flags are reordered because GetMachineAgentDetails takes vault size before
            // online status. For example, GetMachineAgent(key, true, false) yields a status query
            // and no vault size.
            return this.GetMachineAgentDetails(machineAgent, getVaultSize, getAgentStatus, getLastSuccessfulBackup);
         }
      }

      ///<summary>
      /// Starts the backup.
      ///</summary>         
      public bool StartBackup(int backupId)
      {
         using ( new ScopeLog() )
         {
            // The state is set to RUN_REQUEST_SENT before the agent is told to start. The
            // notification's result is returned, so a failed notification still leaves that state.
            BackupManager backupManager = new BackupManager(_authorizationManager);
            backupManager.UpdateBackupState(backupId, Backup.BackupState.RUN_REQUEST_SENT);

            return RSEDataAccess.NotifyStartBackup(AgentKey, backupId);
         }
      }

        /// <summary>
        /// Enables the volume encryption.
        /// </summary>
        /// <returns></returns>
        public string EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword)
        {
            using (new ScopeLog())
            {
                // Validation checks all properties, so an invalid agent throws ValidationException
                // before any vault work.
                Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent), true);

                ConfigurationManager configurationManager = new ConfigurationManager(_authorizationManager);
                // When a vault had to be created, the agent is told its configuration changed
                // through a manager bound to this agent's key rather than this instance's key.
                bool wasVaultCreated = configurationManager.CreateVaultIfDoesntExist(machineAgent);
                if (wasVaultCreated)
                {
                    AgentManager machineAgentManager = new AgentManager(machineAgent.AgentKey);
                    machineAgentManager.NotifyConfigurationChanged();
                }

                // The configuration is read after any vault creation, so the first volume's URIs
                // reflect the new vault. Both URIs are copied into the request sent to the agent.
                ConfigurationFile configurationFile = configurationManager.GetConfigurationFile(machineAgent.AgentKey);
                createVolumePassword.VolumeUri = configurationFile.Volumes[0].Uri;
                createVolumePassword.VolumeFailoverUri = configurationFile.Volumes[0].FailoverUri;

                return RSEDataAccess.NotifyEnableVolumeEncryption(machineAgent.AgentKey, createVolumePassword);
            }
        }

      /// <summary>
      /// Stops the backup.
      /// </summary>      
      public bool StopBackup(int backupId)
      {
         BackupManager backupManager = new BackupManager(_authorizationManager);
         // Only notifies the agent; unlike StartBackup, no backup state is changed here.
         return RSEDataAccess.NotifyStopBackup(AgentKey, backupId);
      }

	   /// <summary>
      /// Registers the agent and returns an agent key.
	   /// </summary>      
      public static MachineAgent Register(MachineAgent machineAgent)
      {
         // Register is static and uses the active login ticket rather than any instance state.
         Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent), true);

         // A fresh GUID becomes the agent key and its salted SHA hash is stored alongside. The
         // plain key is also set on the object that is returned.
         string agentKey = Guid.NewGuid().ToString();
         string salt = AppSetting.Settings[WEBSITE_SETTING.AppSalt.ToString()];
         string hashedAgentKey = Hashing.SHAHash(agentKey, salt);         

         machineAgent.HashedAgentKey = hashedAgentKey;
         machineAgent.AgentKey = agentKey;

         // ServiceNet is decided for every flavor except Fgo, which keeps the UseServiceNet value
         // it came with.
         if( machineAgent.Flavor != Flavor.Fgo )
         {
            machineAgent.UseServiceNet = IsServiceNetAvailableForCurrentUser(machineAgent.Datacenter);
         }

         // New agents start with an empty vault GUID.
         machineAgent.VaultGuid = String.Empty;
         LoginTicketData loginTicketData = LoginTicketManager.GetActiveLoginTicket();
         // For privileged users, a missing datacenter falls back to the API instance's datacenter,
         // or to empty when that is null. ServiceNet is always turned off, overriding the value
         // set above.
         if (loginTicketData.IsPrivilegedUser)
         {
             if (String.IsNullOrEmpty(machineAgent.Datacenter))
             {
                 machineAgent.Datacenter = DorrevioUtil.GetDataCenterOfAPIInstance() != null ? DorrevioUtil.GetDataCenterOfAPIInstance().Value.ToString() : String.Empty;
             }
             machineAgent.UseServiceNet = false;
         }
         // Datacenter must name a StorageLocation member, matched case-insensitively; otherwise
         // Enum.Parse throws and nothing is registered.
         machineAgent.StorageLocation = (StorageLocation) Enum.Parse(typeof (StorageLocation), machineAgent.Datacenter, true);
         // The data access may return null; in that case no RSE registration notice is sent and
         // null is returned.
         machineAgent = MachineAgentDataAccess.RegisterAgent(machineAgent);

         if (machineAgent != null)
         {
            RSEDataAccess.NotifyAgentRegistered(machineAgent);
         }

         return machineAgent;
      }

      /// <summary>
      /// Update the agent that the volume password has been created
      /// </summary>
      /// <param name="agentConfirmation"></param>
      public void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
      {
         using( new ScopeLog() )
         {
            Validator.ValidateObject( machineAgent, new ValidationContext( machineAgent ), true );

            // Only a successful confirmation marks the agent encrypted, saves that and announces a
            // configuration change. The RSE notice below is sent for success and failure alike.
            if ( agentConfirmation.Succeeded )
            {
               machineAgent.IsEncrypted = true;
               MachineAgentDataAccess.SetEncryptionSettings( machineAgent );
               AgentManager machineAgentManager = new AgentManager( machineAgent.AgentKey );
               machineAgentManager.NotifyConfigurationChanged();
            }

            RSEDataAccess.NotifyVolumeEncryptionEnabled( machineAgent.AgentKey, agentConfirmation );            
         }
      }

      /// <summary>
      /// Changes the volume password
      /// </summary>
      /// <param name="machineAgent"></param>
      /// <param name="changeVolumePassword"></param>
      /// <returns></returns>
      public string ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword)
      {
         using (new ScopeLog())
         {
            Validator.ValidateObject(machineAgent, new ValidationContext(machineAgent), true);

            ConfigurationManager configurationManager = new ConfigurationManager(_authorizationManager);
            // Volume URIs come from the first volume of the stored configuration, as in
            // EnableVolumeEncryption, but no vault is created here.
            ConfigurationFile configurationFile = configurationManager.GetConfigurationFile(machineAgent.AgentKey);
            changeVolumePassword.VolumeUri = configurationFile.Volumes[0].Uri;
            changeVolumePassword.VolumeFailoverUri = configurationFile.Volumes[0].FailoverUri;
            return RSEDataAccess.NotifyChangeVolumePassword(machineAgent.AgentKey, changeVolumePassword);
         }
      }

      /// <summary>
      /// Update the agent that the volume password has changed
      /// </summary>
      public void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
      {
         using( new ScopeLog() )
         {
            // Only validates and forwards the confirmation; unlike VolumePasswordCreated, nothing
            // is stored.
            Validator.ValidateObject( machineAgent, new ValidationContext( machineAgent ), true );

            RSEDataAccess.NotifyVolumePasswordChanged( machineAgent.AgentKey, agentConfirmation );
         }
      }

      /// <summary>
      /// Get the machien agent by server id and populates the machine agent recources
      /// </summary>
      /// <param name="hostServerId"></param>
      /// <returns></returns>
      public MachineAgent GetMachineAgentByServerId(string hostServerId)
      {
         MachineAgent machineAgent = MachineAgentDataAccess.GetMachineAgentByServerId(hostServerId);

         // Server id lookups always compute vault size, online status and last backup time, each
         // of which costs an extra call.
         return GetMachineAgentDetails(machineAgent, true, true, true);
      }

      /// <summary>
      /// Update agent details
      /// </summary>
      /// <param name="agentInDB"></param>
      /// <param name="authenticatingAgent"></param>
      /// <returns></returns>
      public bool UpdateAgentDetails(MachineAgent agentInDB, MachineAgent authenticatingAgent)
      {
         // Under a privileged ticket, an agent with no datacenter gets the API instance's
         // datacenter (or empty) and ServiceNet off. When a datacenter is already set, ServiceNet
         // is left unchanged.
         LoginTicketData loginTicketData = LoginTicketManager.GetActiveLoginTicket();
         if (loginTicketData.IsPrivilegedUser)
         {
            if (String.IsNullOrEmpty(agentInDB.Datacenter))
            {
               agentInDB.Datacenter = DorrevioUtil.GetDataCenterOfAPIInstance() != null ? DorrevioUtil.GetDataCenterOfAPIInstance().Value.ToString() : String.Empty;
               agentInDB.UseServiceNet = false;
            }
         }

         // Only version, architecture, OS and OS version are taken from the authenticating agent;
         // every other field keeps its stored value.
         agentInDB.AgentVersion = authenticatingAgent.AgentVersion;
         agentInDB.Architecture = authenticatingAgent.Architecture;
         agentInDB.OS = authenticatingAgent.OS;
         agentInDB.OSVersion = authenticatingAgent.OSVersion;

         return MachineAgentDataAccess.UpdateAgent(agentInDB);
      }

      /// <summary>
      /// Sets the machine agent data that can be derived only after getting information from cloud databases.
      /// </summary>
      /// <param name="agent">Machine agent object to get populated</param>
      /// <param name="getLastSuccessfulBackup"></param>
      /// <param name="getVaultSize">Specifies whether the vault size needs to be determined. This involves an additional call to Cloud Files instance.</param>
      /// <param name="getOnlineStatus">Specifies whether the online status needs to be determined. This involves an additional call to RSE database.</param>
      /// <returns>MachineAgent with complete details</returns>
      public MachineAgent GetMachineAgentDetails(MachineAgent agent, bool getVaultSize = false, bool getOnlineStatus = false, bool getLastSuccessfulBackup = false)
      {
         // A null agent is logged as critical and null is returned instead of an exception being
         // thrown.
         if (agent != null)
         {
            if (getOnlineStatus)
            {
               // Status is stored as the enum's name; when it is not queried it becomes Unknown
               // rather than keeping the loaded value.
               agent.Status = GetOnlineStatus(agent).ToString();
            }
            else
            {
               agent.Status = AgentStatus.Unknown.ToString();
            }

            //Calculate vault size
            if (getVaultSize)
            {
               try
               {
                  // The vault is looked up in the storage location when one is set, otherwise in
                  // the datacenter.
                  var location = agent.StorageLocation.HasValue
                                 ? agent.StorageLocation.Value.ToString()
                                 : agent.Datacenter;
                  agent.VaultSize = GetVaultSize(agent.VaultGuid, location);
               }
               catch (Exception ex)
               {
                  // Any failure, including a non-numeric size in the vault metadata, becomes a
                  // message in VaultSize and is logged. Callers comparing VaultSize with "0 KB"
                  // therefore see a non-empty vault.
                  agent.VaultSize = "Error determining vault size";
                  DorrevioException.LogException("Unauthorized", ERROR_CODE.IdNoLongerValid, ERROR_SEVERITY.Error,
                                            new DorrevioNullObjectReferenceException(
                                                string.Format("Backup vault size cannot be determined. {0}",
                                                              ex.Message)));
               }                        
            }
            // The last backup time comes from the backup configurations' LastRun values.
            if (getLastSuccessfulBackup)
               agent.TimeOfLastSuccessfulBackup = GetLastSuccessfulBackup(agent.ID);
            return agent;
         }
         else
         {
            DorrevioException.LogException("Unauthorized", ERROR_CODE.IdNoLongerValid,
                                                ERROR_SEVERITY.Critical,
                                                new DorrevioNullObjectReferenceException("The _machine you are trying to access does not exist."));
            return null;
         }
      }

      /// <summary>
      /// Verify that the machine agent owns the server ip and populate
      /// the agent with server id and host id.
      /// </summary>
      /// <param name="ipAddresses"></param>
      /// <param name="agent"></param>
      /// <returns></returns>
      public bool VerifyServerOwnershipByServerId(IpAddresses ipAddresses, MachineAgent agent)
      {
         using (new ScopeLog())
         {
            // Nothing to compare counts as verified: a null IP set or an agent with no stored IPs
            // returns true.
            try
            {
               //If there are no IPs to verify then do not verify
               if (ipAddresses == null || (String.IsNullOrWhiteSpace(agent.HostServerIpAddresses))) return true;

               // If there is no data for the server in agent then populate data and verify
               string[] serverIpList = agent.HostServerIpAddresses.Split(',');
               // Stored IPs are a comma-joined list as written by PopulateMachineAgent, so
               // splitting on commas restores the entries. A match on stored data ends the check
               // without any cloud call.
               if (VerifyIpAddresses(ipAddresses, serverIpList)) return true;
               // If verification still fails populate with latest data and retry to verify
               UpdateServerIpAddresses(agent);
               
               // The refresh from the cloud also saves the agent, and the check is then retried
               // once. If the server still reports no IPs, the result is false.
               if (!String.IsNullOrWhiteSpace(agent.HostServerIpAddresses))
               {
                  serverIpList = agent.HostServerIpAddresses.Split(',');
                  if (VerifyIpAddresses(ipAddresses, serverIpList)) return true;
               }
               return false;
            }
            catch (DorrevioException rEx)
            {
               // Only DorrevioException becomes false; other exceptions from the refresh reach the
               // caller.
               log.Error(String.Format("Error verifying server ownership for agent {0} ({1})", agent.ID, rEx.Message));
               log.Debug(rEx.Message, rEx);
               return false;
            }
         }
      }

      /// <summary>
      /// Checks whether any of the supplied ip addresses is one of the agent's ip addresses.
      /// </summary>
      /// <param name="suppliedIpAddresses"></param>
      /// <param name="agentIpAddresses"></param>
      /// <returns></returns>
      private static bool VerifyIpAddresses(IpAddresses suppliedIpAddresses, string[] agentIpAddresses)
      {
         if (suppliedIpAddresses == null || agentIpAddresses == null || !agentIpAddresses.Any()) return true;

         foreach (string ipv4 in suppliedIpAddresses.Ipv4)
         {
            if (agentIpAddresses.Contains(ipv4)) return true;
         }
         foreach (string ipv6 in suppliedIpAddresses.Ipv6)
         {
            if (agentIpAddresses.Contains(ipv6)) return true;
         }
         return false;
      }

      /// <summary>
      /// Update a machine agent
      /// </summary>
      /// <param name="machineAgent"></param>
      /// <returns></returns>
      public bool UpdateMachineAgent(MachineAgent machineAgent)
      {
         using( new ScopeLog() )
         {
            return MachineAgentDataAccess.UpdateAgent( machineAgent );
         }
      }

      /// <summary>
      /// Sync the cloud server info with the agent info.
      /// sets the machine name and status of the agent based on the server detail.
      /// </summary>
      /// <param name="machineAgent"></param>
      /// <returns></returns>
      public void SyncCloudServer(MachineAgent machineAgent)
      {
         using (new ScopeLog())
         {
            // Server endpoints come from the current login ticket.
            LoginTicketData loginTicketData = LoginTicketDataAccess.GetCurrent();
            // Only Fgc agents that have a server id and are neither disabled nor deleted are
            // synced. Other agents, and host types other than the two below, are left untouched.
            if (!String.IsNullOrWhiteSpace(machineAgent.HostServerId)
                && !machineAgent.IsDisabled && !machineAgent.IsDeleted
                && machineAgent.Flavor == Flavor.Fgc)
               switch (machineAgent.HostServerType)
               {
                  case HostServerType.LegacyCloudServer:
                     // Legacy servers are queried at the first Cloud Servers base URL in the
                     // ticket.
                     var firstGenServer = new LegacyCloudServer(loginTicketData.CloudServersBaseUrls[0].PublicURL);
                     try
                     {
                        FirstGenCloudServer cloudServer =
                           firstGenServer.GetServerDetailsByServerId(machineAgent.HostServerId);
                        // Name and status are only set on the object and nothing is saved here, so
                        // the caller must persist the agent.
                        machineAgent.MachineName = cloudServer.ServerName;
                        machineAgent.HostServerStatus = cloudServer.ServerStatus;
                     }
                     catch (DorrevioException ex)
                     {
                        //ServerId is not found in FG1
                        if (ex.ErrorCode == ERROR_CODE.ServerIdNotFound)
                        {
                           // A missing server id marks the host status DELETED and logs a warning.
                           // Other DorrevioException codes are logged and leave the previous
                           // values.
                           machineAgent.HostServerStatus = "DELETED";

                           string logMsg = String.Format("ServerID not found  {0} | {1}", machineAgent.HostServerId, machineAgent.ID);
                           DorrevioException.LogException(logMsg, ERROR_CODE.ServerIdNullReference, ERROR_SEVERITY.Warning, ex);
                        }
                        else
                        {
                           log.Error($"Error syncing server {machineAgent.HostServerId} for agent {machineAgent.ID} ({ex.Message})");
                           log.Debug(ex.Message, ex);
                        }
                     }
                     break;

                  case HostServerType.OpenStackServers:
                     // OpenStack servers are queried at the endpoint for the agent's own
                     // datacenter.
                     var nextGenServer = new OpenStackServers(loginTicketData.GetOpenStackServersBaseUrl(machineAgent.Datacenter).PublicURL);
                     try
                     {
                        NextGenCloudServer cloudServer =
                           nextGenServer.GetServerDetailsByServerId(machineAgent.HostServerId);
                        machineAgent.MachineName = cloudServer.ServerName;
                        machineAgent.HostServerStatus = cloudServer.ServerStatus;
                     }
                     catch (DorrevioException ex)
                     {
                        //ServerId is not found
                        if (ex.ErrorCode == ERROR_CODE.ServerIdNotFound)
                        {
                           // Same handling as the legacy case when the server is not found.
                           machineAgent.HostServerStatus = "DELETED";

                           string logMsg = String.Format("ServerID not found  {0} | {1}", machineAgent.HostServerId, machineAgent.ID);
                           DorrevioException.LogException(logMsg, ERROR_CODE.ServerIdNullReference, ERROR_SEVERITY.Warning, ex);
                        }
                        else
                        {
                           log.Error($"Error syncing server {machineAgent.HostServerId} for agent {machineAgent.ID} ({ex.Message})");
                           log.Debug(ex.Message, ex);
                        }
                     }
                     break;
               }
         }
      }

      /// <summary>
      /// Gets a machine agent with its online status
      /// </summary>
      /// <param name="machineAgentID"></param>
      /// <returns></returns>
      public MachineAgent GetMachineAgent(int machineAgentID)
      {
         using (new ScopeLog())
         {
            // This overload always queries online status but sets VaultSize to "0" without looking
            // at the vault.
            MachineAgent machineAgent = GetMachineAgentById(machineAgentID);
            if (machineAgent != null)
            {
               machineAgent.Status = GetOnlineStatus(machineAgent).ToString();
               machineAgent.VaultSize = "0";
               return machineAgent;
            }

            // A missing agent is logged as critical and null is returned.
            DorrevioException.LogException("Unauthorized", ERROR_CODE.IdNoLongerValid,
                                      ERROR_SEVERITY.Critical,
                                      new DorrevioNullObjectReferenceException("The _machine you are trying to access does not exist."));
            return null;
         }
      }

      /// <summary>
      /// Gets a machine agent
      /// </summary>
      /// <param name="machineAgentID"></param>      
      /// <param name="getVaultSize"></param>
      /// <param name="getOnlineStatus"></param>
      /// <returns></returns>
      public MachineAgent GetMachineAgent(int machineAgentID, bool getVaultSize, bool getOnlineStatus = false, bool getLastSuccessfulBackup = false)
      {
         using (new ScopeLog())
         {
            // Unlike the key overload, the flags are passed on in GetMachineAgentDetails' own
            // order.
            MachineAgent machineAgent = GetMachineAgentById(machineAgentID);

            return GetMachineAgentDetails(machineAgent, getVaultSize, getOnlineStatus, getLastSuccessfulBackup);
         }
      }

      /// <summary>
      /// Gets a machine agent by its id without any additional details
      /// </summary>
      /// <param name="machineAgentId"></param>
      /// <returns></returns>
      public MachineAgent GetMachineAgentById(int machineAgentId)
      {
         using (new ScopeLog())
         {
            return MachineAgentDataAccess.GetMachineAgentByMachineId(machineAgentId);
         }
      }

      /// <summary>
      /// Populates the agent with the server id, host id, name, region and ip addresses of a next gen server.
      /// </summary>
      /// <param name="ma"></param>
      /// <param name="serverInfo"></param>
      private static void PopulateMachineAgent(MachineAgent ma, NextGenCloudServer serverInfo)
      {
         try
         {
            // Fields are set one by one. A failure partway, such as Aggregate throwing on an empty
            // address list, leaves the earlier fields set and the IP list unchanged; the error is
            // only logged.
            ma.HostServerId = serverInfo.ServerId;
            ma.HostServerHostId = serverInfo.HostId;
            ma.MachineName = serverInfo.ServerName;
            // An empty region keeps the existing datacenter.
            if (!String.IsNullOrEmpty(serverInfo.Region))
            {
               ma.Datacenter = serverInfo.Region;
            }

            IEnumerable<string> ipAddresses = serverInfo.IpAddresses.SelectMany(a => a.@public).Select(p => p.addr);
            ipAddresses = ipAddresses.Concat(serverInfo.IpAddresses.SelectMany(a => a.@private).Select(p => p.addr));
            ma.HostServerIpAddresses = ipAddresses.Aggregate((current, next) => current + "," + next);
         }
         catch (Exception ex)
         {
            log.Error(String.Format("problem populating agent {0}: {1}", ma.ID, ex.Message));
            log.Debug(ex.Message, ex);
         }
      }

      /// <summary>
      /// Populates the agent with the server id, host id, name, region and ip addresses of a legacy server.
      /// </summary>
      /// <param name="ma"></param>
      /// <param name="serverInfo"></param>
      private static void PopulateMachineAgent(MachineAgent ma, FirstGenCloudServer serverInfo)
      {
         try
         {
            // Unlike the next gen overload, Datacenter is always overwritten with the region, even
            // when it is empty. Errors are logged through DorrevioException with the server id
            // error code.
            ma.HostServerId = serverInfo.ServerId;
            ma.HostServerHostId = serverInfo.HostId;
            ma.MachineName = serverInfo.ServerName;
            ma.Datacenter = serverInfo.Region;

            // Public then private addresses, comma-joined the same way as for next gen servers.
            IEnumerable<string> ipAddresses = serverInfo.@public.Select(a => a);
            ipAddresses = ipAddresses.Concat(serverInfo.@private.Select(a => a));
            ma.HostServerIpAddresses = ipAddresses.Aggregate((current, next) => current + "," + next);
         }
         catch (Exception ex)
         {
            DorrevioException.LogException(String.Format("RegisterAgent (Legacy Cloud Server) - ServerId is Null. {0} | {1}", ma.MachineName, ma.CloudAccountId),
                                      ERROR_CODE.ServerIdNullReference, ERROR_SEVERITY.Error, ex);
         }
      }

      /// <summary>
      /// Returns the greatest LastRun across the agent's backup configurations by ordering
      /// ascending and taking the last; returns null when there are no configurations.
      /// </summary>
      private Nullable<DateTime> GetLastSuccessfulBackup(int machineAgentId)
      {
         BackupConfigurationManager backupConfigManager = new BackupConfigurationManager(this._authorizationManager);
         var backupConfigurations = backupConfigManager.GetBackupConfigurationsForMachineAgent(machineAgentId);
         if (backupConfigurations.Count() > 0)
         {
            var configsOrderedByLastSuccessfulRun = from config in backupConfigurations
                                                    orderby config.Config.LastRun
                                                    select config;
            return configsOrderedByLastSuccessfulRun.ToList().Last().Config.LastRun;
         }
         return null;
      }

      /// <summary>
      /// Derive the online status from RSE API
      /// </summary>
      /// <returns>The online status of the agent</returns>
      private AgentStatus GetOnlineStatus(MachineAgent agent)
      {
         // Agent is offline by default
         AgentStatus onlineStatus = AgentStatus.Offline;
         // The request asks for an echo and up to 1000 events starting from id 0.
         RSERequestParameters rseRequestParameters = new RSERequestParameters();
         rseRequestParameters.Echo = true;
         rseRequestParameters.LastKnownId = 0; 
         rseRequestParameters.MaxEvents =  1000; 
         List<RSEResponseEvent> agentevents = GetEvents(agent.AgentKey, rseRequestParameters);


         // No event list gives Unknown. An AGENT_STATUS event with age 25 or less gives Online and
         // stops the scan; any other event type sets Unknown; older AGENT_STATUS events change
         // nothing. So [other, AGENT_STATUS age 40] gives Unknown, [AGENT_STATUS age 40] gives
         // Offline, and an empty list gives Offline.
         if (agentevents != null)
         {
            DateTime currentUtcTime = DateTime.UtcNow;

            foreach (RSEResponseEvent responseEvent in agentevents)
            {
               if (responseEvent.data.Event == RSEEventType.AGENT_STATUS.ToString())
               {
                  // Agent last echoed back within the allowed timespan
                  if (responseEvent.age <= 25)
                  {
                     // Here we have evidence that the machine agent responded to echo 
                     // request within a configured timespan and we can safely assume that
                     // the agent is in online state.
                     onlineStatus = AgentStatus.Online;
                     break;
                  }
               }
               // The first element doesn't have event type
               else
               {
                  //Can't determine the status
                  onlineStatus = AgentStatus.Unknown;
               }
            }
         }
         //Can't determine the status 
         else
         {
            onlineStatus = AgentStatus.Unknown;
         }
         return onlineStatus;
      }

      /// <summary>
      /// Gets the RSE events for an agent
      /// </summary>
      /// <param name="agentKey"></param>
      /// <param name="rseRequestParameters"></param>
      /// <returns></returns>
      public List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters rseRequestParameters)
      {
         using (new ScopeLog())
         {
            return RSEDataAccess.GetEvents(agentKey, rseRequestParameters);
         }
      }

      /// <summary>
      /// Given a source machine, returns the size of the backup vault.
      /// </summary>
      /// <param name="vaultGuid"></param>
      /// <returns></returns>
      private static string GetVaultSize(string vaultGuid, string region)
      {
         // Returns "0 KB" unless the vault's volume exists and holds exactly one vault whose GUID
         // matches; only then is the stored byte count parsed and formatted. MigrateMachineVault
         // compares against this same literal.
         string vaultSize = "0 KB";

         DorrevioVolumeManager dorrevioVolumeManager = new DorrevioVolumeManager(region);
         string volumeName = dorrevioVolumeManager.GetBackupVolume(vaultGuid);

         if (!String.IsNullOrEmpty(volumeName))
         {
            List<CFBackupVaultMetaData> backupVaultMetadata = dorrevioVolumeManager.GetBackupVaultsInVolume(volumeName);
            if(backupVaultMetadata.Count == 1 )
            {
               if(backupVaultMetadata[0].VaultGuid == vaultGuid )
               {
                  // Int64.Parse throws on a non-numeric size; GetMachineAgentDetails catches that.
                  vaultSize = DorrevioUtil.FormatBytes(Int64.Parse(backupVaultMetadata[0].VaultSize));
               }
            }
         }

         return vaultSize;
      }

      /// <summary>
      /// Gets the volume name for a vault
      /// </summary>
      /// <param name="vaultGuid"></param>
      /// <returns></returns>
      public static string GetCFVolumeName(string vaultGuid)
      {
         // A stored container name wins. Otherwise the name is the configured prefix, an
         // underscore and the GUID, so prefix P and GUID g give "P_g".
         string volumeName = MachineAgentDataAccess.GetContainerName(vaultGuid);
         if (String.IsNullOrEmpty(volumeName))
         {
            volumeName = AppSetting.Settings[WEBSITE_SETTING.CFVolumePrefix.ToString()] + "_" + vaultGuid;
         }
         return volumeName;
      }

      /// <summary>
      /// Creates a new backup vault for the agent, purges its old snapshots and notifies the users.
      /// </summary>
      /// <param name="agent"></param>
      public void UpdateBackupDatabase(MachineAgent agent)
      {
         // A new GUID is provisioned first. The agent is changed only when provisioning succeeds;
         // otherwise it keeps its old vault.
         string vaultGuid = Guid.NewGuid().ToString();
         // The StorageLocation enum name is preferred over Datacenter as the region.
         string region = agent.StorageLocation.HasValue ? agent.StorageLocation.ToString() : agent.Datacenter;

         if (ProvisionBackupDatabase(vaultGuid, region))
         {
            agent.VaultGuid = vaultGuid;
            agent.ContainerName = GetCFVolumeName(vaultGuid);
            // The new vault starts unencrypted, and the agent record is saved before old snapshots
            // are purged.
            agent.IsEncrypted = false;
            UpdateMachineAgent(agent);

            BackupManager backupManager = new BackupManager(_authorizationManager);
            List<int> snapshots = backupManager.GetMachineSnapshots(agent.ID);
            // Snapshots are purged and users emailed only when the agent had snapshots. Purge
            // errors are not caught here and propagate.
            if (snapshots.Count > 0)
            {
               int[] snapshotIds = snapshots.ToArray();
               CleanupManager cleanupManager =
                   new CleanupManager(new CleanupDataAccess(new AuthorizationDataAccess()), _machineAgentDataAccess, _authorizationManager);
               cleanupManager.PurgeSnapshots(agent.ID, snapshotIds);

               try
               {
                  BackupConfigurationManager backupConfigManager = new BackupConfigurationManager(_authorizationManager);
                  List<BackupConfigurationDetails> configs = backupConfigManager.GetBackupConfigurationsForMachineAgent(agent.ID);
                  List<string> emailAddresses = new List<string>();
                  // Addresses are lowercased and de-duplicated, so "A@x" and "a@x" yield one
                  // recipient; configurations with no address are skipped.
                  foreach (BackupConfigurationDetails config in configs)
                  {
                     if (!String.IsNullOrEmpty(config.NotificationPreferences.EmailAddress)
                         && !emailAddresses.Contains(config.NotificationPreferences.EmailAddress.ToLower()))
                     {
                        emailAddresses.Add(config.NotificationPreferences.EmailAddress.ToLower());
                     }
                  }
                  NotificationManager.NotifyBackupVaultRecreated(emailAddresses, agent, NotificationChannel.Email);
               }
               catch (Exception ex)
               {
                  // A notification failure is logged and undoes neither the new vault nor the
                  // purge.
                  DorrevioException.LogException("Could not notify user that their vault was recreated", ERROR_CODE.NotificationError, ERROR_SEVERITY.Error, ex);
               }
            }
         }
      }

      /// <summary>
      /// Creates the backup volume for a vault
      /// </summary>
      /// <param name="vaultGuid"></param>
      /// <param name="region"></param>
      /// <returns></returns>
      public static bool ProvisionBackupDatabase(string vaultGuid, string region)
      {
         DorrevioVolumeManager dorrevioVolumeManager = new DorrevioVolumeManager(region);
         return dorrevioVolumeManager.AddBackupVolume(vaultGuid);
      }

      /// <summary>
      /// Updates the server ip addresses
      /// </summary>
      /// <param name="agent"></param>
      public void UpdateServerIpAddresses(MachineAgent agent)
      {
         // Without a server id nothing is fetched or saved.
         if (String.IsNullOrWhiteSpace(agent.HostServerId)) return;

         // Fetch failures propagate; VerifyServerOwnershipByServerId turns a DorrevioException into
         // false.
         LoginTicketData loginTicketData = LoginTicketDataAccess.GetCurrent();
         switch (agent.HostServerType)
         {
            case HostServerType.LegacyCloudServer:
               var fg1Server = new LegacyCloudServer(loginTicketData.CloudServersBaseUrls[0].PublicURL);
               FirstGenCloudServer firstGenServerInfo = fg1Server.GetServerDetailsByServerId(agent.HostServerId);
               PopulateMachineAgent(agent, firstGenServerInfo);
               break;
            case HostServerType.OpenStackServers:
               var fg2Server = new OpenStackServers(loginTicketData.GetOpenStackServersBaseUrl(agent.Datacenter).PublicURL);
               NextGenCloudServer nextGenServerInfo = fg2Server.GetServerDetailsByServerId(agent.HostServerId);
               PopulateMachineAgent(agent, nextGenServerInfo);
               break;
         }

         // The agent is saved even when its host type matched neither case and nothing was
         // fetched.
         UpdateMachineAgent(agent);
      }

      /// <summary>
      /// Verify that the machine agent owns the server ip and populate
      /// the agent with server id and host id.
      /// </summary>
      /// <param name="ip"></param>
      /// <param name="ma"></param>
      /// <returns></returns>
      public static bool VerifyServerOwnership(IpAddresses ip, MachineAgent ma)
      {
         // Host type is reset to None first and set to OpenStackServers only on a successful
         // lookup, so every early true return leaves it None.
         ma.HostServerType = HostServerType.None;

         // A null IP set passes without any lookup.
         if (ip == null) return true;

         // The first IPv4 address, or else the first IPv6 one, lowercased, becomes the public IP
         // unless the lookup below overwrites it.
         ma.PublicIPAddress = (ip.Ipv4?.FirstOrDefault() ?? ip.Ipv6?.FirstOrDefault())?.ToLowerInvariant();

         // Privileged tickets and agents of flavor Osc or Fgo pass without a server lookup.
         LoginTicketData loginTicket = LoginTicketManager.GetActiveLoginTicket();

         // skip server ip verification for privilege token
         if ( ( loginTicket.IsPrivilegedUser || ma.Flavor == Flavor.Osc ) || ma.Flavor == Flavor.Fgo )
         {
            return true;
         }

         // First try to verify the ownership with FG2
         if (VerifyServerOwnerShipWithOpenStackServers(ip, ma))
         {            
            // On a match, the agent has also been filled with that server's id, host id, name,
            // region and addresses.
            ma.HostServerType = HostServerType.OpenStackServers;
            return true;
         }

         // Only the OpenStack servers listing is consulted, so a miss there fails verification.
         return false;
      }

      /// <summary>
      /// Verify that the machine agent owns the server ip and populate
      /// the agent with server id, host id and server name
      /// </summary>
      /// <param name="ip"></param>
      /// <param name="ma"></param>
      /// <returns></returns>
      private static bool VerifyServerOwnerShipWithOpenStackServers(IpAddresses ip, MachineAgent ma)
      {
         // Lists every server visible at the agent's datacenter endpoint, then searches in a fixed
         // priority: public IPv4, public IPv6, private IPv4, private IPv6, then isolated network
         // IPv4 and IPv6. Within each pass the supplied addresses form the outer loop, so the
         // first supplied address that matches any server decides.
         LoginTicketData loginTicketData = LoginTicketDataAccess.GetCurrent();
         var fg2Server = new OpenStackServers(loginTicketData.GetOpenStackServersBaseUrl(ma.Datacenter).PublicURL);
         List<NextGenCloudServer> serverList = fg2Server.GetServersInformation();

         //This condition arises if the tenant has no servers
         if (serverList == null)
         {
            // A null list fails here; an empty list falls through every pass to false.
            return false;
         }

         //Check public addresses first
         foreach (string ipv4 in ip.Ipv4)
         {
            foreach (NextGenCloudServer server in serverList)
            {
               foreach (Addresses address in server.IpAddresses)
               {
                  if (address.@public != null)
                  {
                     foreach (IPDetails ipAddress in address.@public)
                     {
                        // Comparison is case-insensitive, which matters for IPv6 hex digits. A
                        // public match records the matched address as the agent's public IP.
                        if (ipAddress.addr.ToLowerInvariant().Equals(ipv4.ToLowerInvariant()))
                        {
                           ma.PublicIPAddress = ipv4.ToLowerInvariant();
                           PopulateMachineAgent(ma, server);
                           return true;
                        }
                     }
                  }
               }
            }
         }
         foreach (string ipv6 in ip.Ipv6)
         {
            foreach (NextGenCloudServer server in serverList)
            {
               foreach (Addresses address in server.IpAddresses)
               {
                  if (address.@public != null)
                  {
                     foreach (IPDetails ipAddress in address.@public)
                     {
                        if (ipAddress.addr.ToLowerInvariant().Equals(ipv6.ToLowerInvariant()))
                        {
                           ma.PublicIPAddress = ipv6.ToLowerInvariant();
                           PopulateMachineAgent(ma, server);
                           return true;
                        }
                     }
                  }
               }
            }
         }

         //Check internal addresses
         foreach (string ipv4 in ip.Ipv4)
         {
            foreach (NextGenCloudServer server in serverList)
            {
               foreach (Addresses address in server.IpAddresses)
               {
                  if (address.@private != null)
                  {
                     foreach (IPDetails ipAddress in address.@private)
                     {
                        // A private match fills the server details but keeps the public IP set by
                        // the caller.
                        if (ipAddress.addr.ToLowerInvariant().Equals(ipv4.ToLowerInvariant()))
                        {
                           PopulateMachineAgent(ma, server);
                           return true;
                        }
                     }
                  }
               }
            }
         }
         foreach (string ipv6 in ip.Ipv6)
         {
            foreach (NextGenCloudServer server in serverList)
            {
               foreach (Addresses address in server.IpAddresses)
               {
                  if (address.@private != null)
                  {
                     foreach (IPDetails ipAddress in address.@private)
                     {
                        if (ipAddress.addr.ToLowerInvariant().Equals(ipv6.ToLowerInvariant()))
                        {
                           PopulateMachineAgent(ma, server);
                           return true;
                        }
                     }
                  }
               }
            }
         }

         foreach (string ipv4 in ip.Ipv4)
         {
            foreach (NextGenCloudServer server in serverList)
            {
               foreach (Addresses address in server.IpAddresses)
               {
                  // Isolated network matches, like public ones, overwrite the public IP.
                  if (address.isloatedNetworksIp != null)
                  {
                     foreach (IPDetails ipAddress in address.isloatedNetworksIp)
                     {
                        if (ipAddress.addr.ToLowerInvariant().Equals(ipv4.ToLowerInvariant()))
                        {
                           ma.PublicIPAddress = ipv4.ToLowerInvariant();
                           PopulateMachineAgent(ma, server);
                           return true;
                        }
                     }
                  }
               }
            }
         }
         foreach (string ipv6 in ip.Ipv6)
         {
            foreach (NextGenCloudServer server in serverList)
            {
               foreach (Addresses address in server.IpAddresses)
               {
                  if (address.isloatedNetworksIp != null)
                  {
                     foreach (IPDetails ipAddress in address.isloatedNetworksIp)
                     {
                        if (ipAddress.addr.ToLowerInvariant().Equals(ipv6.ToLowerInvariant()))
                        {
                           ma.PublicIPAddress = ipv6.ToLowerInvariant();
                           PopulateMachineAgent(ma, server);
                           return true;
                        }
                     }
                  }
               }
            }
         }

         // No supplied address matched on any server.
         return false;
      }

      /// <summary>
      /// Determine if servicenet is available for the user
      /// </summary>
      /// <param name="dcLocation"></param>
      /// <returns></returns>
      private static bool IsServiceNetAvailableForCurrentUser(string dcLocation)
      {
         // An empty datacenter, or no storage endpoint for it in the ticket, means no ServiceNet.
         if (String.IsNullOrEmpty(dcLocation)) return false;
         bool useServiceNet = false;

         LoginTicketData loginTicket = LoginTicketManager.GetActiveLoginTicket();
         var cloudServersServerDetails = loginTicket.GetCloudFilesStorageUrl(dcLocation);

         if( cloudServersServerDetails == null ) return false;

         string cloudServersServices = cloudServersServerDetails.PublicURL;

         string subDomain = cloudServersServices.Split('.')[1];
         if (dcLocation.Length >= 3 && subDomain.Substring(0, 3).ToLowerInvariant() == dcLocation.Substring(0, 3).ToLowerInvariant())
         {
            useServiceNet = true;
         }

         if (subDomain.ToLowerInvariant().Contains(dcLocation.ToLowerInvariant()))
         {
            useServiceNet = true;
         }
         return useServiceNet;
      }

      /// <summary>
      /// Notify machine agent of config changes
      /// </summary>
      public void NotifyConfigurationChanged()
      {
         using( new ScopeLog() )
         {
            // Uses this instance's AgentKey, so the instance must come from the agent key
            // constructor.
            RSEDataAccess.NotifyConfigurationChanged( AgentKey );
         }
      }
      /// <summary>
      /// Shut down the host server
      /// </summary>
      /// <param name="agent"></param>
      public void ShutdownAgent(MachineAgent agent)
      {
         // Addresses the given agent by its own key, not this instance's key.
         RSEDataAccess.NotifyShutdown( agent.AgentKey, agent.ID );
      }

      /// <summary>
      /// Update restore information in DB and notifies the machine agent to stop the restore process
      /// </summary>
      /// <param name="restoreId"></param>
      public void StopRestore(int restoreId)
      {
         // The agent is told to stop first. The restore is then marked RESTORE_CANCELLED whatever
         // the notification returned.
         RSEDataAccess.NotifyStopRestore( AgentKey, restoreId );
         //Update Restore Status
         RestoreManager restoreManager = new RestoreManager( );

         // The restore's source datacenter decides whether it is loaded as a remote restore.
         string restoreSourceDatacenter = restoreManager.GetRestoreSourceDatacenter( restoreId );
         Restore restore = restoreManager.GetRestore(
            restoreId, ( !String.IsNullOrEmpty( restoreSourceDatacenter ) && restoreSourceDatacenter != DorrevioUtil.GetWhereAmI() ) );
         restoreManager.UpdateRestoreState(restore.ID, RestoreState.RESTORE_CANCELLED);
      }

      ///<summary>
      /// Sends a request to get a list of subfolders in specified path
      ///</summary>      
      public string BrowseFolder(string parentFolderPath)
      {
         // The path is passed to the agent as given, with no check here.
         return RSEDataAccess.NotifyBrowseFolder( AgentKey, parentFolderPath );
      }
      /// <summary>
      /// Sends a request to get a list of subfolders in specified backup
      /// </summary>
      /// <param name="backupConfigurationId"></param>
      /// <param name="snapshotId"></param>
      /// <param name="parentFolderPath"></param>
      /// <param name="encryptedPassword"></param>
      /// <param name="sourceAgent"></param>
      /// <returns></returns>
      public string BrowseBackup(int backupConfigurationId, int snapshotId, string parentFolderPath, string encryptedPassword, MachineAgent sourceAgent)
      {
         using (new ScopeLog())
         {
            BackupConfigurationManager configMgr = new BackupConfigurationManager( this._authorizationManager );
            MachineAgent ma = null;

            // A source agent in another datacenter is used as passed in. A local one is reloaded,
            // with online status, from the backup configuration's source machine.
            string currentDatacenter = DorrevioUtil.GetWhereAmI();

            if (sourceAgent.Datacenter != currentDatacenter)
               ma = sourceAgent;
            else
            {
               var restoreDetail = configMgr.GetBackupConfiguration(backupConfigurationId, sourceAgent.Datacenter);
               ma = GetMachineAgent(restoreDetail.Config.SourceMachine.ID);
            }

            // This instance's agent does the browsing. ServiceNet needs the source to use it and
            // both agents in the same datacenter; failover follows the browsing agent.
            MachineAgent agent = GetMachineAgent(AgentKey);
            bool serviceNetOn = ma.UseServiceNet && agent.Datacenter.Equals(ma.Datacenter, StringComparison.OrdinalIgnoreCase);
            bool failoverOn = agent.UseFailoverUri;

            ConfigurationManager configManager = new ConfigurationManager(_authorizationManager);
            var restoreVolumes = configManager.GetVolumes(ma, serviceNetOn, failoverOn);
            // Only the first volume, carrying the encrypted password, is sent.
            restoreVolumes[0].Password = encryptedPassword;

            return RSEDataAccess.NotifyBrowseBackup(AgentKey, parentFolderPath, backupConfigurationId, snapshotId, restoreVolumes[0]);

         }

      }

      /// <summary>
      /// Sends a request to create a temp URL to the agent for uploading log files.
      /// </summary>
      /// <returns>RSE Request Id</returns>
      public string RequestLogs()
      {
         using (new ScopeLog())
         {
            // The upload target is the configured container, then AgentLogs, then a new GUID with
            // a .gz suffix. The container setting must form an absolute URI, or the Uri
            // constructor throws.
            string containerName = AppSetting.Settings[WEBSITE_SETTING.S3AGENTLOGS.ToString()];

            //Build the full URI to the zip file
            Uri FilePath = new Uri(String.Format("{0}/AgentLogs/{1}.gz", containerName, Guid.NewGuid().ToString()));

            // The agent gets a PUT URL that expires ten minutes after this call.
            Uri TempUrl = GetLogFileTempUrl(FilePath, "PUT");
            string requestId = RSEDataAccess.NotifyRequestLogs(AgentKey, TempUrl.OriginalString);

            //Log the request.
            MachineAgent ma = GetMachineAgent(AgentKey);
            // The request is recorded in state RequestMade only after the RSE call returns its id.
            // The local named log hides the class logger inside this block.
            LogFile log = new LogFile()
            {
               MachineAgentId = ma.ID,
               FileName = FilePath.AbsoluteUri,
               CurrentState = AgentLogUploadState.RequestMade,
               RequestId = requestId
            };
            MachineAgentDataAccess.CreateLogUploadRequest(log);

            return requestId;
         }
      }

      /// <summary>
      /// Updates the database with the current state of the Machine Agent Log Upload Request.
      /// </summary>
      /// <param name="logRequestId"></param>
      /// <param name="newState"></param>
      public void UpdateLogUploadState(string logRequestId, AgentLogUploadState newState)
      {
         using (new ScopeLog())
         {
            MachineAgent ma = GetMachineAgent(AgentKey);
            // The record is found by this agent's id and the request id.
            LogFile log = MachineAgentDataAccess.GetAgentLogFile(ma.ID, logRequestId);

            // Only Started and Finished update the record and notify RSE; any other state is
            // ignored.
            switch (newState)
            {
               case AgentLogUploadState.Started:
                  log.CurrentState = AgentLogUploadState.Started;
                  MachineAgentDataAccess.UpdateLogUploadRequest(log);
                  RSEDataAccess.NotifyLogUploadStarted(AgentKey, logRequestId, ma.ID);
                  break;
               case AgentLogUploadState.Finished:
                  log.CurrentState = AgentLogUploadState.Finished;
                  MachineAgentDataAccess.UpdateLogUploadRequest(log);
                  RSEDataAccess.NotifyLogUploadFinished(AgentKey, logRequestId, ma.ID);
                  break;
            }
         }
      }

      /// <summary>
      /// Gets a list of the agent's logs, with temporary urls.
      /// </summary>
      /// <returns></returns>
      public List<LogFile> GetLogFilesList()
      {
         MachineAgent ma = GetMachineAgent(AgentKey);
         List<LogFile> agentLogs = MachineAgentDataAccess.GetAgentLogs(ma.ID);
         // Each listed log gets a fresh GET URL valid for ten minutes from this call.
         foreach (var log in agentLogs)
         {
            log.TempUrl = GetLogFileTempUrl(new Uri(log.FileName), "GET").AbsoluteUri;
         }
         return agentLogs;
      }

      /// <summary>
      /// Gets a single agent log.
      /// </summary>
      /// <param name="logRequestId"></param>
      /// <returns></returns>
      public LogFile GetLogFile(string logRequestId)
      {
         using (new ScopeLog())
         {
            MachineAgent ma = GetMachineAgent(AgentKey);
            LogFile log = MachineAgentDataAccess.GetAgentLogFile(ma.ID, logRequestId);
            // Same ten-minute GET URL as in the list.
            log.TempUrl = GetLogFileTempUrl(new Uri(log.FileName), "GET").AbsoluteUri;

            return log;
         }
      }

      /// <summary>
      /// Generates a temp URL to the log file.
      /// </summary>
      /// <param name="FilePath"></param>
      /// <param name="HttpMethod"></param>
      /// <returns></returns>
      private Uri GetLogFileTempUrl(Uri FilePath, string HttpMethod)
      {
         using (new ScopeLog())
         {
            // Expiry is in Unix seconds, ten minutes ahead. A current time 1,000,000 seconds after
            // the epoch gives 1,000,600.
            DateTime tenMinFromNow = DateTime.UtcNow.AddMinutes(10);

            // Time in seconds from Unix Epoch (01/01/1970)
            long tempURLExpiry = (long)(tenMinFromNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;

            // The object store access key is kept encrypted in settings and decrypted with the app
            // salt for each URL.
            var encryptedAccessKey = AppSetting.Settings[WEBSITE_SETTING.S3AgentLogsAccessKey.ToString()];
            var accessKey =
               Crypto.Decrypt(encryptedAccessKey,
                              AppSetting.Settings[WEBSITE_SETTING.AppSalt.ToString()]);

            string TempURL = ExternalAPIs.Gallerel.CloudFiles.CreateTempUrl(HttpMethod,
                                                       FilePath,
                                                       tempURLExpiry,
                                                       accessKey);

            return new Uri(TempURL);
         }
      }

      /// <summary>
      /// Verifying a host server volume password
      /// </summary>
      /// <param name="encryptedPassword"></param>
      /// <returns>The request id</returns>
      public string VerifyVolumePassword(string encryptedPassword, string volumeUri, string volumeFailoverUri)
      {
          // Verifies against the volume URIs supplied by the caller rather than ones read from
          // configuration.
          return RSEDataAccess.NotifyVerifyVolumePassword(AgentKey, encryptedPassword, volumeUri, volumeFailoverUri);
      }

      /// <summary>
      /// Returns all sucessful/failed events for the user
      /// </summary>
      /// <returns></returns>
      public List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParameters)
      {
         // Not restricted to this instance's agent; the parameters are passed straight through.
         return RSEDataAccess.GetAllEventsForUser(rseRequestParameters);
      }


      /// <summary>
      /// Backup configurations are deleted one by one before the agent itself. A null agent returns
      /// false without any change.
      /// </summary>
      public bool DeleteAgent(MachineAgent agent)
      {
         if (agent != null)
         {
            var backupConfigManager = new BackupConfigurationManager(_authorizationManager);
            List<BackupConfigurationDetails> configs = backupConfigManager.GetBackupConfigurationsForMachineAgent(agent.ID);
            foreach (var config in configs)
            {
               backupConfigManager.DeleteBackupConfiguration(config.Config.ID);
            }

            MachineAgentDataAccess.DeleteMachineAgent(agent);
            return true;
         }
         return false;
      }

      /// <summary>
      /// Update any flavor migrations 
      /// </summary>
      /// <param name="serverId">Legacy cloud server id</param>
      /// <param name="eventType">event type</param>
      /// <param name="optionalNextGenId">optional next gen cloud server id</param>
      /// <param name="optionalPublicIp">optional public ip address</param>
      /// <param name="optionalTenantId">nex gen tenant id</param>
      public void UpdateServer(string serverId, string eventType, string optionalNextGenId = "", string optionalPublicIp = "", string optionalTenantId = "")
      {
         log.Debug("Processing " + eventType + " event for server " + serverId);
         using (new ScopeLog())
         {
            // Event types are matched exactly and case-sensitively. Anything other than MIGRATE or
            // DELETE is only logged at debug level.
            if (eventType == "MIGRATE")
            {
               log.Info(String.Format("Applying nextgen migration for server {0} ({1} event received)", serverId,
                                       eventType));
               MachineAgentDataAccess.UpdateServerPropertiesFG2NGMigration(serverId, optionalNextGenId, optionalPublicIp,
                                                                    optionalTenantId);
            }

            if ("DELETE" == eventType)
            {
               log.Info(String.Format("Deactivating server {0} ({1} event received)", serverId, eventType));
               // A DELETE event deactivates by obscuring the agent key stored for that server.
               MachineAgentDataAccess.ObscureAgentKey(serverId);
            }
         }
      }


      /// <summary>
      /// Sets the IsActive flag on a MachineAgent to true or false.
      /// </summary>
      /// <param name="machineAgentId"></param>
      /// <param name="isActive"></param>
      public void UpdateActive(int machineAgentId, bool isActive)
      {
         // Ids of zero or less are rejected before any lookup.
         if (machineAgentId <= 0)
         {
            throw DorrevioException.LogException("Invalid machineAgentId supplied when toggling active state.",
                                            ERROR_CODE.ParameterError, ERROR_SEVERITY.Critical, null);
         }

         MachineAgent machineAgent = MachineAgentDataAccess.GetMachineAgentByMachineId(machineAgentId);
         // Missing and deleted agents are both rejected with an exception.
         if (machineAgent == null || (machineAgent != null && machineAgent.IsDeleted))
         {
            throw DorrevioException.LogException("Cannot update active status because machine agent could not be found or has been deleted.", 
               ERROR_CODE.IdNoLongerValid,
               ERROR_SEVERITY.Critical,
               new DorrevioDirectObjectReferenceException());
         }

         // The flag is written through the injected data access. The agent is then told its
         // configuration changed, using its own key.
         this._machineAgentDataAccess.UpdateActive(machineAgentId, isActive);

         RSEDataAccess.NotifyConfigurationChanged(machineAgent.AgentKey);
      }

      /// <summary>
      /// Gets all machine agents that have backup configurations
      /// </summary>
      /// <returns></returns>
      public static List<MachineAgent> GetMachineAgentsWithConfigurations()
      {
         return MachineAgentDataAccess.GetMachineAgentsWithConfigurations();
      }

      /// <summary>
      /// Moves the vault of one machine to another machine of the same account.
      /// The destination machine must have an empty vault.
      /// </summary>
      /// <param name="srcMachineId"></param>
      /// <param name="dstMachineId"></param>
      /// <returns>True if the vault was migrated</returns>
      public bool MigrateMachineVault(int srcMachineId, int dstMachineId)
      {
         using (new ScopeLog())
         {
            // Both machines must belong to the current ticket's cloud account; otherwise false is
            // returned with no change.
            LoginTicketData loginTicketData = LoginTicketDataAccess.GetCurrent();
            List<MachineAgent> agents = MachineAgentDataAccess.GetMachineAgentsForProject(loginTicketData.CloudAccountId);

            if (agents.Find(x => x.ID == srcMachineId) == null || agents.Find(x => x.ID == dstMachineId) == null)
            {
               return false;
            }

            // The destination's vault size must be exactly "0 KB", which GetVaultSize returns when
            // no matching vault exists. The error text from GetMachineAgentDetails, or any
            // formatted size, blocks the move.
            MachineAgent destinationAgent = GetMachineAgent(dstMachineId, true, false, false);
            if ("0 KB" != destinationAgent.VaultSize)
            {
               return false;
            }

            MachineAgentDataAccess.MigrateMachineVault(srcMachineId, dstMachineId);
            return true;
         }
      }

        /// <summary>
        /// Gets agent flavor
        /// </summary>
        /// <param name="flavorName"></param>
        /// <returns>Agent Flavor</returns>
        public int GetAgentFlavor(string flavorName)
        {
            int flavor;
            try
            {
                // An empty name means Fgc. Otherwise parsing is case-insensitive, and a numeric
                // string parses to that number even when no member has it.
                if (!String.IsNullOrEmpty(flavorName))
                {
                    flavor = (int)Enum.Parse(typeof(Flavor), flavorName, true);
                }
                else
                {
                    flavor = (int)(Dorrevio.Net.Models.Flavor.Fgc);
                }
            }
            catch (Exception ex)
            {
                // Unknown names return -1 after a debug-level log.
                DorrevioException.LogException(" Can not get agent flavor ", ERROR_CODE.GenericError, ERROR_SEVERITY.Debug, ex);
                flavor = -1;
            }
            return flavor;
        }
   }
}

/*
 * Sends commands and notifications to machine agents through RSEManager and reads queued events
 * back from it. Each call first builds an RSEScope: the current login ticket's CloudAccountId is
 * hashed with a secret from the site settings, and the agent key is added when a single agent is
 * addressed. The method then builds an RSEData with an event type, optionally a MachineAgentId and
 * a typed payload, and posts it with the current ticket's AuthToken. Several methods check entity
 * access first and throw when it is denied. Methods that return a string return the message's
 * RequestId so callers can match a later reply.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using AgentPollingMode=Dorrevio.Net.RSE.AgentPollingMode;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// All members are static and keep no fields, so the only context shared between calls is the
    /// application settings and whatever LoginTicketDataAccess.GetCurrent returns for the caller.
    /// </summary>
    public class RSEDataAccess
    {
        /// <summary>
        /// Builds a scope for one agent inside the current user's account, so it needs a current
        /// login ticket; the hashed account id is the same value GetScope() uses, with the agent
        /// key added.
        /// </summary>
        public static RSEScope GetScope(string agentKey)
        {
            using (new ScopeLog())
            {
                return new RSEScope(GetProjectScope(), agentKey);
            }
        }

        /// <summary>
        /// Hashes the given project id directly and never reads the login ticket; the result only
        /// matches GetScope(agentKey) when projectId is the same unhashed value that CloudAccountId
        /// holds.
        /// </summary>
        public static RSEScope GetScope(string projectId, string agentKey)
        {
            return new RSEScope(HashScope(projectId), agentKey);
        }

        /// <summary>
        /// The scope has no agent key, so it addresses the whole account; GetAllEventsForUser and
        /// AwakenAgentsForUser use it.
        /// </summary>
        public static RSEScope GetScope()
        {
            using (new ScopeLog())
            {
                return new RSEScope(GetProjectScope());
            }
        }

        private static string GetProjectScope()
        {
            // The raw account id is never placed in a scope; only its keyed hash is used.
            return HashScope(LoginTicketDataAccess.GetCurrent().CloudAccountId);
        }

        private static string HashScope(string scope)
        {
            // The secret is read from settings on every call, so scopes built before and after a
            // change to this setting will not match.
            string hashSecret = AppSetting.Settings[WEBSITE_SETTING.RSE_JWT_HASHING_SECRET.ToString()];
            return Hashing.SHAHash(scope, hashSecret);
        }

        /// <summary>
        /// Reads messages for one agent's scope; the null third argument and the parameters object
        /// go to RSEManager.GetMessages unchanged, and its result is returned as is.
        /// </summary>
        public static List<RSEResponseEvent> GetEvents(string AgentKey, RSERequestParameters rseRequestParameters)
        {
            using (new ScopeLog())
            {
                RSEScope scopeRse = GetScope(AgentKey);
                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                return RSEManager.GetMessages(scopeRse, rseRequestParameters, null, authToken);
            }
        }

        public static List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParameters)
        {
            RSEScope scopeRse = GetScope();
            // This sets the flag on the caller's own parameters object, so the change is still
            // there if the caller reuses that object afterwards.
            rseRequestParameters.IncludeAllChannels = true;
            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            return RSEManager.GetMessages(scopeRse, rseRequestParameters, null, authToken);
        }

        /// <summary>
        /// Switches one agent to realtime polling; NotifyBrowseFolder and NotifyBrowseBackup call
        /// this before posting their request.
        /// </summary>
        public static void AwakenAgentToRealTime(string AgentKey)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);
                // This is the JSON event to send to the Agent.
                RSEData driverData = new RSEData(RSEEventType.AGENT_EVENT);
                driverData.Data = new ActivateAccount
                                      {
                                          Mode = AgentPollingMode.Realtime.ToString()
                                      };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
            }
        }

        /// <summary>
        /// Uses the account-wide scope and asks for OnDemand mode, so the message addresses every
        /// agent in the account instead of one key.
        /// </summary>
        public static void AwakenAgentsForUser()
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope();
                // This is the JSON event to send to the Agent.
                RSEData driverData = new RSEData(RSEEventType.AGENT_EVENT);
                driverData.Data = new ActivateAccount
                                      {
                                          Mode = AgentPollingMode.OnDemand.ToString()
                                      };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
            }
        }

        /// <summary>
        /// Runs no authorization check; the agent record is looked up by key only to fill
        /// MachineAgentId, and the cleanup id and volume are passed through unchanged.
        /// </summary>
        public static void NotifyStartCleanup(string AgentKey, int cleanUpId, VolumeConfiguration volumeSource)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_MSG_DISCARD_EXPIREDCLEN);
            driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID; ;

            driverData.Data = new StartCleanup
            {
                CleanupId = cleanUpId,
                VolumeSource = volumeSource
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);
        }

        /// <summary>
        /// Tells the agent to stop the given cleanup; as with NotifyStartCleanup, no access check
        /// is made here.
        /// </summary>
        public static void NotifyStopCleanup(string AgentKey, int cleanUpId)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_MSG_STOP_CLEANUP);
                driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;

                driverData.Data = new StopCleanup
                {
                    CleanupId = cleanUpId
                };
                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
            }
        }

        public static void NotifyConfigurationChanged(string AgentKey)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                // This event carries no payload; only the event type and, when known, the agent id
                // tell the agent what to do.
                RSEData driverData = new RSEData(RSEEventType.AGENT_UPLOAD_CONFIG);

                MachineAgent machineAgent = MachineAgentDataAccess.GetMachineAgent(AgentKey);
                // When no agent record exists for the key, the message is still posted, just
                // without a MachineAgentId.
                if (machineAgent != null)
                {
                    driverData.MachineAgentId = machineAgent.ID;
                }
                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
            }
        }

        /// <summary>
        /// Access is checked on the backup's configuration, not on the backup itself. The method
        /// only ever returns true; a denied check throws instead of returning false.
        /// </summary>
        public static bool RaiseBackupSkipped(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            //Check the configuration ID for access
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.READ))
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_EVENT_BACKUP_SKIPPED);

                driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                driverData.Data = new BackupSkipped
                {
                    BackupConfigurationId = backupConfigurationId,
                    BackupId = backupId,
                    StoppedTime = DateTime.UtcNow
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
                return true;
            }
            else
            {
                // LogException builds and logs the exception, and this line throws the result, so
                // nothing is posted when access is denied.
                throw DorrevioException.LogException("RSEDataAccess", "RaiseBackupSkipped", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Sends the same BackupCommand payload as NotifyStartBackup; only the event type
        /// AGENT_BACKUP_ABORT tells the agent to stop rather than start.
        /// </summary>
        public static bool NotifyStopBackup(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            //Check the configuration ID for access
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.READ))
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_BACKUP_ABORT);

                driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                driverData.Data = new BackupCommand
                {
                    BackupConfigurationId = backupConfigurationId,
                    BackupId = backupId
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStopBackup", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Same checks and flow as RaiseBackupSkipped, but posts AGENT_EVENT_BACKUP_ENDED with a
        /// BackupStopped payload; it returns true or throws.
        /// </summary>
        public static bool RaiseBackupStopped(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            //Check the configuration ID for access
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.READ))
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_EVENT_BACKUP_ENDED);

                driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                driverData.Data = new BackupStopped
                {
                    BackupConfigurationId = backupConfigurationId,
                    BackupId = backupId,
                    StoppedTime = DateTime.UtcNow
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "RaiseBackupStopped", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// The restore itself is checked for WRITE access, whereas the backup methods check READ on
        /// a configuration. The message goes to the restore's destination machine and not to the
        /// agent resolved from the key.
        /// </summary>
        public static void NotifyStartRestore(string AgentKey, Restore restore, VolumeConfiguration volumeDetails, List<RestoreFile> includedFiles, List<RestoreFile> excludedFiles)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            //This is not necessary because we create the RSE message manually instead of going
            //through the Data Access layer for the Restore entity. However, we include it here
            //for completeness and to show that we are doing this check.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.RESTORE, restore.ID, ENTITY_ACCESS_TYPE.WRITE))
            {
                List<StartRestoreFileItem> InclusionFiles = new List<StartRestoreFileItem>();
                // Parallel.ForEach runs the body on several threads, and List<T> is not
                // thread-safe, so each Add is locked; as a result the Inclusions order may differ
                // from the order of includedFiles.
                Parallel.ForEach(includedFiles, file =>
                {
                    StartRestoreFileItem startRestoreFile = new StartRestoreFileItem();
                    startRestoreFile.Pattern = file.FilePath;
                    startRestoreFile.Type = file.FileItemType.ToString();
                    lock (InclusionFiles)
                    {
                        InclusionFiles.Add(startRestoreFile);
                    }
                });

                List<StartRestoreFileItem> ExclusionFiles = new List<StartRestoreFileItem>();
                // Built the same way as the inclusion list; a null includedFiles or excludedFiles
                // makes Parallel.ForEach throw before any message is posted.
                Parallel.ForEach(excludedFiles, file =>
                {
                    StartRestoreFileItem startRestoreFile = new StartRestoreFileItem();
                    startRestoreFile.Pattern = file.FilePath;
                    startRestoreFile.Type = file.FileItemType.ToString();
                    lock (ExclusionFiles)
                    {
                        ExclusionFiles.Add(startRestoreFile);
                    }
                });

                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_RESTORE_START);

                // MachineAgentId comes from restore.DestinationMachine, so DestinationMachine must
                // be loaded on the Restore passed in.
                driverData.MachineAgentId = restore.DestinationMachine.ID;
                driverData.Data = new StartRestore
                {
                    RestoreId = restore.ID,
                    RestoreBackupConfigurationId = restore.BackupConfigurationId,
                    RestoreFromSnapshotId = restore.SnapShotId,
                    OverwriteFiles = restore.OverwriteFiles,
                    Inclusions = InclusionFiles,
                    Exclusions = ExclusionFiles,
                    Destination = restore.DestinationPath,
                    VolumeSource = volumeDetails
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStartRestore", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// The backup id is mapped to its configuration id first, because access is granted per
        /// configuration; the agent then gets both ids in a BackupCommand.
        /// </summary>
        public static bool NotifyStartBackup(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);
            //Now we need to check the backup_configuration id to see if the user has access to it since we don't do read checks for individual backup ids.
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            //Check the configuration ID for access
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.READ))
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_BACKUP_START);

                driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                driverData.Data = new BackupCommand
                {
                    BackupConfigurationId = backupConfigurationId,
                    BackupId = backupId
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStartBackup", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// The caller passes the agent id, so no lookup by key and no access check is made; the
        /// message is marked as succeeded and carries an empty ShutdownMessage.
        /// </summary>
        public static void NotifyShutdown(string AgentKey, int machineAgentId)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_RETIRED);
            driverData.Succeeded = true;
            driverData.MachineAgentId = machineAgentId;

            driverData.Data = new ShutdownMessage();

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);
        }

        public static string NotifyRequestLogs(string AgentKey, string UploadPath)
        {
            RSEScope scope = GetScope(AgentKey);

            // A new Guid is supplied here as the request id; it is copied into the payload and
            // returned, so the caller can match the agent's later upload against this request.
            RSEData driverData = new RSEData(RSEEventType.AGENT_UPLOAD_LOG, Guid.NewGuid());
            driverData.Data = new RequestLogs { RequestId = driverData.RequestId, UploadPath = UploadPath };


            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;

        }

        /// <summary>
        /// The caller's LogRequestId goes into the payload. The return value is this new message's
        /// own RequestId, which is set by the RSEData constructor and not taken from LogRequestId.
        /// </summary>
        public static string NotifyLogUploadStarted(string AgentKey, string LogRequestId, int machineAgentId)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.LOG_UPLOAD_STARTED);

            driverData.MachineAgentId = machineAgentId;
            driverData.Data = new RequestLogs { RequestId = LogRequestId };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;

        }

        /// <summary>
        /// Same shape as NotifyLogUploadStarted, but posts LOG_UPLOAD_DONE to mark the end of the
        /// upload for that request id.
        /// </summary>
        public static string NotifyLogUploadFinished(string AgentKey, string LogRequestId, int machineAgentId)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.LOG_UPLOAD_DONE);

            driverData.MachineAgentId = machineAgentId;
            driverData.Data = new RequestLogs { RequestId = LogRequestId };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;

        }

        public static string NotifyBrowseFolder(string AgentKey, string parentFolderPath)
        {

            // The realtime switch is posted before the browse request, so the mode change reaches
            // the agent's channel ahead of the request it has to answer.
            AwakenAgentToRealTime(AgentKey);

            RSEScope scope = GetScope(AgentKey);

            // A null path becomes an empty string, so the payload always holds a non-null Pattern,
            // which is most likely the request for the top level.
            if (string.IsNullOrEmpty(parentFolderPath))
            {
                parentFolderPath = string.Empty;
            }

            // The fresh Guid becomes the RequestId that is returned, which is how the caller finds
            // the agent's folder list among later events.
            RSEData driverData = new RSEData(RSEEventType.AGENT_FOLDERS_REQUEST, Guid.NewGuid());

            driverData.Data = new BrowseFolder
            {
                Pattern = parentFolderPath
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;
        }

        /// <summary>
        /// Works like NotifyBrowseFolder, but lists a path inside a stored snapshot of a backup
        /// configuration on the given volume instead of the live file system.
        /// </summary>
        public static string NotifyBrowseBackup(string AgentKey, string parentFolderPath, int backupConfigurationId, int snapshotId, VolumeConfiguration volumeSource)
        {
            using (new ScopeLog())
            {
                AwakenAgentToRealTime(AgentKey);

                RSEScope scope = GetScope(AgentKey);

                if (string.IsNullOrEmpty(parentFolderPath))
                {
                    parentFolderPath = string.Empty;
                }

                RSEData driverData = new RSEData(RSEEventType.AGENT_BROWSE_BACKUP, Guid.NewGuid());

                driverData.Data = new BrowseBackup
                {
                    BackupConfigurationId = backupConfigurationId,
                    SnapshotId = snapshotId,
                    Pattern = parentFolderPath,
                    VolumeSource = volumeSource,
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);

                return driverData.RequestId;
            }
        }

        /// <summary>
        /// Nothing here checks the restore id itself; access is checked on the destination machine
        /// agent once the restore has been loaded.
        /// </summary>
        public static bool RaiseRestoreStopped(string AgentKey, int restoreId)
        {
            RestoreDataAccess restoreDataAccess = new RestoreDataAccess();
            string srcDC = restoreDataAccess.GetRestoreSourceDatacenter(restoreId);
            Restore restore = null;
            // When the restore's source datacenter differs from the one this server reports
            // through GetWhereAmI, the restore is loaded through GetRestoreRemoteAgent; otherwise
            // the local GetRestore is used.
            if (srcDC != DorrevioUtil.GetWhereAmI())
            {
                restore = restoreDataAccess.GetRestoreRemoteAgent(restoreId);
            }
            else
            {
                restore = restoreDataAccess.GetRestore(restoreId);
            }

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // A user who can read the destination machine is allowed to raise the end of a restore
            // to it; a denied check throws, so the method never returns false.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.MACHINE_AGENT, restore.DestinationMachine.ID, ENTITY_ACCESS_TYPE.READ))
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_EVENT_RESTORE_ENDED);

                driverData.MachineAgentId = restore.DestinationMachine.ID;
                driverData.Data = new RestoreStopped
                {
                    BackupConfigurationId = restore.BackupConfigurationId,
                    RestoreId = restoreId,
                    StoppedTime = DateTime.UtcNow
                };


                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "RaiseRestoreStopped", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        public static bool RaiseCleanupStopped(string AgentKey, int cleanupId)
        {
            using (new ScopeLog())
            {
                // The agent id is resolved from the key first because the access check is made on
                // the machine agent, not on the cleanup id.
                int machineAgentID = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (authorizationDataAccess.HasEntityAccess(ENTITY.MACHINE_AGENT, machineAgentID, ENTITY_ACCESS_TYPE.READ))
                {
                    RSEScope scope = GetScope(AgentKey);

                    RSEData driverData = new RSEData(RSEEventType.AGENT_EVENT_CLEANUP_ENDED);
                    // The agent is looked up by key a second time for MachineAgentId; it is the
                    // same key as the check above, so the same agent is meant.
                    driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;

                    driverData.Data = new CleanupStopped
                    {
                        CleanupId = cleanupId
                    };


                    string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                    RSEManager.PostMessage(scope, driverData, authToken);
                    return true;
                }
                else
                {
                    throw DorrevioException.LogException("RSEDataAccess", "RaiseCleanupStopped", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
                }
            }
        }

        public static void NotifyStopRestore(string AgentKey, int restoreId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Access is checked on the restore before it is loaded, so GetRestore below only runs
            // for an authorized caller.
            if (authorizationDataAccess.HasEntityAccess(ENTITY.RESTORE, restoreId, ENTITY_ACCESS_TYPE.READ))
            {
                RSEScope scope = GetScope(AgentKey);
                RestoreDataAccess restoreDataAccess = new RestoreDataAccess();
                // Only the configuration id is taken from the restore; it is sent with the restore
                // id so the agent can identify which restore to stop.
                int backupConfigurationId = restoreDataAccess.GetRestore(restoreId).BackupConfigurationId;

                RSEData driverData = new RSEData(RSEEventType.AGENT_RESTORE_STOP);

                driverData.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                driverData.Data = new StopRestore
                {
                    RestoreId = restoreId,
                    BackupConfigurationId = backupConfigurationId
                };


                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStopRestore", ERROR_CODE.NOT_AUTHORIZED_ACCESS_IN_DATABASE, ERROR_SEVERITY.EMERGENCY, new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Sends the already encrypted password hex unchanged. A null or empty failover URI is sent
        /// as an empty string, so the payload never holds null there.
        /// </summary>
        public static string NotifyVerifyVolumePassword(string AgentKey, string EncryptedPassword, string volumeUri, string volumeFailoverUri)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_VERIFY_VOLUME_PASSWORD);
            driverData.Data = new VerifyVolumePassword { EncryptedPasswordHex = EncryptedPassword, VolumeUri = volumeUri, VolumeFailoverUri = string.IsNullOrEmpty(volumeFailoverUri) ? string.Empty : volumeFailoverUri };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;
        }

        /// <summary>
        /// Same failover URI rule as NotifyVerifyVolumePassword; the values are copied from the
        /// request model into the message type the agent receives.
        /// </summary>
        public static string NotifyEnableVolumeEncryption(string AgentKey, CreateVolumePassword createVolumePassword)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_ENABLE_VOLUME_ENCRYPTION);
            driverData.Data = new CreateVolumePasswordMessage
            {
                EncryptedPasswordHex = createVolumePassword.EncryptedPasswordHex,
                VolumeUri = createVolumePassword.VolumeUri,
                VolumeFailoverUri = string.IsNullOrEmpty(createVolumePassword.VolumeFailoverUri) ? string.Empty : createVolumePassword.VolumeFailoverUri
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;
        }

        public static string NotifyVolumeEncryptionEnabled(string AgentKey, AgentConfirmation agentConfirmation)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_VOLUME_ENCRYPTION_ENABLED);
            driverData.Succeeded = agentConfirmation.Succeeded;
            // The RequestId is copied from the agent's confirmation, so this notice carries the id
            // of the original enable request, and that id is returned.
            driverData.RequestId = agentConfirmation.RequestId;
            driverData.Data = new VolumeEncryptionEnabledMessage { };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;
        }

        /// <summary>
        /// Sends both old and new encrypted passwords so the agent can change the volume password;
        /// an empty failover URI becomes an empty string as in the other volume methods.
        /// </summary>
        public static string NotifyChangeVolumePassword(string AgentKey, ChangeVolumePassword changeVolumePassword)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData driverData = new RSEData(RSEEventType.AGENT_CHANGE_VOLUME_PASSWORD);
                driverData.Data = new ChangeVolumePasswordMessage
                {
                    OldEncryptedPasswordHex = changeVolumePassword.OldEncryptedPasswordHex,
                    NewEncryptedPasswordHex = changeVolumePassword.NewEncryptedPasswordHex,
                    VolumeUri = changeVolumePassword.VolumeUri,
                    VolumeFailoverUri = string.IsNullOrEmpty(changeVolumePassword.VolumeFailoverUri) ? string.Empty : changeVolumePassword.VolumeFailoverUri
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, driverData, authToken);

                return driverData.RequestId;
            }
        }

        public static string NotifyVolumePasswordChanged(string AgentKey, AgentConfirmation agentConfirmation)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_VOLUME_PASSWORD_CHANGED);
            driverData.Succeeded = agentConfirmation.Succeeded;
            // As in NotifyVolumeEncryptionEnabled, the confirmation's RequestId and Succeeded flag
            // are copied, so listeners can tie the result to the original change request.
            driverData.RequestId = agentConfirmation.RequestId;
            driverData.Data = new VolumePasswordChangedMessage { };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;
        }

        /// <summary>
        /// Scoped with the registered agent's own key; the message is marked as succeeded and
        /// carries the machine details from the MachineAgent record, so listeners learn that a new
        /// agent is initializing.
        /// </summary>
        public static string NotifyAgentRegistered(MachineAgent machineAgent)
        {
            RSEScope scope = GetScope(machineAgent.AgentKey);

            RSEData driverData = new RSEData(RSEEventType.AGENT_INITIALIZING);
            driverData.MachineAgentId = machineAgent.ID;
            driverData.Succeeded = true;

            driverData.Data = new AgentRegistered
            {
                MachineName = machineAgent.MachineName,
                Datacenter = machineAgent.Datacenter,
                OperatingSystem = machineAgent.OS,
                OperatingSystemVersion = machineAgent.OSVersion,
                Architecture = machineAgent.Architecture,
                Status = machineAgent.Status
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, driverData, authToken);

            return driverData.RequestId;
        }
    }
}

/*
 * Builds and posts real-time event messages to machine agents, and reads those messages back.
 * Every message is addressed by an RSEScope whose project part is a salted hash of the logged-in
 * user's cloud account id (or of a given project id) and, when an agent key is given, is narrowed
 * to that agent. Each sender follows one pattern: build the scope, build an RSEData with an event
 * type, optional MachineAgentId and a typed payload, then post it through RSEManager with the
 * current login ticket's auth token. Backup, restore and cleanup commands that name a stored item
 * first check the caller's access to it, and throw a logged forbidden exception if the check
 * fails.
 */
using System.Collections.Generic;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System;
using System.Threading.Tasks;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Stateless static facade; every method reads the current login ticket on its own, so calls
    /// are only valid where LoginTicketDataAccess.GetCurrent() returns a ticket.
    /// </summary>
    public class RSEDataAccess
    {
        /// <summary>
        /// Agent-level scope for the logged-in account: the account id is hashed by GetProjectScope
        /// and paired with the raw agent key.
        /// </summary>
        public static RSEScope GetScope(string agentKey)
        {
            // The ScopeLog is disposed when the block exits, including when GetProjectScope
            // throws.
            using (new ScopeLog())
            {
                string projectScope = GetProjectScope();
                return new RSEScope(projectScope, agentKey);
            }
        }

        /// <summary>
        /// Unlike the agent-key overload, the project id comes from the caller rather than the
        /// login ticket, so this works without reading the current session; it goes through the
        /// same salted HashScope.
        /// </summary>
        public static RSEScope GetScope(string projectId, string agentKey)
        {
            string hashedProjectScope = HashScope(projectId);
            return new RSEScope(hashedProjectScope, agentKey);
        }

        /// <summary>
        /// Account-wide scope with no agent key, used by the "all agents" and "all channels" paths
        /// below.
        /// </summary>
        public static RSEScope GetScope()
        {
            using (new ScopeLog())
            {
                // The variable holds the hashed account id, not a user name.
                string username = GetProjectScope();
                return new RSEScope(username);
            }
        }

        /// <summary>
        /// Ties every scope to the current session: the same cloud account id always hashes to the
        /// same value while the salt setting is unchanged.
        /// </summary>
        private static string GetProjectScope()
        {
            string cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;
            return HashScope(cloudAccountId);
        }

        /// <summary>
        /// Hashes a scope id with the salt stored in the website settings, so scopes depend on both
        /// the id and that setting; changing the setting gives every account a different scope
        /// value.
        /// </summary>
        private static string HashScope(string scope)
        {
            // The salt is read from settings on every call, not cached.
            string salt = AppSetting.Settings[WEBSITE_SETTING.RSE_SCOPE.ToString()];

            return Hashing.SHAHash(scope, salt);
        }

        /// <summary>
        /// Reads pending messages for one agent of the current account; filtering and paging come
        /// from rseRequestParameters and are applied inside RSEManager.
        /// </summary>
        public static List<RSEResponseEvent> GetEvents(string AgentKey, RSERequestParameters rseRequestParameters)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                // The auth token is passed along with each read so the event service can authorise
                // the request.
                return RSEManager.GetMessages(scope, rseRequestParameters, authToken: authToken);
            }
        }

        /// <summary>
        /// Reads messages for the whole account rather than one agent, by combining the agent-less
        /// scope with IncludeAllChannels.
        /// </summary>
        public static List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParameters)
        {
            RSEScope scope = GetScope();
            // Mutates the caller's parameters object; it still has IncludeAllChannels set to true
            // after this method returns.
            rseRequestParameters.IncludeAllChannels = true;

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            return RSEManager.GetMessages(scope, rseRequestParameters, authToken: authToken);
        }

        /// <summary>
        /// Posts an ACTIVATED event telling one agent to switch to real-time polling; the browse
        /// methods below call this first so the agent is listening before the browse request
        /// arrives.
        /// </summary>
        public static void AwakenAgentToRealTime(string AgentKey)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.ACTIVATED);
                // The mode is sent as the enum's name string, so the agent receives "REALTIME"
                // rather than a number.
                rseMessage.Data = new ActivateAccount() { Mode = AgentPollingMode.REALTIME.ToString() };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            }
        }

        /// <summary>
        /// Same ACTIVATED event as AwakenAgentToRealTime, but posted to the account-wide scope with
        /// mode ALL, so it is not aimed at a single agent key.
        /// </summary>
        public static void AwakenAgentsForUser()
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope();

                RSEData rseMessage = new RSEData(RSEEventType.ACTIVATED);
                rseMessage.Data = new ActivateAccount() { Mode = AgentPollingMode.ALL.ToString() };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            }
        }

        /// <summary>
        /// Sends a start-cleanup command with the volume the cleanup runs against; no entity access
        /// check is made here before posting.
        /// </summary>
        public static void NotifyStartCleanup(string AgentKey, int cleanUpId, VolumeConfiguration volumeSource)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.STARTCLEANUP);
            // The agent record is looked up by key to fill in its numeric id; the result is
            // dereferenced directly, so an unknown key throws here before anything is posted.
            rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
            rseMessage.Data = new StartCleanup() { CleanupId = cleanUpId, VolumeSource = volumeSource };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
        }

        /// <summary>
        /// Stop counterpart of NotifyStartCleanup; it carries only the cleanup id, no volume
        /// details.
        /// </summary>
        public static void NotifyStopCleanup(string AgentKey, int cleanUpId)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.STOPCLEANUP);
                rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                rseMessage.Data = new StopCleanup() { CleanupId = cleanUpId };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            }
        }

        /// <summary>
        /// Tells an agent its configuration changed so it can reload; the payload is empty and the
        /// event type alone carries the meaning.
        /// </summary>
        public static void NotifyConfigurationChanged(string AgentKey)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.CONFIGURATIONCHANGED);
                MachineAgent machineAgent = MachineAgentDataAccess.GetMachineAgent(AgentKey);
                // Unlike the other senders, an unknown agent key does not stop the post: the
                // message still goes out, just without MachineAgentId set.
                if (machineAgent != null)
                {
                    rseMessage.MachineAgentId = machineAgent.ID;
                }
                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            }
        }

        /// <summary>
        /// Reports that a backup was skipped, after checking the caller owns its backup
        /// configuration. It returns true or throws; it never returns false.
        /// </summary>
        public static bool RaiseBackupSkipped(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            // Resolves the backup to its configuration first, because ownership is recorded on the
            // configuration, not on each backup run.
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Ownership is checked on the resolved configuration id, so a backup id belonging to
            // another account fails here even if the agent key is the caller's own.
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.BACKUPCONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.OWNER);
            if (isOwner)
            {

                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.BACKUPSKIPPED);
                rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                // StoppedTime is stamped on this server in UTC at post time, not taken from the
                // agent.
                rseMessage.Data = new BackupSkipped()
                {
                    BackupConfigurationId = backupConfigurationId,
                    BackupId = backupId,
                    StoppedTime = DateTime.UtcNow
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                return true;
            }
            else
            {
                // LogException returns the exception, which is thrown here; the method name string
                // identifies the source in the log and must be kept in step if the method is
                // renamed.
                throw DorrevioException.LogException("RSEDataAccess", "RaiseBackupSkipped", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Commands an agent to stop a running backup; the same ownership check as
        /// RaiseBackupSkipped gates it, and it returns true or throws.
        /// </summary>
        public static bool NotifyStopBackup(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.BACKUPCONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.OWNER);
            if (isOwner)
            {

                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.STOPBACKUP);
                rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                // The payload shape is the same BackupCommand as NotifyStartBackup; only the event
                // type STOPBACKUP versus STARTBACKUP tells the agent which action to take.
                rseMessage.Data = new BackupCommand() { BackupConfigurationId = backupConfigurationId, BackupId = backupId };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStopBackup", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Announces that a backup has stopped, after the same configuration-ownership check; the
        /// payload adds a UTC stop time alongside the ids.
        /// </summary>
        public static bool RaiseBackupStopped(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.BACKUPCONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.OWNER);
            if (isOwner)
            {

                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.BACKUPSTOPPED);
                rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                rseMessage.Data = new BackupStopped()
                {
                    BackupConfigurationId = backupConfigurationId,
                    BackupId = backupId,
                    StoppedTime = DateTime.UtcNow
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "RaiseBackupStopped", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Sends a full restore command built from a stored Restore plus the file patterns to
        /// include and exclude. Access is checked with CREATE on the restore, not OWNER, so it is
        /// the one restore path gated on that access type.
        /// </summary>
        public static void NotifyStartRestore(string AgentKey, Restore restore, VolumeConfiguration volumeDetails, List<RestoreFile> includedFiles, List<RestoreFile> excludedFiles)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // restore is dereferenced for its ID before any check, so a null restore throws a
            // NullReferenceException rather than the forbidden exception.
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.RESTORE, restore.ID, ENTITY_ACCESS_TYPE.CREATE);
            if (isOwner)
            {
                List<StartRestoreFileItem> InclusionFiles = new List<StartRestoreFileItem>();
                // Each RestoreFile becomes a pattern plus a type name. Parallel.ForEach throws on
                // a null list, yields an empty list for an empty one, and does not keep input
                // order, so the agent must not rely on the order of Inclusions.
                Parallel.ForEach(includedFiles, (file) =>
                {
                    StartRestoreFileItem includedFileItem = new StartRestoreFileItem();
                    includedFileItem.Pattern = file.FilePath;
                    includedFileItem.Type = file.FileItemType.ToString();
                    // List<T> is not thread-safe, so every Add from the parallel workers is
                    // serialised on the list itself; without the lock items could be lost or the
                    // list corrupted.
                    lock (InclusionFiles)
                    {
                        InclusionFiles.Add(includedFileItem);
                    }
                });

                // Same conversion for exclusions, with its own lock object so the two lists never
                // block each other.
                List<StartRestoreFileItem> ExclusionFiles = new List<StartRestoreFileItem>();
                Parallel.ForEach(excludedFiles, (file) =>
                {
                    StartRestoreFileItem excludedFileItem = new StartRestoreFileItem();
                    excludedFileItem.Pattern = file.FilePath;
                    excludedFileItem.Type = file.FileItemType.ToString();
                    lock (ExclusionFiles)
                    {
                        ExclusionFiles.Add(excludedFileItem);
                    }
                });

                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.STARTRESTORE);
                // The target id comes from the restore's destination machine, not from looking up
                // AgentKey, so the scope's agent and the MachineAgentId can name different agents
                // if the caller passes a different key.
                rseMessage.MachineAgentId = restore.DestinationMachine.ID;
                rseMessage.Data = new StartRestore()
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
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStartRestore", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                                   new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Commands an agent to start a backup run; gated by ownership of the backup's
        /// configuration and returns true or throws.
        /// </summary>
        public static bool NotifyStartBackup(string AgentKey, int backupId)
        {
            BackupDataAccess backupDataAccess = new BackupDataAccess();
            int backupConfigurationId = backupDataAccess.GetBackupConfigurationIdForBackup(backupId);

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.BACKUPCONFIGURATION, backupConfigurationId, ENTITY_ACCESS_TYPE.OWNER);
            if (isOwner)
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.STARTBACKUP);
                rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                rseMessage.Data = new BackupCommand() { BackupConfigurationId = backupConfigurationId, BackupId = backupId };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);

                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStartBackup", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Tells an agent to shut down. The caller supplies the machine agent id, so no lookup or
        /// access check is made, and Succeeded is set to true up front.
        /// </summary>
        public static void NotifyShutdown(string AgentKey, int machineAgentId)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.SHUTDOWN);
            rseMessage.Succeeded = true;
            rseMessage.MachineAgentId = machineAgentId;
            rseMessage.Data = new ShutdownMessage();

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
        }

        /// <summary>
        /// Asks an agent to upload its logs to UploadPath and returns the request id so later
        /// LOGUPLOADSTARTED and LOGUPLOADFINISHED events can be tied to it.
        /// </summary>
        public static string NotifyRequestLogs(string AgentKey, string UploadPath)
        {
            RSEScope scope = GetScope(AgentKey);

            // This constructor overload is given a new Guid, and the payload copies
            // rseMessage.RequestId, so the envelope and the RequestLogs body carry the same id.
            RSEData rseMessage = new RSEData(RSEEventType.REQUESTLOGS, Guid.NewGuid());
            rseMessage.Data = new RequestLogs
            {
                RequestId = rseMessage.RequestId,
                UploadPath = UploadPath
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            // The id returned is the one just sent, which callers pass back as LogRequestId to the
            // two methods below.
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Relays that an agent began uploading logs for an earlier request; the request id travels
        /// in the payload, and the envelope is built without a new Guid.
        /// </summary>
        public static string NotifyLogUploadStarted(string AgentKey, string LogRequestId, int machineAgentId)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.LOGUPLOADSTARTED);
            rseMessage.MachineAgentId = machineAgentId;
            rseMessage.Data = new RequestLogs
            {
                RequestId = LogRequestId
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            // Returns the envelope's RequestId, which this method never sets; the original log
            // request id lives in the payload.
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Relays that an agent finished uploading logs; built exactly like NotifyLogUploadStarted
        /// apart from the event type.
        /// </summary>
        public static string NotifyLogUploadFinished(string AgentKey, string LogRequestId, int machineAgentId)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.LOGUPLOADFINISHED);
            rseMessage.MachineAgentId = machineAgentId;
            rseMessage.Data = new RequestLogs
            {
                RequestId = LogRequestId
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Requests a folder listing from an agent. Two messages are posted in order: an ACTIVATED
        /// real-time wake-up, then the BROWSEFOLDER request, whose id is returned for matching the
        /// reply.
        /// </summary>
        public static string NotifyBrowseFolder(string AgentKey, string parentFolderPath)
        {
            // Posted before the browse request, so an agent in slower polling mode is switched to
            // real time before it reads the browse message.
            AwakenAgentToRealTime(AgentKey);

            RSEScope scope = GetScope(AgentKey);
            // Normalises null to an empty pattern, e.g. null becomes "" while "C:\\Data" passes
            // through unchanged, so the agent never receives a null Pattern.
            if (String.IsNullOrEmpty(parentFolderPath))
            {
                parentFolderPath = String.Empty;
            }
            RSEData rseMessage = new RSEData(RSEEventType.BROWSEFOLDER, Guid.NewGuid());
            rseMessage.Data = new BrowseFolder()
            {
                Pattern = parentFolderPath
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Browses a folder inside a stored backup snapshot rather than the live disk; same
        /// wake-then-request order and null-path handling as NotifyBrowseFolder, with the
        /// configuration, snapshot and volume added.
        /// </summary>
        public static string NotifyBrowseBackup(string AgentKey, string parentFolderPath, int backupConfigurationId, int snapshotId, VolumeConfiguration volumeSource)
        {
            using (new ScopeLog())
            {
                // The wake-up runs inside this method's ScopeLog and also opens its own.
                AwakenAgentToRealTime(AgentKey);

                RSEScope scope = GetScope(AgentKey);
                if (String.IsNullOrEmpty(parentFolderPath))
                {
                    parentFolderPath = String.Empty;
                }
                RSEData rseMessage = new RSEData(RSEEventType.BROWSEBACKUP, Guid.NewGuid());
                rseMessage.Data = new BrowseBackup()
                {
                    BackupConfigurationId = backupConfigurationId,
                    SnapshotId = snapshotId,
                    Pattern = parentFolderPath,
                    VolumeSource = volumeSource
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                return rseMessage.RequestId;
            }
        }

        /// <summary>
        /// Announces that a restore stopped. The restore is loaded from the remote store when its
        /// source datacenter differs from this one, and the caller must own the restore's
        /// destination machine agent.
        /// </summary>
        public static bool RaiseRestoreStopped(string AgentKey, int restoreId)
        {
            RestoreDataAccess restoreDataAccess = new RestoreDataAccess();
            string restoreSourceDataCenter = restoreDataAccess.GetRestoreSourceDatacenter(restoreId);
            Restore restore = null;

            // A plain string comparison of datacenter names; any difference, including case, takes
            // the remote lookup path.
            if (restoreSourceDataCenter != DorrevioUtil.GetWhereAmI())
            {
                restore = restoreDataAccess.GetRestoreRemoteAgent(restoreId);
            }
            else
            {
                restore = restoreDataAccess.GetRestore(restoreId);
            }

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // The check is on the destination machine agent, not the restore entity, so ownership
            // of the machine that receives the files is what grants the right to announce the
            // stop. A null restore throws here.
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.MACHINEAGENT, restore.DestinationMachine.ID, ENTITY_ACCESS_TYPE.OWNER);
            if (isOwner)
            {

                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.RESTORESTOPPED);
                rseMessage.MachineAgentId = restore.DestinationMachine.ID;
                rseMessage.Data = new RestoreStopped()
                {
                    BackupConfigurationId = restore.BackupConfigurationId,
                    RestoreId = restoreId,
                    StoppedTime = DateTime.UtcNow
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                return true;
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "RaiseRestoreStopped", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Announces that a cleanup stopped, after checking the caller owns the machine agent
        /// identified by AgentKey; returns true or throws.
        /// </summary>
        public static bool RaiseCleanupStopped(string AgentKey, int cleanupId)
        {
            using (new ScopeLog())
            {
                // The agent is looked up before the check, so an unknown key throws a
                // NullReferenceException instead of the forbidden exception.
                int machineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.MACHINEAGENT, machineAgentId, ENTITY_ACCESS_TYPE.OWNER);
                if (isOwner)
                {

                    RSEScope scope = GetScope(AgentKey);

                    RSEData rseMessage = new RSEData(RSEEventType.CLEANUPSTOPPED);
                    rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                    rseMessage.Data = new CleanupStopped()
                    {
                        CleanupId = cleanupId
                    };

                    string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                    RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                    return true;
                }
                else
                {
                    throw DorrevioException.LogException("RSEDataAccess", "RaiseCleanupStopped", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                    new DorrevioDirectObjectReferenceException());
                }
            }
        }

        /// <summary>
        /// Commands an agent to stop a restore, checking OWNER access on the restore itself; the
        /// restore's backup configuration id is loaded only after the check passes.
        /// </summary>
        public static void NotifyStopRestore(string AgentKey, int restoreId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            bool isOwner = authorizationDataAccess.HasEntityAccess(ENTITY.RESTORE, restoreId, ENTITY_ACCESS_TYPE.OWNER);
            if (isOwner)
            {
                RSEScope scope = GetScope(AgentKey);
                RestoreDataAccess restoreDataAccess = new RestoreDataAccess();
                // Always reads through the local GetRestore, unlike RaiseRestoreStopped, which
                // also handles restores whose source is another datacenter.
                int backupConfigurationId = restoreDataAccess.GetRestore(restoreId).BackupConfigurationId;

                RSEData rseMessage = new RSEData(RSEEventType.STOPRESTORE);
                rseMessage.MachineAgentId = MachineAgentDataAccess.GetMachineAgent(AgentKey).ID;
                rseMessage.Data = new StopRestore() { RestoreId = restoreId, BackupConfigurationId = backupConfigurationId };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            }
            else
            {
                throw DorrevioException.LogException("RSEDataAccess", "NotifyStopRestore", ERROR_CODE.DORREVIO_FORBIDDEN, ERROR_SEVERITY.MAJOR,
                                                new DorrevioDirectObjectReferenceException());
            }
        }

        /// <summary>
        /// Asks an agent to verify a volume password that is already encrypted and hex-encoded by
        /// the caller; the value is passed through unchanged and never decrypted here.
        /// </summary>
        public static string NotifyVerifyVolumePassword(string AgentKey, string EncryptedPassword, string volumeUri, string volumeFailoverUri)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.VERIFYVOLUMEPASSWORD);
            // VolumeFailoverUri is normalised so null becomes "", while a non-empty value passes
            // through unchanged.
            rseMessage.Data = new VerifyVolumePassword()
            {
                EncryptedPasswordHex = EncryptedPassword,
                VolumeUri = volumeUri,
                VolumeFailoverUri = String.IsNullOrEmpty(volumeFailoverUri)? String.Empty: volumeFailoverUri
            };

            // No request id is supplied to the constructor here; the returned RequestId is
            // whatever RSEData holds by default.
            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Asks an agent to turn on encryption for a volume using the caller's encrypted password;
        /// the fields are copied from the request model with the same empty-string failover rule.
        /// </summary>
        public static string NotifyEnableVolumeEncryption(string AgentKey, CreateVolumePassword createVolumePassword)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.ENABLEVOLUMEENCRYPTION);
            rseMessage.Data = new CreateVolumePasswordMessage()
            {
                EncryptedPasswordHex = createVolumePassword.EncryptedPasswordHex,
                VolumeUri = createVolumePassword.VolumeUri,
                VolumeFailoverUri = String.IsNullOrEmpty(createVolumePassword.VolumeFailoverUri)? String.Empty : createVolumePassword.VolumeFailoverUri
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Relays an agent's answer to an encryption request. Succeeded and RequestId are copied
        /// from the confirmation so listeners can match this event to the original
        /// ENABLEVOLUMEENCRYPTION request; the payload itself is empty.
        /// </summary>
        public static string NotifyVolumeEncryptionEnabled(string AgentKey, AgentConfirmation agentConfirmation)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.VOLUMEENCRYPTIONENABLED);
            rseMessage.Succeeded = agentConfirmation.Succeeded;
            rseMessage.RequestId = agentConfirmation.RequestId;
            rseMessage.Data = new VolumeEncryptionEnabledMessage();

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Asks an agent to change a volume password, sending both the old and new encrypted hex
        /// values so it can check the old one before switching.
        /// </summary>
        public static string NotifyChangeVolumePassword(string AgentKey, ChangeVolumePassword changeVolumePassword)
        {
            using (new ScopeLog())
            {
                RSEScope scope = GetScope(AgentKey);

                RSEData rseMessage = new RSEData(RSEEventType.CHANGEVOLUMEPASSWORD);
                rseMessage.Data = new ChangeVolumePasswordMessage()
                {
                    OldEncryptedPasswordHex = changeVolumePassword.OldEncryptedPasswordHex,
                    NewEncryptedPasswordHex = changeVolumePassword.NewEncryptedPasswordHex,
                    VolumeUri = changeVolumePassword.VolumeUri,
                    VolumeFailoverUri = String.IsNullOrEmpty(changeVolumePassword.VolumeFailoverUri)? String.Empty : changeVolumePassword.VolumeFailoverUri
                };

                string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
                RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
                return rseMessage.RequestId;
            }
        }

        /// <summary>
        /// Relays an agent's answer to a password change, copying the success flag and the request
        /// id from the confirmation, as NotifyVolumeEncryptionEnabled does.
        /// </summary>
        public static string NotifyVolumePasswordChanged(string AgentKey, AgentConfirmation agentConfirmation)
        {
            RSEScope scope = GetScope(AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.VOLUMEPASSWORDCHANGED);
            rseMessage.Succeeded = agentConfirmation.Succeeded;
            rseMessage.RequestId = agentConfirmation.RequestId;
            rseMessage.Data = new VolumePasswordChangedMessage();

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }

        /// <summary>
        /// Announces a newly registered agent to its account. The scope is built from the agent's
        /// own key and the current login's account, and the payload copies the machine's name,
        /// datacenter, OS, architecture and status.
        /// </summary>
        public static string NotifyAgentRegistered(MachineAgent machineAgent)
        {
            RSEScope scope = GetScope(machineAgent.AgentKey);

            RSEData rseMessage = new RSEData(RSEEventType.AGENTREGISTERED);
            rseMessage.MachineAgentId = machineAgent.ID;
            // Succeeded is set to true unconditionally; this method is only meant to report
            // registrations that have already completed.
            rseMessage.Succeeded = true;
            rseMessage.Data = new AgentRegistered
            {
                MachineName = machineAgent.MachineName,
                Datacenter = machineAgent.Datacenter,
                OperatingSystem = machineAgent.OS,
                OperatingSystemVersion = machineAgent.OSVersion,
                Architecture = machineAgent.Architecture,
                Status = machineAgent.Status
            };

            string authToken = LoginTicketDataAccess.GetCurrent().AuthToken;
            RSEManager.PostMessage(scope, rseMessage, authToken: authToken);
            return rseMessage.RequestId;
        }
    }
}

/*
 * Manages backup configurations for the current cloud account. It reads them with a computed next
 * run time, writes changes, and tells the owning agent when its configuration changes. Reads
 * mostly go through _backupConfigDataAccess and writes mostly through _backupDB. The account
 * always comes from the current login ticket rather than from a parameter. Next run times come
 * from a fresh BackupManager for each configuration, and a DateTime.MinValue result is stored as a
 * null NextScheduledRun. Several mutations write first and then call
 * NotifyBackupConfigurationChanged, which resolves the configuration's agent key and signals that
 * agent through AgentManager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


using Dorrevio.Net.Core.CloudRequestHandling;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.SiblingAPIs;
using Dorrevio.Net.Utility;

using log4net;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.Managers.Configuration;

namespace Dorrevio.Net.Managers
{
    /// <summary>
    /// Only the authorization manager is injected. The class creates both data-access objects
    /// itself, and builds each AgentManager, BackupManager and ConfigurationManager inside the call
    /// that uses it.
    /// </summary>
    public class BackupConfigurationManager : IBackupConfigurationManager
    {
        /// <summary>
        /// Handles account-scoped configuration reads, single configuration and schedule lookups,
        /// email preference reads and the active flag update.
        /// </summary>
        readonly IBackupConfigurationDataAccess _backupConfigDataAccess;
        readonly IAuthorizationManager _authorizationManager;

        /// <summary>
        /// Handles the remaining writes and resolves the agent key for a configuration.
        /// </summary>
        private BackupDataAccess _backupDB = new BackupDataAccess();

        public BackupConfigurationManager(IAuthorizationManager authorizationManager)
        {
            this._backupConfigDataAccess = new BackupConfigurationDataAccess();
            this._authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Returns the current account's configurations for one machine agent. Each one gets
        /// Schedule.NextScheduledRun filled in, and none is filtered out here.
        /// </summary>
        public List<BackupConfigurationDetails> GetBackupConfigurationsForMachineAgent(int machineAgentID)
        {
            using (var scopeLog = new ScopeLog())
            {
                // The account id is read from the caller's login ticket, so a caller can only list
                // configurations of its own account.
                var cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;
                var results = this._backupConfigDataAccess.GetBackupConfigurations(cloudAccountId, machineAgentID);

                foreach (var detail in results)
                {
                    DateTime? nextTimeStamp = null;
                    var backupManager = new BackupManager(this._authorizationManager);
                    nextTimeStamp = backupManager.GetNextScheduledTime(detail.Schedule);
                    // A MinValue result means there is no upcoming run. For example, a schedule
                    // for which GetNextScheduledTime yields DateTime.MinValue ends with
                    // NextScheduledRun set to null.
                    if (nextTimeStamp == DateTime.MinValue)
                    { nextTimeStamp = null; }

                    detail.Schedule.NextScheduledRun = nextTimeStamp;
                }

                return results;
            }
        }
        /// <summary>
        /// Returns null when the data access finds no row. The next-run computation runs only for a
        /// configuration that was found.
        /// </summary>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId)
        {
            using (var scopeLog = new ScopeLog())
            {
                var results = this._backupConfigDataAccess.GetBackupConfiguration(backupConfigurationId);
                if (results != null)
                {
                    var backupManager = new BackupManager(this._authorizationManager);
                    DateTime? nextTimeStamp = backupManager.GetNextScheduledTime(results.Schedule);
                    if (nextTimeStamp == DateTime.MinValue)
                    { nextTimeStamp = null; }
                    // MinValue converted to UTC is also treated as no run, so both the raw and the
                    // converted sentinel map to null.
                    if (nextTimeStamp == TimeZoneInfo.ConvertTimeToUtc(DateTime.MinValue))
                    { nextTimeStamp = null; }
                    results.Schedule.NextScheduledRun = nextTimeStamp;
                }

                return results;
            }
        }
        /// <summary>
        /// Tells the agent that owns the configuration to reload it. The agent key is looked up on
        /// every call, so the configuration must still resolve to an agent when this runs.
        /// </summary>
        void NotifyBackupConfigurationChanged(int backupConfigurationId)
        {
             
            AgentManager agentManager = new AgentManager(this.GetAgentKeyForBackupConfiguration(backupConfigurationId));
            agentManager.NotifyConfigurationChanged();
        }
        public string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
        {
            return _backupDB.GetAgentKeyForBackupConfiguration(backupConfigurationId);
        }
        public EmailPreferences GetEmailPreferences(int backupConfigurationId)
        {
            return this._backupConfigDataAccess.GetEmailPreferences(backupConfigurationId);
        }
        /// <summary>
        /// Checks run in a fixed order. A non-positive id fails with INVALID_BACKUP_CONFIGURATION
        /// before any database read. A missing or IsDeleted configuration then fails with
        /// BACKUP_CONFIGURATION_NOT_FOUND. Only after both checks pass is the flag written and the
        /// agent notified.
        /// </summary>
        public void UpdateActive(int backupConfigurationId, bool isActive)
        {
            using (var scopeLog = new ScopeLog())
            {
                if (backupConfigurationId <= 0)
                {
                    string errorMessage = "Invalid backupConfigurationId supplied when toggling active state.";
                    throw DorrevioException.LogException(errorMessage, ERROR_CODE.INVALID_BACKUP_CONFIGURATION, ERROR_SEVERITY.ERROR, new ArgumentException(errorMessage));
                }

                var backupConfig = this._backupConfigDataAccess.GetBackupConfiguration(backupConfigurationId);
                if (backupConfig == null || backupConfig != null && backupConfig.Config.IsDeleted)
                {
                    string errorMessage = "Cannot update active status because backup configuration could not be found or has been deleted.";
                    throw DorrevioException.LogException(errorMessage, ERROR_CODE.BACKUP_CONFIGURATION_NOT_FOUND, ERROR_SEVERITY.ERROR, new DorrevioDirectObjectReferenceException(errorMessage));
                }

                this._backupConfigDataAccess.UpdateActive(backupConfigurationId, isActive);
                this.NotifyBackupConfigurationChanged(backupConfigurationId);
            }
        }

        /// <summary>
        /// Tags each passed object in place with the configuration id and its include or exclude
        /// filter. Inclusions are added before exclusions, and the combined list goes to _backupDB
        /// in one call. exclusions may be null, in which case only inclusions are stored;
        /// inclusions must not be null because it is enumerated directly.
        /// </summary>
        public void SetBackupConfigurationFiles(int backupConfigId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions)
        {
            IList<BackupRestoreFile> files = new List<BackupRestoreFile>();

            foreach (BackupRestoreFile includedFile in inclusions)
            {
                includedFile.JobId = backupConfigId;
                includedFile.Filter = FileEnum.Include;
                files.Add(includedFile);
            }

            if (exclusions != null)
            {
                foreach (BackupRestoreFile excludedFile in exclusions)
                {
                    excludedFile.JobId = backupConfigId;
                    excludedFile.Filter = FileEnum.Exclude;
                    files.Add(excludedFile);
                }
            }

            _backupDB.SetBackupConfigurationFiles(backupConfigId, files);

            this.NotifyBackupConfigurationChanged(backupConfigId);
        }

        /// <summary>
        /// Update Backup Configuration details
        /// </summary>
        public void UpdateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            // Writes the configuration as given. Unlike the schedule and file setters, this sends
            // no agent notification.
            _backupDB.UpdateBackupConfiguration(backupConfiguration);
        }

        /// <summary>
        /// Set IsDeleted to true to mark as deleted
        /// </summary>
        public void DeleteBackupConfiguration(int backupConfigurationId)
        {
            // The key is captured before the delete, so the notification goes to the agent that
            // owned the configuration.
            string key = this.GetAgentKeyForBackupConfiguration(backupConfigurationId);
            _backupDB.DeleteBackupConfiguration(backupConfigurationId);
             
            var manager = new AgentManager(key);
            manager.NotifyConfigurationChanged();
        }
        /// <summary>
        /// Works like the per-agent read but covers every agent in the account, because null is
        /// passed as the machine agent filter.
        /// </summary>
        public List<BackupConfigurationDetails> GetBackupConfigurationForCurrentProject()
        {
            using (var scopeLog = new ScopeLog())
            {
                string cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;
                var results = this._backupConfigDataAccess.GetBackupConfigurations(cloudAccountId, null);

                // Iterations run concurrently. Each builds its own BackupManager and writes only
                // to its own detail's schedule.
                Parallel.ForEach<BackupConfigurationDetails>(results, detail =>
                {
                    DateTime? nextTimeStamp = null;
                    var backupManager = new BackupManager(this._authorizationManager);
                    nextTimeStamp = backupManager.GetNextScheduledTime(detail.Schedule);
                    // Treats both DateTime.MinValue and MinValue passed through ToUniversalTime as
                    // no next run.
                    if (nextTimeStamp == DateTime.MinValue || nextTimeStamp == DateTime.MinValue.ToUniversalTime())
                    { nextTimeStamp = null; }

                    detail.Schedule.NextScheduledRun = nextTimeStamp;
                });

                return results;
            }
        }
        /// <summary>
        /// Create new Backup Schedule
        /// </summary>
        public int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule)
        {
            using (var scopeLog = new ScopeLog())
            {
                // Acts as an upsert, and the lookup result is used without a null check. A
                // BackupConfigurationId of zero or less counts as no existing schedule, so a new
                // row is inserted and its id is kept. Otherwise the existing ID is copied onto the
                // incoming schedule and that row is updated. For example, an existing schedule
                // with ID 7 causes an update, and the method returns 7.
                var existingSchedule = this._backupConfigDataAccess.GetBackupConfigurationSchedule(schedule.BackupConfigurationId);
                if (existingSchedule.BackupConfigurationId <= 0) // update will be default value
                { schedule.ID = this._backupDB.CreateBackupConfigurationSchedule(schedule); }
                else
                {
                    schedule.ID = existingSchedule.ID;
                    this._backupDB.UpdateBackupConfigurationSchedule(schedule);
                }

                this.NotifyBackupConfigurationChanged(schedule.BackupConfigurationId);

                return schedule.ID;
            }
        }

        /// <summary>
        /// Update existing Backup Schedule
        /// </summary>
        public void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule schedule)
        {
            // Updates the row by the schedule's own ID, then notifies the agent found through its
            // BackupConfigurationId.
            _backupDB.UpdateBackupConfigurationSchedule(schedule);

            this.NotifyBackupConfigurationChanged(schedule.BackupConfigurationId);
        }

        /// <summary>
        /// Insert OR Update E-Mail Preferences
        /// </summary>
        public void InsertUpdateEmailPreferences(EmailPreferences model)
        {
            // The choice between insert and update is left to _backupDB, and no agent notification
            // is sent.
            _backupDB.InsertUpdateEmailPreferences(model);
        }
        /// <summary>
        /// Requires a SourceMachine. The row is inserted first, and its id is returned only after
        /// ConfigurationManager has ensured a vault exists for that machine. Without a machine it
        /// throws with DEBUG severity and writes nothing.
        /// </summary>
        public int CreateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            using (var scopeLog = new ScopeLog())
            {
                if (backupConfiguration.SourceMachine != null)
                {
                    var id = this._backupDB.InsertBackupConfiguration(backupConfiguration);
                    var configManager = new ConfigurationManager(this._authorizationManager);
                    configManager.CreateVaultIfDoesntExist(backupConfiguration.SourceMachine);
                    return id;
                }
                else
                {
                    throw DorrevioException.LogException("Cannot create a configuration without assigning it to a machine", ERROR_CODE.INVALID_BACKUP_CONFIGURATION, ERROR_SEVERITY.DEBUG, new Exception());
                }
            }
        }
        /// <summary>
        /// Chooses the source by exact, case-sensitive comparison with the local datacenter name. A
        /// match reads locally, including the next-run computation; any other value goes to the
        /// remote CloudBackup call.
        /// </summary>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId, string sourceDatacenter)
        {
            string thisDatacenter = DorrevioUtil.GetWhereAmI();

            if (sourceDatacenter == thisDatacenter)
            {
                return this.GetBackupConfiguration(backupConfigurationId);
            }
            else
            {
                return CloudBackup.GetBackupConfigurationRemote(backupConfigurationId, sourceDatacenter);
            }
        }
    }
}

/*
 * Manages backup configurations for the account on the current login ticket. Reads go through the
 * configuration data-access object, and each result's schedule gets its next run time from
 * BackupManager.GetNextScheduledTime, with DateTime.MinValue turned into null to mean no upcoming
 * run. Writes go through BackupDataAccess. Most writes that change files, schedule or active state
 * end by looking up the agent key for the configuration and telling that agent its configuration
 * changed. Reads for a datacenter other than the local one are forwarded to a remote call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.SiblingAPIs;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Billing;

namespace Dorrevio.Net.Managers
{
    public class BackupConfigurationManager : IBackupConfigurationManager
    {
        /// <summary>
        /// Handles inserts, updates, deletes and the agent-key lookup, while
        /// _backupConfigDataAccess serves the read side and active-state updates.
        /// </summary>
        private BackupDataAccess _backupDB = new BackupDataAccess();

        private readonly IBackupConfigurationDataAccess _backupConfigDataAccess;
        private readonly IAuthorizationManager _authorizationManager;

        /// <summary>
        /// The authorization manager is handed on to every BackupManager and ConfigurationManager
        /// this class creates.
        /// </summary>
        public BackupConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _backupConfigDataAccess = new BackupConfigurationDataAccess();
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// The account comes from the current login ticket, not from a parameter, so only that
        /// account's configurations for the given agent are returned.
        /// </summary>
        public List<BackupConfigurationDetails> GetBackupConfigurationsForMachineAgent(int machineAgentID)
        {
            using (new ScopeLog())
            {
                var accountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

                var configurations = _backupConfigDataAccess.GetBackupConfigurations(accountId, machineAgentID);
                foreach (var c in configurations)
                {
                    DateTime? dtScheduledTime = null;
                    var backupMgr = new BackupManager(_authorizationManager);
                    dtScheduledTime = backupMgr.GetNextScheduledTime(c.Schedule);
                    // A MinValue result means there is no next run, so it is stored as null
                    // instead of as a real date.
                    if (dtScheduledTime == DateTime.MinValue)
                        dtScheduledTime = null;
                    c.Schedule.NextScheduledRun = dtScheduledTime;
                }
                return configurations;
            }

        }

        /// <summary>
        /// Returns null when no configuration has this id; otherwise the schedule's
        /// NextScheduledRun is filled in before returning.
        /// </summary>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                var backupConfigurationDetails = _backupConfigDataAccess.GetBackupConfiguration(backupConfigurationId);
                if (backupConfigurationDetails != null)
                {
                    var backupMgr = new BackupManager(_authorizationManager);
                    DateTime? dtScheduledTime = backupMgr.GetNextScheduledTime(backupConfigurationDetails.Schedule);
                    if (dtScheduledTime == DateTime.MinValue)
                    {
                        dtScheduledTime = null;
                    }
                    // Also treats MinValue converted to UTC as no run. On a server at UTC−5 that
                    // value is 05:00 on the first day of year 1, which is not equal to MinValue
                    // itself.
                    if (dtScheduledTime == DateTime.MinValue || dtScheduledTime == TimeZoneInfo.ConvertTimeToUtc(DateTime.MinValue))
                    {
                        dtScheduledTime = null;
                    }
                    backupConfigurationDetails.Schedule.NextScheduledRun = dtScheduledTime;
                }
                return backupConfigurationDetails;
            }
        }

        /// <summary>
        /// Resolves the owning agent from the configuration id and signals it to reload, so the
        /// agent picks up the stored change.
        /// </summary>
        private void NotifyBackupConfigurationChanged(int backupConfigurationId)
        {
            var agentKey = GetAgentKeyForBackupConfiguration(backupConfigurationId);
            AgentManager agentManager = new AgentManager(agentKey);
            agentManager.NotifyConfigurationChanged();
        }

        public string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
        {
            return _backupDB.GetAgentKeyForBackupConfiguration(backupConfigurationId);
        }

        public EmailPreferences GetEmailPreferences(int backupConfigurationId)
        {
            return _backupConfigDataAccess.GetEmailPreferences(backupConfigurationId);
        }

        /// <summary>
        /// Updates whether the backup configuration is enabled or disabled
        /// </summary>
        /// <param name="backupConfigurationId">Backup configuration ID</param>
        /// <param name="isActive">Whether the configuration should be active</param>
        public void UpdateActive(int backupConfigurationId, bool isActive)
        {
            using (new ScopeLog())
            {
                // Ids of zero or less are rejected with API_INVALID_ARG before any database
                // access.
                if (backupConfigurationId <= 0)
                {
                    var errorMessage = "Invalid backupConfigurationId supplied when toggling active state.";
                    throw DorrevioException.LogException(errorMessage, ERROR_CODE.API_INVALID_ARG, ERROR_SEVERITY.Error, new ArgumentException(errorMessage));
                }

                // retrieve the backup configuration and issue an exception if it could not be found
                var backupConfiguration = _backupConfigDataAccess.GetBackupConfiguration(backupConfigurationId);
                // A soft-deleted configuration is handled the same as a missing one, so its active
                // flag cannot be toggled.
                if (backupConfiguration == null || (backupConfiguration != null && backupConfiguration.Config.IsDeleted))
                {
                    var errorMessage = "Cannot update active status because backup configuration could not be found or has been deleted.";
                    throw DorrevioException.LogException(errorMessage, ERROR_CODE.API_BACKUP_CONFIGURATION_NOT_FOUND, ERROR_SEVERITY.Error, new DorrevioDirectObjectReferenceException(errorMessage));
                }

                // update the configuration's active status
                _backupConfigDataAccess.UpdateActive(backupConfigurationId, isActive);

                // trigger an event to propagate the configuration change
                NotifyBackupConfigurationChanged(backupConfigurationId);
            }
        }

        /// <summary>
        /// Set backup configuration files
        /// </summary>
        public void SetBackupConfigurationFiles(int backupConfigId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions)
        {
            // Merges both lists into one and overwrites JobId and Filter on the caller's objects.
            // For example, two inclusions and one exclusion give three rows: two Include and one
            // Exclude.
            IList<BackupRestoreFile> files = new List<BackupRestoreFile>();
            foreach (BackupRestoreFile inclusion in inclusions)
            {
                inclusion.JobId = backupConfigId;
                inclusion.Filter = FileEnum.Include;
                files.Add(inclusion);
            }

            // Only exclusions may be null; inclusions is enumerated without a check.
            if (exclusions != null)
            {
                foreach (BackupRestoreFile exclusion in exclusions)
                {
                    exclusion.JobId = backupConfigId;
                    exclusion.Filter = FileEnum.Exclude;
                    files.Add(exclusion);
                }
            }

            // The merged list is stored in one call, and the agent is notified only after that
            // call returns.
            _backupDB.SetBackupConfigurationFiles(backupConfigId, files);

            NotifyBackupConfigurationChanged(backupConfigId);
        }

        /// <summary>
        /// This update, like InsertUpdateEmailPreferences, sends no agent notification.
        /// </summary>
        public void UpdateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            _backupDB.UpdateBackupConfiguration(backupConfiguration);
        }

        public void DeleteBackupConfiguration(int backupConfigurationId)
        {
            // The key is read before the delete because the lookup goes by configuration id.
            var agentKey = GetAgentKeyForBackupConfiguration(backupConfigurationId);
            _backupDB.DeleteBackupConfiguration(backupConfigurationId);
            AgentManager agentManager = new AgentManager(agentKey);
            agentManager.NotifyConfigurationChanged();
        }

        /// <summary>
        /// Passes null where GetBackupConfigurationsForMachineAgent passes an agent id, then fills
        /// the next run times.
        /// </summary>
        public List<BackupConfigurationDetails> GetBackupConfigurationForCurrentProject()
        {
            using (new ScopeLog())
            {
                var accountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

                var configurations = _backupConfigDataAccess.GetBackupConfigurations(accountId, null);
                // Each parallel iteration creates its own BackupManager and writes only to its own
                // item's schedule.
                Parallel.ForEach(configurations, detail =>
                {
                    DateTime? dtScheduledTime = null;
                    var backupMgr = new BackupManager(_authorizationManager);
                    dtScheduledTime = backupMgr.GetNextScheduledTime(detail.Schedule);
                    // ToUniversalTime treats MinValue as local time. West of UTC it yields a later
                    // value, which is also taken to mean no run.
                    if (dtScheduledTime == DateTime.MinValue || dtScheduledTime == DateTime.MinValue.ToUniversalTime())
                    {
                        dtScheduledTime = null;
                    }
                    detail.Schedule.NextScheduledRun = dtScheduledTime;
                });
                return configurations;
            }
        }

        /// <summary>
        /// Acts as an upsert. It inserts the schedule and takes the new ID when none exists;
        /// otherwise it reuses the stored ID and updates it. Either way it notifies the agent and
        /// returns schedule.ID.
        /// </summary>
        public int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule)
        {
            using (new ScopeLog())
            {
                BackupConfigurationSchedule existingSchedule = _backupConfigDataAccess.GetBackupConfigurationSchedule(schedule.BackupConfigurationId);

                // A stored schedule whose BackupConfigurationId is zero or less counts as no
                // schedule.
                if (existingSchedule.BackupConfigurationId <= 0)
                {
                    schedule.ID = _backupDB.CreateBackupConfigurationSchedule(schedule);
                }
                else
                {
                    schedule.ID = existingSchedule.ID;
                    _backupDB.UpdateBackupConfigurationSchedule(schedule);
                }
                NotifyBackupConfigurationChanged(schedule.BackupConfigurationId);
                return schedule.ID;
            }
        }

        /// <summary>
        /// Unlike CreateBackupConfigurationSchedule, this does not look up an existing row, so the
        /// schedule's ID must already be set.
        /// </summary>
        public void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule schedule)
        {
            _backupDB.UpdateBackupConfigurationSchedule(schedule);
            NotifyBackupConfigurationChanged(schedule.BackupConfigurationId);
        }

        public void InsertUpdateEmailPreferences(EmailPreferences model)
        {
            _backupDB.InsertUpdateEmailPreferences(model);
        }

        /// <summary>
        /// The row is inserted before the vault check, so an exception from
        /// CreateVaultIfDoesntExist is raised after the insert has happened.
        /// </summary>
        public int CreateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            using (new ScopeLog())
            {
                if (backupConfiguration.SourceMachine != null)
                {
                    int id = _backupDB.InsertBackupConfiguration(backupConfiguration);

                    var configurationMgr = new ConfigurationManager(_authorizationManager);
                    configurationMgr.CreateVaultIfDoesntExist(backupConfiguration.SourceMachine);

                    return id;
                }
                else
                {
                    // A configuration without a source machine is refused with API_INVALID_ARG and
                    // logged at Info severity.
                    throw DorrevioException.LogException("Cannot create a configuration without assigning it to a machine", ERROR_CODE.API_INVALID_ARG, ERROR_SEVERITY.Info, new Exception());
                }
            }
        }

        /// <summary>
        /// The datacenter names are compared with ordinal, case-sensitive string equality. On a
        /// match the local read, with its next run time, is used; otherwise the remote call is
        /// used.
        /// </summary>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId, string sourceDatacenter)
        {
            string whereAmI = DorrevioUtil.GetWhereAmI();
            if (sourceDatacenter == whereAmI)
                return GetBackupConfiguration(backupConfigurationId);
            else
                return CloudBackup.GetBackupConfigurationRemote(backupConfigurationId, sourceDatacenter);
        }
    }
}

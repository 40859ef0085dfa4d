/*
 * Declares create, read, update and delete calls for backup configurations and their schedules.
 * Configurations can also be listed per machine agent or for the current project, and email
 * preferences can be saved.
 */
using System.Collections.Generic;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.Managers.Backups
{
    public interface IBackupConfigurationManager
    {
        /// <summary>
        /// Both create methods return an int, while the matching update methods return nothing.
        /// </summary>
        int CreateBackupConfiguration(BackupConfiguration config);
        int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule);
        void DeleteBackupConfiguration(int backupconfigurationID);
        BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId);
        List<BackupConfigurationDetails> GetBackupConfigurationForCurrentProject();
        List<BackupConfigurationDetails> GetBackupConfigurationsForMachineAgent(int machineAgentId);
        void InsertUpdateEmailPreferences(EmailPreferences notifyPreferences);
        /// <summary>
        /// Inclusions and exclusions are separate sequences for one configuration id, so both lists
        /// are supplied together in a single call.
        /// </summary>
        void SetBackupConfigurationFiles(int backupConfigId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions);
        void UpdateActive(int backupConfigurationId, bool isActive);
        void UpdateBackupConfiguration(BackupConfiguration viewModel);
        void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule viewModel);
    }
}

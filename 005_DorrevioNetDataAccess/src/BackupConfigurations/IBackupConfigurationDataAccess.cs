using System.Collections.Generic;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.DataAccess.BackupConfigurations
{
    public interface IBackupConfigurationDataAccess
    {
        /// <summary>
        /// Get the email prefereces for a backup configuration
        /// </summary>
        /// <param name="backupConfigurationId"></param>
        /// <returns></returns>
        EmailPreferences GetEmailPreferences( int backupConfigurationId );
        /// <summary>
        /// Return all scheduled backup configurations
        /// </summary>
        /// <returns></returns>
        List<BackupConfigurationSchedule> GetAllScheduledBackups();
        /// <summary>
        /// Get single backup configuration schedule
        /// </summary>
        /// <param name="backupConfigurationId"></param>
        /// <returns></returns>
        BackupConfigurationSchedule GetBackupConfigurationSchedule( int backupConfigurationId );
        /// <summary>
        /// Mark record for deleted record to signal other processes to delete backup configuration on machine.
        /// </summary>
        /// <param name="backupConfigurationId"></param>
        void UpdateActive( int backupConfigurationId, bool isActive );
        /// <summary>
        /// Get backup configuration
        /// </summary>
        /// <param name="backupConfigurationId"></param>
        /// <returns></returns>
        BackupConfigurationDetails GetBackupConfiguration ( int backupConfigurationId );
        /// <summary>
        /// Get backup configurations
        /// </summary>
        /// <param name="agentId"></param>
        /// <returns></returns>
        List<BackupConfigurationDetails> GetBackupConfigurations ( string projectId, int? agentId = null );
        
    }
}

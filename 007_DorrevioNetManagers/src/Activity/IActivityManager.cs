using Dorrevio.Net.Models.Activity;
using System.Collections.Generic;

namespace Dorrevio.Net.Managers.Activity
{
    /// <summary>
    /// Takes care of interfacing with data tier to supply the requested information
    /// </summary>
    public interface IActivityManager
    {
        List<ActivityItem> GetActivity();
        /// <summary>
        /// The ID is a backup configuration ID.
        /// </summary>
        ActivityItem GetActivityItemForBackup(int entityId);
        ActivityItem GetActivityItemForCleanup(int entityId);
        /// <summary>
        /// The ID is a restore ID; items may be completed from another datacenter.
        /// </summary>
        ActivityItem GetActivityItemForRestore(int entityId);
        List<ActivityItem> GetBackupActivity(int backupConfigurationId);
        List<ActivityItem> GetSystemActivity(int machineagentId);
    }
}

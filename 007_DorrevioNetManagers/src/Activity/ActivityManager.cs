using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.SiblingAPIs;
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.Managers.Activity
{
    /// <summary>
    /// Reports come from static data-access calls, and activity items from one ActivityDataAccess
    /// shared by every call on this instance.
    /// </summary>
    public class ActivityManager : IActivityManager
    {
        ActivityDataAccess activityDB = new ActivityDataAccess();

        /// <summary>
        /// This method gets the Backup Activity List.
        /// </summary>
        /// <param name="startTime">Start Time.</param>
        /// <param name="endTime">End Time.</param>
        /// <returns>List of Backup Reports</returns>
        public List<BackupReport> GetHistoryForCloudReportingBackup(string projectId, DateTime startTime, DateTime endTime)
        {
            return BackupDataAccess.GetCompletedBackupReports(projectId, startTime, endTime);
        }

        /// <summary>
        /// This method gets the Restore Activity List.
        /// </summary>
        /// <param name="startTime">Start Time.</param>
        /// <param name="endTime">End Time.</param>
        /// <returns>List of Restore Reports</returns>
        public List<RestoreReport> GetHistoryForCloudReportingRestore(string projectId, DateTime startTime, DateTime endTime)
        {
            return RestoreDataAccess.GetCompletedRestoreReports(projectId, startTime, endTime);
        }

        /// <summary>
        /// This method gets the Cleanup Activity List.
        /// </summary>
        /// <param name="startTime">Start Time.</param>
        /// <param name="endTime">End Time.</param>
        /// <returns>List of Cleanup Reports</returns>
        public List<CleanupReport> GetHistoryForCloudReportingCleanups(string projectId, DateTime startTime, DateTime endTime)
        {
            // Cleanup reports need an authorization-aware data access, so a new one is built on
            // each call.
            CleanupDataAccess cleanupDataAccess = new CleanupDataAccess(new AuthorizationDataAccess());
            return cleanupDataAccess.GetCompletedCleanupReports(projectId, startTime, endTime);
        }

        /// <summary>
        /// This method gets an agent list for given project id if the agent does not contains a backup configuration.
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <returns>Agent List</returns>
        public List<int> GetAgentsWithoutBackUpConfiguration(string projectId)
        {
            return BackupDataAccess.GetAgentsWithoutBackUpConfiguration(projectId);
        }

        /// <summary>
        /// Gets the activity for a particular agent
        /// </summary>
        /// <param name="machineAgentId">The machine agent id, not the account's id</param>
        public List<ActivityItem> GetSystemActivity(int machineAgentId)
        {
            return activityDB.GetSystemActivity(machineAgentId);
        }

        /// <summary>
        /// This method gets the Activity objects for the backup, restore and cleanup.
        /// </summary>
        public List<ActivityItem> GetActivity()
        {
            return activityDB.GetActivity();
        }

        public List<ActivityItem> GetBackupActivity(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                // Only activity recorded for the current datacenter is returned for the
                // configuration.
                return activityDB.GetBackupActivity(backupConfigurationId, DorrevioUtil.GetWhereAmI());
            }
        }

        public ActivityItem GetActivityItemForBackup(int backupConfigurationId)
        {
            return activityDB.GetActivityItemForBackup(backupConfigurationId);
        }

        public ActivityItem GetActivityItemForRestore(int restoreId)
        {
            using (new ScopeLog())
            {
                RestoreManager restoreMgr = new RestoreManager();
                // The source datacenter decides whether the item can be read in full from the
                // local database.
                string restoreSourceDatacenter = restoreMgr.GetRestoreSourceDatacenter(restoreId);
                // Only a non-empty source equal to this datacenter is read locally; every other
                // case, including an empty source, takes the remote path.
                if (!String.IsNullOrEmpty(restoreSourceDatacenter) && restoreSourceDatacenter == DorrevioUtil.GetWhereAmI())
                {
                    return activityDB.GetActivityItemForRestore(restoreId);
                }

                // The local row only holds the source machine's ID, so it must be filled in from
                // the source datacenter.
                ActivityItem activityItem = activityDB.GetActivityItemForRestoreRemoteAgent(restoreId);
                activityItem.SourceMachine = CloudBackup.GetMachineAgentRemote(activityItem.SourceMachine.ID, restoreSourceDatacenter);
                // The parent counts as deleted when the source datacenter reports the backup's
                // configuration as deleted.
                activityItem.IsActivityParentDeleted = CloudBackup.GetBackupReportRemote(activityItem.BackupId, restoreSourceDatacenter, null).BackupConfigurationIsDeleted;
                return activityItem;
            }
        }

        public ActivityItem GetActivityItemForCleanup(int cleanupId)
        {
            return activityDB.GetActivityItemForCleanup(cleanupId);
        }
    }
}

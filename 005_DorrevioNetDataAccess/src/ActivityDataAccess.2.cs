/*
 * Reads activity-feed rows from the "Backup" database through stored procedures and maps each row
 * into an ActivityItem. The activity can be for the current cloud account, a system, a backup
 * configuration, or a single backup, restore or cleanup. Most lookups by entity ID first ask
 * AuthorizationDataAccess for READ access and throw a logged
 * DorrevioDirectObjectReferenceException when it is denied. Rows are turned into objects by one of
 * two private mappers. PopulateActivity builds both machines with
 * MachineAgentDataAccess.PopulateMachineAgent. PopulateActivityRemoteAgent also fills BackupId and
 * builds the source machine directly as a RemoteAgent from three columns.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Restore;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Core.Security.LoginTicket;

#endregion

namespace Dorrevio.Net.DataAccess
{
    public class ActivityDataAccess
    {

        /// <summary>
        /// Returns the feed for the cloud account on the current login ticket, with each row mapped
        /// by PopulateActivityRemoteAgent; no rows gives an empty list rather than null.
        /// </summary>
        public List<ActivityItem> GetActivity()
        {
            using ScopeLog log = new ScopeLog();
            List<ActivityItem> activities = new List<ActivityItem>();

            string cloudAccountId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

            using (SqlHelper dataService = new SqlHelper("Backup"))
            {
                SqlDataReader reader = dataService.ExecuteReader("spGetActivityFeedForProjectRemoteDcSafe", cloudAccountId);
                while (reader.Read())
                {
                    ActivityItem activity = (ActivityItem)PopulateActivityRemoteAgent(reader, new ActivityItem());
                    activities.Add(activity);
                }
                reader.Close();
            }
            return activities;
        }

        /// <summary>
        /// Retrieves the specified system's activity feed.
        /// </summary>
        /// <param name="machineAgentID">Backup Guard's ID associated with specified system ID.</param>
        /// <returns>List<ActivityItem>.</returns>
        public List<ActivityItem> GetSystemActivity(int machineAgentID)
        {
            using ScopeLog log = new ScopeLog();
            List<ActivityItem> activities = new List<ActivityItem>();

            var auth = new AuthorizationDataAccess();
            string scope = "GET system activity";
            // Access is checked before any database connection is opened, so an unauthorized
            // caller never reaches the stored procedure.
            if (auth.HasEntityAccess(ENTITY.MACHINE_AGENT, machineAgentID, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper dataService = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = dataService.ExecuteReader("[spGetActivityFeedForSystemRemoteDcSafe]", machineAgentID);

                    while (reader.Read())
                    {
                        ActivityItem activity = (ActivityItem)PopulateActivityRemoteAgent(reader, new ActivityItem());
                        activities.Add(activity);
                    }
                    reader.Close();
                }
            }
            else
            {
                // The exception returned by LogException is thrown, so the caller gets an
                // exception rather than an empty list when access is denied.
                throw DorrevioException.LogException("ActivityDataAccess", scope, ERROR_CODE.DATA_ACCESS_NOT_AUTHORIZED, ERROR_SEVERITY.ERROR, new DorrevioDirectObjectReferenceException("Not authorized to get system activity."));
            }

            return activities;
        }

        /// <summary>
        /// Gets Backup Configuration activity feed.
        /// </summary>
        /// <param name="backupConfigurationId">Backup configuration ID.</param>
        /// <returns>List<ActivityItem>.</returns>
        public List<ActivityItem> GetBackupActivity(int backupConfigurationId, string current_dc)
        {
            using ScopeLog log = new ScopeLog();
            List<ActivityItem> activities = new List<ActivityItem>();

            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            using (SqlHelper dataService = new SqlHelper("Backup"))
            {
                SqlDataReader reader = dataService.ExecuteReader("spGetActivityFeedForBackupConfiguration", backupConfigurationId, current_dc);
                while (reader.Read())
                {
                    ActivityItem activity = (ActivityItem)PopulateActivity(reader, new ActivityItem());
                    activities.Add(activity);
                }
                reader.Close();
            }
            return activities;
        }

        /// <summary>
        /// Looks up the single activity row for a backup; the configuration ID returned for the
        /// backup is passed to the procedure ahead of the backup ID.
        /// </summary>
        public ActivityItem GetActivityItemForBackup(int backupId)
        {
            using ScopeLog log = new ScopeLog();
            ActivityItem item = null;

            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var backupDA = new BackupDataAccess();
            int machineAgentId = backupDA.GetBackupConfigurationIdForBackup(backupId);

            using (SqlHelper dataService = new SqlHelper("Backup"))
            {
                SqlDataReader reader = dataService.ExecuteReader("spGetActivityItemForBackup", machineAgentId, backupId);
                // Each row overwrites item, so the last row returned wins; with no rows the method
                // returns null.
                while (reader.Read())
                {
                    item = (ActivityItem)PopulateActivity(reader, new ActivityItem());
                }
                reader.Close();
            }
            return item;
        }

        /// <summary>
        /// Same shape as the cleanup lookup but gated on RESTORE read access. The result is null
        /// when the procedure returns no row, and the last row when it returns several.
        /// </summary>
        public ActivityItem GetActivityItemForRestore(int restoreId)
        {
            ActivityItem item = null;

            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;

            string scope = "GET restore activity current";
            var auth = new AuthorizationDataAccess();
            if (auth.HasEntityAccess(ENTITY.RESTORE, restoreId, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper dataService = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = dataService.ExecuteReader("spGetActivityItemForRestore", restoreId);
                    while (reader.Read())
                    {
                        item = (ActivityItem)PopulateActivity(reader, new ActivityItem());
                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", scope, ERROR_CODE.DATA_ACCESS_NOT_AUTHORIZED, ERROR_SEVERITY.ERROR, new DorrevioDirectObjectReferenceException("Not authorized to get restore activity current."));
            }

            return item;
        }

        /// <summary>
        /// Differs from GetActivityItemForRestore only in the procedure called and in mapping
        /// through PopulateActivityRemoteAgent. That mapper adds BackupId and builds the source
        /// machine as a RemoteAgent.
        /// </summary>
        public ActivityItem GetActivityItemForRestoreRemoteAgent(int restoreId)
        {
            ActivityItem item = null;

            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;

            string scope = "GET restore activity current";
            var auth = new AuthorizationDataAccess();
            if (auth.HasEntityAccess(ENTITY.RESTORE, restoreId, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper dataService = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = dataService.ExecuteReader("spGetActivityItemForRestoreRemoteAgent", restoreId);
                    while (reader.Read())
                    {
                        item = (ActivityItem)PopulateActivityRemoteAgent(reader, new ActivityItem());
                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", scope, ERROR_CODE.DATA_ACCESS_NOT_AUTHORIZED, ERROR_SEVERITY.ERROR, new DorrevioDirectObjectReferenceException("Not authorized to get restore activity current."));
            }

            return item;
        }

       
        public ActivityItem GetActivityItemForCleanup(int cleanupId)
        {
            using ScopeLog log = new ScopeLog();
            ActivityItem item = null;

            int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;

            string scope = "GET cleanup current activity";
            var auth = new AuthorizationDataAccess();
            // Read access on the CLEANUP entity with this ID is required; otherwise the logged
            // not-authorized exception is thrown.
            if (auth.HasEntityAccess(ENTITY.CLEANUP, cleanupId, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper dataService = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = dataService.ExecuteReader("spGetActivityItemForCleanup", cleanupId);
                    while (reader.Read())
                    {
                        item = (ActivityItem)PopulateActivity(reader, new ActivityItem());
                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", scope, ERROR_CODE.DATA_ACCESS_NOT_AUTHORIZED, ERROR_SEVERITY.ERROR, new DorrevioDirectObjectReferenceException("Not authorized to get current clean up activity."));
            }

            return item;
        }

        /// <summary>
        /// Copies one reader row into the given activity and returns the same instance. The id,
        /// type and TimeOfActivity columns must be present and non-null. activityParentId,
        /// activityName, isActivityParentDeleted and current_state fall back to 0, empty string and
        /// false when NULL.
        /// </summary>
        private IActivity PopulateActivity(SqlDataReader dr, IActivity a)
        {
            try
            {
                a.ID = Convert.ToInt32(dr["id"]);
                // Enum.Parse accepts a member name or a numeric string; any other text throws and
                // goes to the catch below.
                a.Type = (ActivityType)Enum.Parse(typeof(ActivityType), dr["type"].ToString());

                a.ActivityParentId = (dr["activityParentId"] != DBNull.Value) ? Convert.ToInt32(dr["activityParentId"]) : 0;
                a.ActivityName = (dr["activityName"] != DBNull.Value) ? dr["activityName"].ToString() : string.Empty;
                a.IsActivityParentDeleted = (dr["isActivityParentDeleted"] != DBNull.Value) ? Convert.ToBoolean(dr["isActivityParentDeleted"]) : false;
                a.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
                a.DestinationMachine =  MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
                a.CurrentState = (dr["current_state"] != DBNull.Value) ? dr["current_state"].ToString() : string.Empty;
                // AssumeUniversal treats a timestamp without an offset as UTC; since
                // AdjustToUniversal is not given, the parsed value is converted to local time.
                a.TimeOfActivity = DateTime.Parse(dr["TimeOfActivity"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                return a;
            }
            catch (Exception e)
            {
                // If the failure happened before Type was assigned, the logged type is whatever
                // the passed-in object already held.
                DorrevioException.LogException("ActivityDataAccess", "PopulateActivity | " + a.Type.ToString(), ERROR_CODE.DATA_ACCESS_POPULATE_FAILED, ERROR_SEVERITY.ERROR, e);
                // A bare throw rethrows the original exception with its stack trace after it has
                // been logged.
                throw;
            }
        }

        /// <summary>
        /// Same mapping as PopulateActivity, plus BackupId, with the source machine built from flat
        /// source_ columns instead of the prefixed machine-agent reader.
        /// </summary>
        private IActivity PopulateActivityRemoteAgent(SqlDataReader dr, IActivity a)
        {
            using ScopeLog log = new ScopeLog();
            try
            {
                a.ID = Convert.ToInt32(dr["id"]);
                a.Type = (ActivityType)Enum.Parse(typeof(ActivityType), dr["type"].ToString());
                // Any failure reading backup_id, such as a NULL value or a missing column, leaves
                // BackupId at -1 instead of failing the row.
                try
                {
                    a.BackupId = Convert.ToInt32(dr["backup_id"]);
                }
                catch
                {
                    a.BackupId = -1;
                }


                a.ActivityParentId = (dr["activityParentId"] != DBNull.Value) ? Convert.ToInt32(dr["activityParentId"]) : 0;
                a.ActivityName = (dr["activityName"] != DBNull.Value) ? dr["activityName"].ToString() : string.Empty;
                a.IsActivityParentDeleted = (dr["isActivityParentDeleted"] != DBNull.Value) ? Convert.ToBoolean(dr["isActivityParentDeleted"]) : false;

                // Only ID, MachineName and Datacenter are set on the source machine;
                // source_machine_agent_id must be non-null, because DBNull.ToString() yields an
                // empty string that Convert.ToInt32 rejects.
                a.SourceMachine = MachineAgent.Create(Flavor.RemoteAgent);
                a.SourceMachine.ID = Convert.ToInt32(dr["source_machine_agent_id"].ToString());
                a.SourceMachine.MachineName = dr["source_machine_name"].ToString();
                a.SourceMachine.Datacenter = dr["source_datacenter"].ToString();

                a.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");

                a.CurrentState = (dr["current_state"] != DBNull.Value) ? dr["current_state"].ToString() : string.Empty;
                a.TimeOfActivity = DateTime.Parse(dr["TimeOfActivity"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                return a;
            }
            catch (Exception e)
            {
                DorrevioException.LogException("ActivityDataAccess", "PopulateActivity | " + a.Type.ToString(), ERROR_CODE.DATA_ACCESS_POPULATE_FAILED, ERROR_SEVERITY.ERROR, e);
                throw;
            }
        }
    }
}

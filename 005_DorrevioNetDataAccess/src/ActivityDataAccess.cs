/*
 * Reads activity records from the Backup database and maps each row to an ActivityItem.
 * GetActivity scopes its query by the current login's CloudAccountId. Every other public method
 * first asks AuthorizationDataAccess for WRITE access to an entity and, when refused, throws a
 * logged exception without querying. The backup item lookup first resolves the backup's
 * configuration id and checks access on that configuration. Rows go through PopulateActivity,
 * which builds both machines with MachineAgentDataAccess, or PopulateActivityRemoteAgent, which
 * also reads a backup id and builds the source machine from plain columns. Both mappers log any
 * mapping error and throw it on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Utility;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Holds no fields; each call creates its own SqlHelper and AuthorizationDataAccess, so nothing
    /// is shared between calls.
    /// </summary>
    public class ActivityDataAccess
    {
        public List<ActivityItem> GetActivity()
        {
            using (var sc = new ScopeLog())
            {
                List<ActivityItem> activities = new List<ActivityItem>();
                // The feed is keyed by the login's cloud account id alone, and no entity access
                // check is made before the query.
                string domainUsername = LoginTicketDataAccess.GetCurrent().CloudAccountId;

                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = sqlHelper.ExecuteReader("spGetActivityFeedForProjectRemoteDcSafe", domainUsername);

                    while (dr.Read())
                    {
                        // A row that fails to map is logged and comes back as null, and that null
                        // is still added to the list.
                        ActivityItem activityRestore = (ActivityItem)PopulateActivityRemoteAgent(dr, new ActivityItem());

                        activities.Add(activityRestore);
                    }
                    dr.Close();
                }
                return activities;
            }
        }

        public List<ActivityItem> GetSystemActivity(int machineAgentID)
        {
            using (var sc = new ScopeLog())
            {

                List<ActivityItem> activities = new List<ActivityItem>();

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                // The caller needs WRITE access to the machine agent; a refusal skips the query
                // entirely.
                bool isAuthorized = authorizationDataAccess.HasEntityAccess(Models.Security.ENTITY.MachineAgent, machineAgentID, ENTITY_ACCESS_TYPE.WRITE);

                if (isAuthorized)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        SqlDataReader dr = sqlHelper.ExecuteReader("[spGetActivityFeedForSystemRemoteDcSafe]", machineAgentID);

                        while (dr.Read())
                        {
                            ActivityItem activityRestore = (ActivityItem)PopulateActivityRemoteAgent(dr, new ActivityItem());

                            activities.Add(activityRestore);
                        }
                        dr.Close();
                    }
                }
                else
                {
                    // LogException logs the refusal as critical and returns the exception thrown
                    // here. A refused caller therefore gets no list at all, unlike an authorized
                    // caller with no rows.
                    throw DorrevioException.LogException("ActivityDataAccess", "GET system activity", ERROR_CODE.API_RELATED, ERROR_SEVERITY.CRITICAL, new DorrevioDirectObjectReferenceException("Not authorized to get system activity."));
                }

                // An authorized caller whose system has no activity gets an empty list, not null.
                return activities;
            }
        }

        public List<ActivityItem> GetBackupActivity(int backupConfigurationId, string current_dc)
        {
            using (var sc = new ScopeLog())
            {
                List<ActivityItem> activities = new List<ActivityItem>();

                int UserDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                bool isAuthorized = authorizationDataAccess.HasEntityAccess(Models.Security.ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.WRITE);

                if (isAuthorized)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        // current_dc is passed through unchanged as the procedure's second
                        // argument and is not checked here.
                        SqlDataReader dr = sqlHelper.ExecuteReader("spGetActivityFeedForBackupConfiguration", backupConfigurationId, current_dc);

                        while (dr.Read())
                        {
                            // This feed uses PopulateActivity, so both machines come from
                            // MachineAgentDataAccess and no backup_id column is read.
                            ActivityItem activityRestore = (ActivityItem)PopulateActivity(dr, new ActivityItem());
                            activities.Add(activityRestore);
                        }
                        dr.Close();
                    }
                }
                else
                {
                    throw DorrevioException.LogException("ActivityDataAccess", "GET backup activity", ERROR_CODE.API_RELATED, ERROR_SEVERITY.CRITICAL, new DorrevioDirectObjectReferenceException("Not authorized to get backup activity."));
                }
                return activities;
            }
        }

        public ActivityItem GetActivityItemForBackup(int backupId)
        {
            using (var sc = new ScopeLog())
            {
                // Stays null when the procedure returns no rows, and that null is what the caller
                // receives.
                ActivityItem activity = null;
                int UserDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;

                BackupDataAccess backupDA = new BackupDataAccess();
                // Access for a backup is decided by its configuration. The configuration id is
                // looked up first, checked, and then passed to the procedure together with the
                // backup id.
                int backupConfigurationId = backupDA.GetBackupConfigurationIdForBackup(backupId);

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                bool isAuthorized = authorizationDataAccess.HasEntityAccess(Models.Security.ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.WRITE);

                if (isAuthorized)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        SqlDataReader dr = sqlHelper.ExecuteReader("spGetActivityItemForBackup", backupConfigurationId, backupId);

                        while (dr.Read())
                        {
                            // Each row overwrites the previous result, so the last row wins. With
                            // three rows, the third mapped item is returned. If that last row
                            // fails to map, the result is null even though earlier rows mapped.
                            activity = (ActivityItem)PopulateActivity(dr, new ActivityItem());
                        }
                        dr.Close();
                    }
                }
                else
                {
                    throw DorrevioException.LogException("ActivityDataAccess", "GET backup activity current", ERROR_CODE.API_RELATED, ERROR_SEVERITY.CRITICAL, new DorrevioDirectObjectReferenceException("Not authorized to get backup activity current."));
                }
                return activity;
            }
        }

        public ActivityItem GetActivityItemForRestore(int restoreId)
        {
            ActivityItem activity = null;

            int UserDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Restores are checked against their own entity type, with the restore id as the key.
            bool isAuthorized = authorizationDataAccess.HasEntityAccess(ENTITY.Restore, restoreId, ENTITY_ACCESS_TYPE.WRITE);

            if (isAuthorized)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = sqlHelper.ExecuteReader("spGetActivityItemForRestore", restoreId);

                    while (dr.Read())
                    {
                        // Same last-row-wins loop as the backup lookup, so the result is null when
                        // no rows come back or the final row fails to map.
                        activity = (ActivityItem)PopulateActivity(dr, new ActivityItem());
                    }
                    dr.Close();
               }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "GET restore activity current", ERROR_CODE.API_RELATED, ERROR_SEVERITY.CRITICAL, new DorrevioDirectObjectReferenceException("Not authorized to get restore activity current."));
            }
            return activity;
        }

        public ActivityItem GetActivityItemForRestoreRemoteAgent(int restoreId)
        {
            ActivityItem activity = null;

            int UserDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;

            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            bool isAuthorized = authorizationDataAccess.HasEntityAccess(ENTITY.Restore, restoreId, ENTITY_ACCESS_TYPE.WRITE);

            if (isAuthorized)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    // Differs from GetActivityItemForRestore only in the procedure it calls and in
                    // using the remote-agent mapper, which also fills BackupId.
                    SqlDataReader dr = sqlHelper.ExecuteReader("spGetActivityItemForRestoreRemoteAgent", restoreId);

                    while (dr.Read())
                    {
                        activity = (ActivityItem)PopulateActivityRemoteAgent(dr, new ActivityItem());
                    }
                    dr.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "GET restore activity current", ERROR_CODE.API_RELATED, ERROR_SEVERITY.CRITICAL, new DorrevioDirectObjectReferenceException("Not authorized to get restore activity current."));
            }
            return activity;
        }

        public ActivityItem GetActivityItemForCleanup(int cleanupId)
        {
            using (var sc = new ScopeLog())
            {
                ActivityItem activity = null;
                int UserDomainID = LoginTicketDataAccess.GetCurrent().UserDomainID;

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                // Cleanups are checked against the Cleanup entity type with the cleanup id as the
                // key.
                bool isAuthorized = authorizationDataAccess.HasEntityAccess(Models.Security.ENTITY.Cleanup, cleanupId, Models.Security.ENTITY_ACCESS_TYPE.WRITE);

                if (isAuthorized)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        SqlDataReader dr = sqlHelper.ExecuteReader("spGetActivityItemForCleanup", cleanupId);

                        while (dr.Read())
                        {
                            activity = (ActivityItem)PopulateActivity(dr, new ActivityItem());
                        }
                        dr.Close();
                    }
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "GET cleanup current activity", ERROR_CODE.API_RELATED, ERROR_SEVERITY.CRITICAL, new DorrevioDirectObjectReferenceException("Not authorized to get current clean up activity."));
                }
                return activity;
            }
        }
        /// <summary>
        /// Fills the given activity from the reader's current row and returns that same object. On
        /// any missing or unconvertible column it logs the error and returns null. The id, type and
        /// TimeOfActivity columns must be present and valid. NULL in activityParentId,
        /// activityName, isActivityParentDeleted or current_state falls back to 0, an empty string,
        /// false and an empty string respectively.
        /// </summary>
        private IActivity PopulateActivity(SqlDataReader dr, IActivity a)
        {
            try
            {
                a.ID = Convert.ToInt32(dr["id"]);
                // Enum.Parse matches the text against ActivityType member names or numeric values;
                // unknown text throws and sends the row to the catch block.
                a.Type = (ActivityType)Enum.Parse(typeof(ActivityType), dr["type"].ToString());

                a.ActivityParentId = dr["activityParentId"] != System.DBNull.Value ? Convert.ToInt32(dr["activityParentId"]) : 0;
                a.ActivityName = dr["activityName"] != System.DBNull.Value ? dr["activityName"].ToString() : string.Empty;
                a.IsActivityParentDeleted = dr["isActivityParentDeleted"] != System.DBNull.Value ? Convert.ToBoolean(dr["isActivityParentDeleted"]) : false;

                // Both machines are read from the same row, told apart by the source_ and dest_
                // column prefixes.
                a.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");

                a.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
                a.CurrentState = dr["current_state"] != System.DBNull.Value ? dr["current_state"].ToString() : string.Empty;
                // AssumeUniversal reads a timestamp with no offset as UTC; without
                // AdjustToUniversal, the parsed value is then converted to local time with Kind
                // Local.
                a.TimeOfActivity = DateTime.Parse(dr["TimeOfActivity"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);

                return a;
            }
            catch (Exception e)
            {
                // a.Type holds whatever was set before the failure, so an error while parsing id
                // or type logs the type's earlier value. The error is logged and thrown on, so no
                // null item reaches the caller's list.
                DorrevioException.LogException("ActivityDataAccess", "PopulateActivity | " + a.Type.ToString(), ERROR_CODE.ACTIVITY_PROBLEM, ERROR_SEVERITY.CRITICAL, e);
                throw;
            }
        }

        /// <summary>
        /// Follows the same null-on-failure contract as PopulateActivity. The differences are that
        /// BackupId is filled and the source machine is a Remote-flavored MachineAgent built from
        /// three source_ columns.
        /// </summary>
        private IActivity PopulateActivityRemoteAgent(SqlDataReader dr, IActivity a)
        {
            using (var sc = new ScopeLog())
            {
                try
                {
                    a.ID = Convert.ToInt32(dr["id"]);
                    a.Type = (ActivityType)Enum.Parse(typeof(ActivityType), dr["type"].ToString());

                    try
                    {
                        // Any failure reading backup_id, whether from a NULL or from a column
                        // absent in the result set, is caught and recorded as -1 so the row still
                        // maps.
                        a.BackupId = Convert.ToInt32(dr["backup_id"]);
                    }
                    catch
                    {
                        a.BackupId = -1;
                    }

                    a.ActivityParentId = dr["activityParentId"] != System.DBNull.Value ? Convert.ToInt32(dr["activityParentId"]) : 0;
                    a.ActivityName = dr["activityName"] != System.DBNull.Value ? dr["activityName"].ToString() : string.Empty;
                    a.IsActivityParentDeleted = dr["isActivityParentDeleted"] != System.DBNull.Value ? Convert.ToBoolean(dr["isActivityParentDeleted"]) : false;

                    a.SourceMachine = MachineAgent.Create(Flavor.Remote);
                    // A NULL source_machine_agent_id becomes an empty string, which
                    // Convert.ToInt32 rejects, so the whole row falls to the catch block.
                    a.SourceMachine.ID = Convert.ToInt32(dr["source_machine_agent_id"].ToString());
                    // A NULL machine name or datacenter becomes an empty string here rather than
                    // null.
                    a.SourceMachine.MachineName = dr["source_machine_name"].ToString();
                    a.SourceMachine.Datacenter = dr["source_datacenter"].ToString();

                    a.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
                    a.CurrentState = dr["current_state"] != System.DBNull.Value ? dr["current_state"].ToString() : string.Empty;
                    a.TimeOfActivity = DateTime.Parse(dr["TimeOfActivity"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);

                    return a;
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("ActivityDataAccess", "PopulateActivity | " + a.Type.ToString(), ERROR_CODE.ACTIVITY_PROBLEM, ERROR_SEVERITY.CRITICAL, e);
                    throw;
                }
            }
        }

    }
}

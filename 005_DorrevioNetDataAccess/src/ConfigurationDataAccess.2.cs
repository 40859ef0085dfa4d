/*
 * Supplies agent configuration from stored procedures on the "Core" connection. It writes and
 * reads each machine agent's logging level, reads the minimum disk space for each task, and reads
 * the polling and heartbeat interval and timeout settings. The constants in the Defaults region
 * are used wherever the database gives nothing usable. The four timing readers apply them to every
 * type when no rows come back, and again to any type whose value ends up 0. All timing values are
 * in milliseconds.
 */
using System;
using System.Data.SqlClient;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess
{
    public class ConfigurationDataAccess
    {
        #region Defaults
        /// <summary>
        /// Each timing default feeds two fallbacks in its reader: all three types when the
        /// procedure returns no rows, and any single type whose value is 0 after the rows are read.
        /// </summary>
        public const int POLLING_INTERVAL_IDLE = 10000; //10 seconds		
		public const int POLLING_INTERVAL_ACTIVE = 1000; //1 seconds
		public const int POLLING_INTERVAL_REALTIME = 300; //.3 seconds
		
		public const int POLLING_TIMEOUT_IDLE = 90000; //90 seconds
		public const int POLLING_TIMEOUT_ACTIVE = 60000; //60 seconds
		public const int POLLING_TIMEOUT_REALTIME = 40000; //40 seconds
		
		public const int HEARTBEAT_INTERVAL_IDLE = 3600000; //60 minutes
		public const int HEARTBEAT_INTERVAL_ACTIVE = 1000; //1 seconds
        public const int HEARTBEAT_INTERVAL_REALTIME = 1000; //1 seconds
		
		/// <summary>
		/// This is the only zero default. GetHeartbeatTimeoutSettings returns it for Idle when no
		/// rows exist, and its zero check cannot lift a stored 0 above it.
		/// </summary>
		public const int HEARTBEAT_TIMEOUT_IDLE = 0; //zero
		public const int HEARTBEAT_TIMEOUT_ACTIVE = 75000; //75 seconds
        public const int HEARTBEAT_TIMEOUT_REALTIME = 75000; //75 seconds

        //minimum disk space in MB
        public const int MINIMUM_DISKSPACE_MB = 100; //100 MB		

        /// <summary>
        /// GetAgentLoggingLevel uses this whenever a row's logging_level_id is NULL or empty.
        /// </summary>
        public const AgentLoggingLevel.LoggingLevel DEFAULT_LOGGING = AgentLoggingLevel.LoggingLevel.All;
        #endregion


        public void SetAgentLoggingLevel(AgentLoggingLevel all)
        {
            var auth = new AuthorizationDataAccess();
            // The parameter named all carries both the target machine agent id and the level. Edit
            // access on that agent is required. The level is stored as its integer enum value,
            // together with the caller's AuditName. A refusal throws a DorrevioException with the
            // source "CoreDatabase".
            if (auth.HasEntityAccess(ENTITY.MachineAgent, all.MachineAgentID, ENTITY_ACCESS_TYPE.Edit))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    sqlHelper.ExecuteNonQuery("spInsertUpdateAgentLevelLogging",
                        all.MachineAgentID,
                        (int)all.TheLoggingLevel,
                        LoginTicketDataAccess.GetCurrent().AuditName);
                }
            }
            else
            {
                throw DorrevioException.LogException("CoreDatabase", "Error setting logging level", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Not authorized to set agent level logging."));
            }
        }

        public DiskSpace GetAgentMinimumDiskSpace(string agentKey)
        {
            // Every task starts at the default, so a task with no row still returns 100.
            var diskSpaceSettings = new DiskSpace
            {
                Backup = MINIMUM_DISKSPACE_MB,
                Restore = MINIMUM_DISKSPACE_MB,
                Cleanup = MINIMUM_DISKSPACE_MB
            };

            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader("spGetAgentDiskSpaceSettings", agentKey);

                if (sqlDataReader.HasRows)
                {
                    while (sqlDataReader.Read())
                    {
                        // Rows are matched on task_name exactly, using a case-sensitive string
                        // switch, and any other name is ignored. For example, rows (Backup, 250)
                        // and (Cleanup, NULL) give Backup 250, Restore 100 and Cleanup 100.
                        switch (sqlDataReader["task_name"].ToString())
                        {
                            case "Backup":
                                // The conditional yields either the default int or the raw column
                                // object, and Convert.ToInt32 accepts both.
                                diskSpaceSettings.Backup = Convert.ToInt32(sqlDataReader["min_space"] == DBNull.Value ? MINIMUM_DISKSPACE_MB : sqlDataReader["min_space"]);
                                break;
                            case "Restore":
                                diskSpaceSettings.Restore = Convert.ToInt32(sqlDataReader["min_space"] == DBNull.Value ? MINIMUM_DISKSPACE_MB : sqlDataReader["min_space"]);
                                break;
                            case "Cleanup":
                                diskSpaceSettings.Cleanup = Convert.ToInt32(sqlDataReader["min_space"] == DBNull.Value ? MINIMUM_DISKSPACE_MB : sqlDataReader["min_space"]);
                                break;
                        }
                    }
                    sqlDataReader.Close();
                }
            }
            return diskSpaceSettings;
        }

        public AgentLoggingLevel GetAgentLoggingLevel(string agentKey)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                // If the procedure returns no rows, this newly constructed object is returned with
                // no field set here.
                var agentLoggingLevel = new AgentLoggingLevel();

                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    SqlDataReader sqlDataReader = sqlHelper.ExecuteReader("spGetAgentLoggingLevelSettings", agentKey);

                    if (sqlDataReader.HasRows)
                    {
                        while (sqlDataReader.Read())
                        {
                            // With several rows, the last row's machine id and level win.
                            agentLoggingLevel.MachineAgentID = Convert.ToInt32(sqlDataReader["machine_agent_id"]);

                            // ToString of a NULL column is empty, so NULL and empty both fall back
                            // to DEFAULT_LOGGING. Otherwise Enum.Parse accepts either a member
                            // name or a numeric string.
                            if (string.IsNullOrEmpty(sqlDataReader["logging_level_id"].ToString()))
                            {
                                agentLoggingLevel.TheLoggingLevel = DEFAULT_LOGGING;
                            }
                            else
                            {
                                agentLoggingLevel.TheLoggingLevel = (AgentLoggingLevel.LoggingLevel) Enum.Parse(
                                    typeof (AgentLoggingLevel.LoggingLevel), sqlDataReader["logging_level_id"].ToString());
                            }
                        }
                        sqlDataReader.Close();
                    }
                }
                return agentLoggingLevel;
            }
        }

        public PollingInterval GetPollingIntervalSettings()
        {
            var pollingIntervalSettings = new PollingInterval();

            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader("spGetPollingIntervalSettings");

                // There are two fallback layers: no rows at all loads every default, and
                // afterwards any type still at 0 takes its own default. For example, rows (Idle,
                // 5000) and (Active, 0) end as Idle 5000 and Active 1000, and Realtime becomes 300
                // if it is 0.
                if (sqlDataReader.HasRows)
                {
                    while (sqlDataReader.Read())
                    {
                        // A polling_type_id matching no case falls through the switch and is
                        // ignored, and a repeated type keeps its last value. A NULL value column
                        // makes Convert.ToInt32 throw InvalidCastException.
                        int pollingType = Convert.ToInt32(sqlDataReader["polling_type_id"]);
                        int value = Convert.ToInt32(sqlDataReader["value"]);

                        switch (pollingType)
                        {
                            case (int)PollingInterval.Types.Idle:
                                pollingIntervalSettings.Idle = value;
                                break;
                            case (int)PollingInterval.Types.Active:
                                pollingIntervalSettings.Active = value;
                                break;
                            case (int)PollingInterval.Types.Realtime:
                                pollingIntervalSettings.Realtime = value;
                                break;
                        }
                    }
                    sqlDataReader.Close();
                }
                else
                {
                    pollingIntervalSettings.Idle = POLLING_INTERVAL_IDLE;
                    pollingIntervalSettings.Active = POLLING_INTERVAL_ACTIVE;
                    pollingIntervalSettings.Realtime = POLLING_INTERVAL_REALTIME;
                }

                // These checks run after either branch, so they also catch any type left at 0
                // after the rows were read.
                if (pollingIntervalSettings.Idle == 0)
                {
                    pollingIntervalSettings.Idle = POLLING_INTERVAL_IDLE;
                }

                if (pollingIntervalSettings.Active == 0)
                {
                    pollingIntervalSettings.Active = POLLING_INTERVAL_ACTIVE;
                }

                if (pollingIntervalSettings.Realtime == 0)
                {
                    pollingIntervalSettings.Realtime = POLLING_INTERVAL_REALTIME;
                }
            }

            return pollingIntervalSettings;
        }

        public PollingTimeout GetPollingTimeoutSettings()
        {
            // Uses the same two-layer fallback as GetPollingIntervalSettings with the
            // POLLING_TIMEOUT constants; for example, a stored Active timeout of 0 comes back as
            // 60000.
            var pollingTimeoutSettings = new PollingTimeout();

            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader("spGetPollingTimeoutSettings");

                if (sqlDataReader.HasRows)
                {
                    while (sqlDataReader.Read())
                    {
                        // As in the interval reader, an unknown type id is ignored and a NULL
                        // value throws.
                        int pollingType = Convert.ToInt32(sqlDataReader["polling_type_id"]);
                        int value = Convert.ToInt32(sqlDataReader["value"]);

                        switch (pollingType)
                        {
                            case (int)PollingTimeout.Types.Idle:
                                pollingTimeoutSettings.Idle = value;
                                break;
                            case (int)PollingTimeout.Types.Active:
                                pollingTimeoutSettings.Active = value;
                                break;
                            case (int)PollingTimeout.Types.Realtime:
                                pollingTimeoutSettings.Realtime = value;
                                break;
                        }
                    }
                    sqlDataReader.Close();
                }
                else
                {
                    pollingTimeoutSettings.Idle = POLLING_TIMEOUT_IDLE;
                    pollingTimeoutSettings.Active = POLLING_TIMEOUT_ACTIVE;
                    pollingTimeoutSettings.Realtime = POLLING_TIMEOUT_REALTIME;
                }

                if (pollingTimeoutSettings.Idle == 0)
                {
                    pollingTimeoutSettings.Idle = POLLING_TIMEOUT_IDLE;
                }

                if (pollingTimeoutSettings.Active == 0)
                {
                    pollingTimeoutSettings.Active = POLLING_TIMEOUT_ACTIVE;
                }

                if (pollingTimeoutSettings.Realtime == 0)
                {
                    pollingTimeoutSettings.Realtime = POLLING_TIMEOUT_REALTIME;
                }
            }

            return pollingTimeoutSettings;
        }

        public HeartbeatInterval GetHeartbeatIntervalSettings()
        {
            // Uses the same pattern, keyed on heartbeat_type_id. The Idle default of 3600000 ms is
            // one hour, while Active and Realtime both default to 1000 ms.
            var heartbeatIntervalSettings = new HeartbeatInterval();

            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader("[spGetHeartbeatIntervalSettings]");

                if (sqlDataReader.HasRows)
                {
                    while (sqlDataReader.Read())
                    {
                        int heartbeatType = Convert.ToInt32(sqlDataReader["heartbeat_type_id"]);
                        int value = Convert.ToInt32(sqlDataReader["value"]);

                        switch (heartbeatType)
                        {
                            case (int)HeartbeatInterval.Types.Idle:
                                heartbeatIntervalSettings.Idle = value;
                                break;
                            case (int)HeartbeatInterval.Types.Active:
                                heartbeatIntervalSettings.Active = value;
                                break;
                            case (int)HeartbeatInterval.Types.Realtime:
                                heartbeatIntervalSettings.Realtime = value;
                                break;
                        }
                    }
                    sqlDataReader.Close();
                }
                else
                {
                    heartbeatIntervalSettings.Idle = HEARTBEAT_INTERVAL_IDLE;
                    heartbeatIntervalSettings.Active = HEARTBEAT_INTERVAL_ACTIVE;
                    heartbeatIntervalSettings.Realtime = HEARTBEAT_INTERVAL_REALTIME;
                }

                if (heartbeatIntervalSettings.Idle == 0)
                {
                    heartbeatIntervalSettings.Idle = HEARTBEAT_INTERVAL_IDLE;
                }

                if (heartbeatIntervalSettings.Active == 0)
                {
                    heartbeatIntervalSettings.Active = HEARTBEAT_INTERVAL_ACTIVE;
                }

                if (heartbeatIntervalSettings.Realtime == 0)
                {
                    heartbeatIntervalSettings.Realtime = HEARTBEAT_INTERVAL_REALTIME;
                }
            }
            return heartbeatIntervalSettings;
        }

        public HeartbeatTimeout GetHeartbeatTimeoutSettings()
        {
            // Applies the same no-rows and zero fallbacks as the other three timing readers,
            // matching heartbeat_type_id against the HeartbeatTimeout.Types values.
            var heartbeatTimeoutSettings = new HeartbeatTimeout();

            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader("spGetHearbeatTimeoutSettings");

                if (sqlDataReader.HasRows)
                {
                    while (sqlDataReader.Read())
                    {
                        int heartbeatType = Convert.ToInt32(sqlDataReader["heartbeat_type_id"]);
                        int value = Convert.ToInt32(sqlDataReader["value"]);

                        switch (heartbeatType)
                        {
                            case (int)HeartbeatTimeout.Types.Idle:
                                heartbeatTimeoutSettings.Idle = value;
                                break;
                            case (int)HeartbeatTimeout.Types.Active:
                                heartbeatTimeoutSettings.Active = value;
                                break;
                            case (int)HeartbeatTimeout.Types.Realtime:
                                heartbeatTimeoutSettings.Realtime = value;
                                break;
                        }
                    }
                    sqlDataReader.Close();
                }
                else
                {
                    heartbeatTimeoutSettings.Idle = HEARTBEAT_TIMEOUT_IDLE;
                    heartbeatTimeoutSettings.Active = HEARTBEAT_TIMEOUT_ACTIVE;
                    heartbeatTimeoutSettings.Realtime = HEARTBEAT_TIMEOUT_REALTIME;
                }

                // For Idle this check changes nothing, because its replacement,
                // HEARTBEAT_TIMEOUT_IDLE, is itself 0.
                if (heartbeatTimeoutSettings.Idle == 0)
                {
                    heartbeatTimeoutSettings.Idle = HEARTBEAT_TIMEOUT_IDLE;
                }

                if (heartbeatTimeoutSettings.Active == 0)
                {
                    heartbeatTimeoutSettings.Active = HEARTBEAT_TIMEOUT_ACTIVE;
                }

                if (heartbeatTimeoutSettings.Realtime == 0)
                {
                    heartbeatTimeoutSettings.Realtime = HEARTBEAT_TIMEOUT_REALTIME;
                }
            }

            return heartbeatTimeoutSettings;
        }
    }
}

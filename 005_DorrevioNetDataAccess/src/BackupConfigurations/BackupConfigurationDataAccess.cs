/*
 * Reads backup configurations from the "Backup" database through stored procedures, together with
 * their schedules, email notification preferences and included and excluded file lists, and it can
 * switch a configuration's active flag. Getters that target one configuration first ask
 * AuthorizationDataAccess for permission and throw a logged direct-object-reference exception when
 * it is refused. The machine agent service account is checked by feature instead of by per-entity
 * grant. The private Populate helpers each map columns of the current reader row into one model,
 * so one configuration row feeds PopulateBackupConfig, PopulateSchedule and
 * PopulateNotificationPrefs together. Multi-result readers are consumed in a fixed order
 * (configurations, then inclusions, then exclusions) because file rows are attached to
 * configurations already built.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess.BackupConfigurations
{

    /// <summary>
    /// Holds no fields, so instances keep nothing between calls; each method opens its own
    /// SqlHelper on the "Backup" connection and releases it before returning.
    /// </summary>
    public class BackupConfigurationDataAccess :IBackupConfigurationDataAccess
    {

        /// <summary>
        /// Gets scheduled backups and provides the necessary data to queue the scheduled backup.
        /// </summary>
        /// <returns></returns>
        public List<BackupConfigurationSchedule> GetAllScheduledBackups()
        {
            // Each row of spGetAllScheduledBackups becomes one schedule, so an empty result gives
            // an empty list rather than null.
            List<BackupConfigurationSchedule> select = new List<BackupConfigurationSchedule>();

            using (SqlHelper sh = new SqlHelper("Backup"))
            {
                // Only schedule columns are read from these rows; PopulateSchedule treats
                // project_id as optional, so this result set works whether or not it carries that
                // column.
                SqlDataReader dr = sh.ExecuteReader("spGetAllScheduledBackups");

                while (dr.Read())
                {
                    BackupConfigurationSchedule schedule = PopulateSchedule(dr);
                    select.Add(schedule);
                }

                // The reader is closed inside the using block, before the SqlHelper that produced
                // it is disposed.
                dr.Close();
            }

            return select;
        }

        /// <summary>
        /// Gets backup configuration with the specified backup configuration ID.
        /// </summary>
        /// <param name="backupConfigurationId">The database identification for the backup configuration.</param>
        /// <returns>A constructed and populated BackupConfiguration that was previously in the database.</returns>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId)
        {
            BackupConfigurationDetails config = null;
            // Starts false, so any path that does not grant access ends in the exception below.
            bool authorized = false;
            AuthorizationDataAccess ada = new AuthorizationDataAccess();

            //check if user has admin rights and getmachineagent all, 
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.MachineAgent_Service_Username.ToString()].ToUpper())
            {
                // The service account is matched case-insensitively by upper-casing both names. It
                // needs the SYS0028 feature, which HasFeatureAccess looks up in the feature list
                // of the user loaded by UserDomainID; no per-entity grant is consulted on this
                // path.
                authorized = ada.HasFeatureAccess(FEATURE.SYS0028_GETMACHINEAGENTALL, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {//normal check for getting machine agentauthorize
                // Other users need a Read grant on this configuration ID. HasEntityAccess first
                // looks in a cache keyed by the cloud account (or the user ID when there is none)
                // and the entity type, and otherwise asks spDirectObjRef_Check, allowing access
                // only when the scalar is 1.
                authorized = ada.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);
            }

            if (authorized)
            {
                using (SqlHelper sh = new SqlHelper("Backup"))
                {
                    // spGetBackupConfigurationDetails returns three result sets in order: the
                    // configuration row, its inclusions and its exclusions.
                    SqlDataReader dr = sh.ExecuteReader("spGetBackupConfigurationDetails",
                                                        backupConfigurationId);

                    while (dr.Read())
                    {
                        // One row carries configuration, schedule and email columns together. If
                        // several rows came back, each would replace config, so the last row wins;
                        // both file lists start empty and are filled from the next two result
                        // sets.
                        BackupConfiguration baseConfig = PopulateBackupConfig(dr);
                        BackupConfigurationSchedule schedule = PopulateSchedule(dr);
                        EmailPreferences emailPreferences = PopulateNotificationPrefs(dr);
                        config = new BackupConfigurationDetails(baseConfig, schedule, emailPreferences, new List<BackupRestoreFile>(), new List<BackupRestoreFile>());
                    }

                    // Moves to the inclusion result set; the three loops must stay in this order
                    // to match the procedure's output.
                    dr.NextResult();

                    //NOTE: Inclusions and Exclusions require the parent BackupConfiguration information.
                    //Likewise, inclusions and exclusions can't be populated before configs are loaded.
                    while (dr.Read())
                    {
                        BackupRestoreFile inclusion = PopulateBackupFile(dr);
                        config.Inclusions.Add(inclusion);
                    }


                    // Moves to the exclusion result set, the third and last one read.
                    dr.NextResult();
                    while (dr.Read())
                    {
                        BackupRestoreFile exclusion = PopulateBackupFile(dr);
                        config.Exclusions.Add(exclusion);
                    }

                    dr.Close();
                    dr.Dispose();

                    return config;
                }
            }
            else
                throw DorrevioException.LogException("BackupDataAccess", "GET backup configuration",
                    ERROR_CODE.DirectObjRef, ERROR_SEVERITY.Critical,
                    new DorrevioDirectObjectReferenceException("Not authorized to get backup configuration."));
        }

        /// <summary>
        /// Gets backup configurations for an project.
        /// </summary>
        /// <param name="projectId">The project identification.</param>
        /// <returns>A list of BackupConfigurations for an project.</returns>
        public List<BackupConfigurationDetails> GetBackupConfigurations(string projectId, int? agentId = null)
        {
            // ScopeLog wraps the whole call, including the database work and building the returned
            // list.
            using (new ScopeLog())
            {
                //NOTE: Inclusions and Exclusions require the parent BackupConfiguration information.
                //Likewise, inclusions and exclusions can't be populated before configs are loaded.
                Dictionary<int, BackupConfigurationDetails> configs = new Dictionary<int, BackupConfigurationDetails>();
                using (SqlHelper sh = new SqlHelper("Backup"))
                {
                    // agentId is optional and is passed as the procedure's second filter argument
                    // next to projectId.
                    SqlDataReader dr = sh.ExecuteReader("spGetBackupConfigurationsForProject",
                                                        projectId,
                                                        agentId);

                    while (dr.Read())
                    {
                        BackupConfiguration baseConfig = PopulateBackupConfig(dr);
                        BackupConfigurationSchedule schedule = PopulateSchedule(dr);
                        EmailPreferences emailPreferences = PopulateNotificationPrefs(dr);
                        BackupConfigurationDetails config = new BackupConfigurationDetails(baseConfig, schedule, emailPreferences, new List<BackupRestoreFile>(), new List<BackupRestoreFile>());

                        // Configurations are keyed by ID so that later file rows can find their
                        // parent. A duplicate ID in the first result set would make Dictionary.Add
                        // throw ArgumentException.
                        int jobId = baseConfig.ID;
                        configs.Add(jobId, config);
                    }

                    dr.NextResult();
                    while (dr.Read())
                    {
                        BackupRestoreFile inclusion = PopulateBackupFile(dr);
                        int jobId = inclusion.JobId;
                        // A file row whose backup_configuration_id matches no configuration from
                        // the first result set is skipped without error.
                        if (configs.ContainsKey(jobId))
                            configs[jobId].Inclusions.Add(inclusion);
                    }


                    dr.NextResult();
                    while (dr.Read())
                    {
                        BackupRestoreFile exclusion = PopulateBackupFile(dr);
                        int jobId = exclusion.JobId;
                        if (configs.ContainsKey(jobId))
                            configs[jobId].Exclusions.Add(exclusion);
                    }


                    dr.Close();
                }

                // The order follows Dictionary enumeration, which is not guaranteed to match the
                // procedure's row order.
                return new List<BackupConfigurationDetails>(configs.Values);
            }
        }

        /// <summary>
        /// Maps the configuration columns of the current row. The source machine is built by
        /// MachineAgentDataAccess from the same row, using columns prefixed "source_".
        /// </summary>
        private BackupConfiguration PopulateBackupConfig(SqlDataReader dr)
        {
            BackupConfiguration config = new BackupConfiguration();
            config.ID = Convert.ToInt32(dr["backup_configuration_id"]);
            config.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            config.UserDomainId = Convert.ToInt32(dr["domain_username_id"]);
            config.PrescriptFilename = dr["prescript_filename"] == null ? "" : dr["prescript_filename"].ToString();
            config.PostscriptFilename = dr["postscript_filename"] == null ? "" : dr["postscript_filename"].ToString();
            config.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            config.NumVersionRetenDays = Convert.ToInt32(dr["num_version_reten_days"]);
            config.IsActive = Convert.ToBoolean(dr["is_active"]);
            config.IsDeleted = Convert.ToBoolean(dr["is_deleted"]);
            config.LUB = dr["LUB"].ToString();
            config.LUD = Convert.ToDateTime(dr["LUD"]);
            // Initialize with almost never option since the value will come as null from DB
            config.LastBackupStatus = "Not Available";
            if (!dr["Backup State"].Equals(DBNull.Value))
                config.LastBackupStatus = dr["Backup State"].ToString();
            // Last run might be null
            if (!dr["last_run"].Equals(DBNull.Value))
            {
                // AssumeUniversal makes a value without an offset count as UTC. The report ID and
                // error count are read only when last_run is present, so a configuration that has
                // never run keeps their defaults.
                config.LastRun = DateTime.Parse(dr["last_run"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                config.LastRunBackupReportId = Convert.ToInt32(dr["last_run_backup_report_id"].ToString());
                config.LastRunErrors = Convert.ToInt32(dr["last_run_errors"].ToString());
            }
            return config;
        }

        /// <summary>
        /// Shared by inclusion and exclusion rows. JobId carries backup_configuration_id, which
        /// GetBackupConfigurations uses to attach the file to its parent.
        /// </summary>
        private BackupRestoreFile PopulateBackupFile(SqlDataReader dr)
        {
            BackupRestoreFile file = new BackupRestoreFile();
            file.ID = Convert.ToInt32(dr["backup_configuration_file_id"].ToString());
            file.JobId = Convert.ToInt32(dr["backup_configuration_id"].ToString());
            file.FilePath = dr["path"].ToString();
            // Enum.Parse accepts either a member name (case-sensitive) or a numeric string and
            // throws for text that is neither. filter_id, by contrast, is cast to FileEnum without
            // any range check.
            file.FileItemType = (FileItemType)Enum.Parse(typeof(FileItemType), dr["file_item_type"].ToString());
            file.Filter = (FileEnum)Convert.ToInt32(dr["filter_id"]);

            return file;
        }

        /// <summary>
        /// Fields are filled only when email_address is not DBNull; otherwise a default
        /// EmailPreferences is returned, never null.
        /// </summary>
        private EmailPreferences PopulateNotificationPrefs(SqlDataReader dr)
        {
            EmailPreferences emailPreferences = new EmailPreferences();
            if (!dr["email_address"].Equals(DBNull.Value))
            {
                emailPreferences.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
                emailPreferences.CompletedNotification = Convert.ToBoolean(dr["CompletedNotification"]);
                emailPreferences.FailedNotification = Convert.ToBoolean(dr["FailedNotification"]);
                emailPreferences.EmailAddress = dr["email_address"].ToString();
            }

            return emailPreferences;
        }
        /// <summary>
        /// Checks if a column exists on the data reader
        /// </summary>
        /// <param name="dr">The current data reader</param>
        /// <param name="columnName">The name of the column to check for</param>
        /// <returns>True if column exists, else false</returns>
        private bool HasColumn(SqlDataReader dr, string columnName)
        {
            // Names are compared ignoring case, so "Project_ID" would also match. The scan walks
            // every field and runs once per row that PopulateSchedule reads.
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (dr.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Populates the backup schedule instance.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        private BackupConfigurationSchedule PopulateSchedule(SqlDataReader dr)
        {
            BackupConfigurationSchedule schedule = new BackupConfigurationSchedule();
            schedule.ID = Convert.ToInt32(dr["schedule_id"]);

            // When the reader lacks project_id, AccountId keeps its default value.
            if (HasColumn(dr, "project_id"))
                schedule.AccountId = Convert.ToInt32(dr["project_id"]);

            schedule.Frequency = (ScheduleFrequency)Convert.ToInt32(dr["freq_id"]);
            schedule.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
            schedule.InitialScheduledTime = DateTime.Parse(dr["initial_scheduled_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            // Nullable columns are tested through ToString: DBNull becomes an empty string, so the
            // property keeps its default.
            if (!string.IsNullOrEmpty(dr["missed_backup_action_id"].ToString()))
                schedule.MissedBackupAction = (ScheduleMissedBackupAction)Convert.ToInt32(dr["missed_backup_action_id"]);
            if (!string.IsNullOrEmpty(dr["time_of_day"].ToString()))
                schedule.TimeOfDay = Convert.ToDateTime(dr["time_of_day"].ToString()).ToString("HH:mm");  // always convert to 24 hour time
            if (!string.IsNullOrEmpty(dr["day_of_week"].ToString()))
                schedule.DayOfWeek = (DayOfWeek)Convert.ToInt32(dr["day_of_week"]);
            if (!string.IsNullOrEmpty(dr["hour_interval"].ToString()))
                schedule.HourInterval = Convert.ToInt32(dr["hour_interval"]);
            if (!string.IsNullOrEmpty(dr["last_queued_time"].ToString()))
                schedule.LastQueuedTime = DateTime.Parse(dr["last_queued_time"].ToString());
            schedule.TimeZoneId = dr["timezone_id"].ToString();

            return schedule;
        }

        /// <summary>
        /// Unlike the detail and email getters, this method has no feature-based path for the
        /// service account: every caller needs a Read grant on the configuration.
        /// </summary>
        public BackupConfigurationSchedule GetBackupConfigurationSchedule(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                // Starts as an empty schedule, so when spGetBackupSchedule returns no rows the
                // caller gets default values rather than null; with several rows the last one
                // wins.
                BackupConfigurationSchedule schedule = new BackupConfigurationSchedule();

                AuthorizationDataAccess ada = new AuthorizationDataAccess();
                bool authorized = ada.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);

                if (authorized)
                {
                    using (SqlHelper sh = new SqlHelper("Backup"))
                    {
                        SqlDataReader dr = sh.ExecuteReader("spGetBackupSchedule",
                                                            backupConfigurationId);

                        while (dr.Read())
                            schedule = PopulateSchedule(dr);

                        dr.Close();
                    }
                }
                else
                    throw DorrevioException.LogException("BackupDataAccess", "GET backup schedule.",
                        ERROR_CODE.DirectObjRef, ERROR_SEVERITY.Critical,
                        new DorrevioDirectObjectReferenceException("Not authorized to get backup schedule."));

                return schedule;
            }
        }

        /// <summary>
        /// Uses the same two-path authorization as GetBackupConfiguration: a feature check for the
        /// machine agent service account and a Read grant for everyone else.
        /// </summary>
        public EmailPreferences GetEmailPreferences(int backupConfigurationId)
        {
            // Stays null when the procedure returns no rows; with several rows, the last one is
            // returned.
            EmailPreferences emailPreference = null;
            bool authorized = false;
            AuthorizationDataAccess ada = new AuthorizationDataAccess();

            //check if user has admin rights and getmachineagent all, 
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.MachineAgent_Service_Username.ToString()].ToUpper())
            {
                authorized = ada.HasFeatureAccess(FEATURE.SYS0028_GETMACHINEAGENTALL, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {//normal check for getting machine agentauthorize
                authorized = ada.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);
            }

            if (authorized)
            {
                using (SqlHelper sh = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = sh.ExecuteReader("spGetBackupConfigurationEmailPreferences",
                                                        backupConfigurationId);

                    while (dr.Read())
                    {
                        emailPreference = PopulateNotificationPrefs(dr);
                    }

                    dr.Close();
                    dr.Dispose();

                    return emailPreference;
                }
            }
            else
                throw DorrevioException.LogException("BackupDataAccess", "GET backup configuration email preferences",
                    ERROR_CODE.DirectObjRef, ERROR_SEVERITY.Critical,
                    new DorrevioDirectObjectReferenceException("Not authorized for backup configuration."));
        }

        /// <summary>
        /// Needs an Update grant rather than Read, and the check happens before any connection is
        /// opened.
        /// </summary>
        public void UpdateActive(int backupConfigurationId, bool isActive)
        {
            AuthorizationDataAccess ada = new AuthorizationDataAccess();
            if (!ada.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Update))
                throw DorrevioException.LogException("BackupDataAccess", "Update backup configuration",
                    ERROR_CODE.DirectObjRef, ERROR_SEVERITY.Critical,
                    new DorrevioDirectObjectReferenceException("Not authorized to update backup configuration."));

            using (SqlHelper sh = new SqlHelper("Backup"))
            {
                // The current ticket's AuditName is sent with the new flag as the audit value. SQL
                // Server accepts the bracketed procedure name as a quoted identifier.
                sh.ExecuteNonQuery("[spUpdateBackupConfigurationActiveStatus]", backupConfigurationId, isActive, LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }

    }
}

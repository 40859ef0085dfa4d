/*
 * Reads backup configurations, their schedules, e-mail notification settings and included or
 * excluded file paths from the "Backup" database, and changes a configuration's active flag. Each
 * public method opens a SqlHelper on that database, runs one stored procedure and turns the rows
 * into model objects through the private Populate helpers, which read columns by name from the
 * current reader row. Most methods first ask AuthorizationDataAccess whether the logged-in user
 * may touch the configuration, and throw a logged DorrevioException when the answer is no. The
 * multi-result procedures return the configuration rows first, then inclusions, then exclusions,
 * and the readers walk them in that order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Settings;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.DataAccess.BackupConfigurations
{
    public class BackupConfigurationDataAccess : IBackupConfigurationDataAccess
    {
        /// <summary>
        /// Returns one schedule per row of spGetAllScheduledBackups, with no authorization check,
        /// and an empty list when the procedure returns no rows.
        /// </summary>
        public List<BackupConfigurationSchedule> GetAllScheduledBackups()
        {
            List<BackupConfigurationSchedule> schedules = new List<BackupConfigurationSchedule>();

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlHelper.ExecuteReader("spGetAllScheduledBackups");

                while (dr.Read())
                {
                    BackupConfigurationSchedule Schedule = PopulateSchedule(dr);
                    schedules.Add(Schedule);
                }

                dr.Close();
            }

            return schedules;
        }
        /// <summary>
        /// Loads one configuration with its schedule, notification settings, inclusions and
        /// exclusions, after checking that the current user may read it.
        /// </summary>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId)
        {
            BackupConfigurationDetails backupConfiguration = null;
            bool hasAccess = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            // Usernames are compared in upper case, so the admin account matches whatever its
            // casing; that account is judged by feature access, and every other user by a READ
            // grant on this configuration.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.ADMIN_USERNAME.ToString()].ToUpper())
            {
                hasAccess = authorizationDataAccess.HasFeatureAccess(FEATURE.ADMIN_BACKUP_SETTINGS_ACCESS, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                hasAccess = authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATIONS, backupConfigurationId, ENTITY_ACCESS_TYPE.READ);
            }

            if (hasAccess)
            {

                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    // The procedure returns three result sets: the configuration row, then its
                    // included files, then its excluded files, which the NextResult calls below
                    // step through in that order.
                    SqlDataReader dr = sqlHelper.ExecuteReader("spGetBackupConfigurationDetails", backupConfigurationId);

                    // The schedule and notification columns come from the same row as the
                    // configuration; if more than one row comes back, the last one wins.
                    while (dr.Read())
                    {
                        BackupConfiguration configuration = PopulateBackupConfig(dr);
                        BackupConfigurationSchedule schedule = PopulateSchedule(dr);
                        EmailPreferences emailPreferences = PopulateNotificationPrefs(dr);
                        // The two empty lists are filled from the inclusion and exclusion result
                        // sets below.
                        backupConfiguration = new BackupConfigurationDetails
                        (
                            configuration,
                            schedule,
                            emailPreferences,
                            new List<BackupRestoreFile>(),
                            new List<BackupRestoreFile>()
                        );
                    }

                    dr.NextResult(); // Inclusions

                    while (dr.Read())
                    {
                        BackupRestoreFile file = PopulateBackupFile(dr);
                        backupConfiguration.Inclusions.Add(file);
                    }

                    dr.NextResult(); // Exclusions

                    while (dr.Read())
                    {
                        BackupRestoreFile file = PopulateBackupFile(dr);
                        backupConfiguration.Exclusions.Add(file);
                    }

                    dr.Close();
                    dr.Dispose();
                }
            }
            else
            {
                // An unauthorized caller gets a logged exception rather than a null result.
                throw DorrevioException.LogException("BackupDataAccess", "GET backup configuration", ERROR_CODE.EXTERNAL_API_UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to get backup configuration."));
            }
            return backupConfiguration;
        }

        /// <summary>
        /// Loads every configuration for a project, optionally narrowed to one agent, and attaches
        /// each file row to its configuration by ID.
        /// </summary>
        public List<BackupConfigurationDetails> GetBackupConfigurations(string projectId, int? agentId = null)
        {
            using (ScopeLog log = new ScopeLog())
            {
                // Keyed by configuration ID so that the later file rows, which carry only that ID,
                // can be matched to their configuration.
                Dictionary<int, BackupConfigurationDetails> backupConfigurations = new Dictionary<int, BackupConfigurationDetails>();

                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    // A null agentId is passed to the procedure unchanged.
                    SqlDataReader dr = sqlHelper.ExecuteReader("spGetBackupConfigurationsForProject", new object[] { projectId, agentId });

                    while (dr.Read())
                    {
                        BackupConfiguration configuration = PopulateBackupConfig(dr);
                        BackupConfigurationSchedule schedule = PopulateSchedule(dr);
                        EmailPreferences emailPreferences = PopulateNotificationPrefs(dr);

                        BackupConfigurationDetails bcd = new BackupConfigurationDetails
                        (
                            configuration,
                            schedule,
                            emailPreferences,
                            new List<BackupRestoreFile>(),
                            new List<BackupRestoreFile>()
                        );

                        int confId = configuration.ID;
                        // Dictionary.Add throws if the first result set holds the same
                        // configuration ID twice.
                        backupConfigurations.Add(confId, bcd);
                    }

                    dr.NextResult(); // Inclusions

                    while (dr.Read())
                    {

                        BackupRestoreFile file = PopulateBackupFile(dr);

                        // The file's JobId is its backup_configuration_id column, which links it
                        // to a configuration from the first result set.
                        int confId = file.JobId;
                        // File rows whose configuration ID is not among the loaded configurations
                        // are skipped.
                        if (backupConfigurations.ContainsKey(confId))
                        {
                            backupConfigurations[confId].Inclusions.Add(file);
                        }
                    }

                    dr.NextResult(); // Exclusions

                    while (dr.Read())
                    {
                        BackupRestoreFile file = PopulateBackupFile(dr);

                        int confId = file.JobId;
                        if (backupConfigurations.ContainsKey(confId))
                        {
                            backupConfigurations[confId].Exclusions.Add(file);
                        }
                    }

                    dr.Close();
                }

                return new List<BackupConfigurationDetails>(backupConfigurations.Values);
            }
        }

        /// <summary>
        /// Builds a BackupConfiguration from the current row; every named column must exist in the
        /// result set, or the lookup throws.
        /// </summary>
        private BackupConfiguration PopulateBackupConfig(SqlDataReader dr)
        {
            BackupConfiguration configuration = new BackupConfiguration();
            configuration.ID = Convert.ToInt32(dr[dr.GetOrdinal("backup_configuration_id")]);
            configuration.BackupConfigurationName = dr[dr.GetOrdinal("backup_configuration_name")].ToString();
            configuration.UserDomainId = Convert.ToInt32(dr[dr.GetOrdinal("domain_username_id")]);
            configuration.PrescriptFilename = dr["prescript_filename"] == null ? "" : dr["prescript_filename"].ToString();
            configuration.PostscriptFilename = dr["postscript_filename"] == null ? "" : dr["postscript_filename"].ToString();
            // Machine agent columns in this row carry a "source_" prefix, which the shared
            // MachineAgentDataAccess reader is told to expect.
            configuration.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            configuration.NumVersionRetenDays = Convert.ToInt32(dr[dr.GetOrdinal("num_version_reten_days")]);
            configuration.IsActive = Convert.ToBoolean(dr[dr.GetOrdinal("is_active")]);
            configuration.IsDeleted = Convert.ToBoolean(dr[dr.GetOrdinal("is_deleted")]);
            configuration.LUB = dr[dr.GetOrdinal("LUB")].ToString();
            configuration.LUD = Convert.ToDateTime(dr[dr.GetOrdinal("LUD")]);
            // Stays "Not Available" when the row has no backup state.
            configuration.LastBackupStatus = "Not Available";
            if (!dr["Backup State"].Equals(DBNull.Value))
            {
                configuration.LastBackupStatus = dr["Backup State"].ToString();
            }
            // When there has never been a run, LastRun and the two last-run fields keep their
            // default values.
            if (!dr["last_run"].Equals(DBNull.Value))
            {
                // AssumeUniversal treats a time with no offset as UTC, and DateTime.Parse then
                // converts it to the server's local time.
                configuration.LastRun = DateTime.Parse(dr["last_run"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                configuration.LastRunBackupReportId = Convert.ToInt32(dr["last_run_backup_report_id"].ToString());
                configuration.LastRunErrors = Convert.ToInt32(dr["last_run_errors"].ToString());
            }
            return configuration;
        }

        /// <summary>
        /// Builds one included or excluded file entry from the current row of either file result
        /// set.
        /// </summary>
        private BackupRestoreFile PopulateBackupFile(SqlDataReader dr)
        {
            BackupRestoreFile file = new BackupRestoreFile();
            file.ID = Convert.ToInt32(dr["backup_configuration_file_id"].ToString());
            file.JobId = Convert.ToInt32(dr["backup_configuration_id"].ToString());
            file.FilePath = dr["path"].ToString();
            // The item type column is parsed as an enum member name, such as a numeric or named
            // value stored as text; an unknown name throws.
            file.FileItemType = (FileItemType)Enum.Parse(typeof(FileItemType), dr["file_item_type"].ToString());
            file.Filter = (FileEnum)Convert.ToInt32(dr["filter_id"]);
            return file;
        }

        /// <summary>
        /// Returns an empty EmailPreferences object, not null, when the row has no e-mail address;
        /// otherwise it copies the address and both notification flags.
        /// </summary>
        private EmailPreferences PopulateNotificationPrefs(SqlDataReader dr)
        {
            EmailPreferences notificationPreferences = new EmailPreferences();

            if (!dr["email_address"].Equals(DBNull.Value))
            {
                notificationPreferences.BackupConfigurationId = Convert.ToInt32(dr[dr.GetOrdinal("backup_configuration_id")]);
                notificationPreferences.CompletedNotification = Convert.ToBoolean(dr[dr.GetOrdinal("CompletedNotification")]);
                notificationPreferences.FailedNotification = Convert.ToBoolean(dr[dr.GetOrdinal("FailedNotification")]);
                notificationPreferences.EmailAddress = dr[dr.GetOrdinal("email_address")].ToString();
            }

            return notificationPreferences;
        }

        /// <summary>
        /// Scans the column names of the current result set, ignoring case, so a caller can read an
        /// optional column without an IndexOutOfRangeException.
        /// </summary>
        private bool HasColumn(SqlDataReader dr, string columnName)
        {
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (dr.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a schedule from the current row; it is shared by the single-schedule,
        /// all-schedules and configuration queries, whose result sets do not all have the same
        /// columns.
        /// </summary>
        private BackupConfigurationSchedule PopulateSchedule(SqlDataReader dr)
        {
            BackupConfigurationSchedule schedule = new BackupConfigurationSchedule();
            schedule.ID = Convert.ToInt32(dr[dr.GetOrdinal("schedule_id")]);

            // project_id is read only when the result set has it, so AccountId stays at its
            // default otherwise.
            if (HasColumn(dr, "project_id"))
            {
                schedule.AccountId = Convert.ToInt32(dr[dr.GetOrdinal("project_id")]);
            }

            schedule.Frequency = (ScheduleFrequency)Convert.ToInt32(dr[dr.GetOrdinal("freq_id")]);
            schedule.BackupConfigurationId = Convert.ToInt32(dr[dr.GetOrdinal("backup_configuration_id")]);
            // This time is parsed as UTC in the same way as last_run, unlike last_queued_time
            // below, which is parsed with no style.
            schedule.InitialScheduledTime = DateTime.Parse(dr["initial_scheduled_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);

            // A database NULL comes back as DBNull, whose ToString is an empty string, so each
            // IsNullOrEmpty check below skips NULL columns and leaves the property at its default.
            if (!string.IsNullOrEmpty(dr["missed_backup_action_id"].ToString()))
            {
                schedule.MissedBackupAction = (ScheduleMissedBackupAction)Convert.ToInt32(dr["missed_backup_action_id"]);
            }

            if (!string.IsNullOrEmpty(dr["time_of_day"].ToString()))
            {
                // The value is reduced to hours and minutes: a stored "14:30:00" becomes "14:30".
                schedule.TimeOfDay = Convert.ToDateTime(dr["time_of_day"].ToString()).ToString("HH:mm");
            }

            if (!string.IsNullOrEmpty(dr["day_of_week"].ToString()))
            {
                // The stored number is cast straight to System.DayOfWeek, where 0 is Sunday and 6
                // is Saturday.
                schedule.DayOfWeek = (DayOfWeek)Convert.ToInt32(dr["day_of_week"]);
            }

            if (!string.IsNullOrEmpty(dr["hour_interval"].ToString()))
            {
                schedule.HourInterval = Convert.ToInt32(dr["hour_interval"]);
            }

            if (!string.IsNullOrEmpty(dr["last_queued_time"].ToString()))
            {
                schedule.LastQueuedTime = DateTime.Parse(dr["last_queued_time"].ToString());
            }
            // A NULL time zone becomes an empty string here, not null.
            schedule.TimeZoneId = dr["timezone_id"].ToString();
            return schedule;
        }

        /// <summary>
        /// Returns the schedule of one configuration, after checking that the current user has VIEW
        /// access to it.
        /// </summary>
        public BackupConfigurationSchedule GetBackupConfigurationSchedule(int backupConfigurationId)
        {
            using (ScopeLog log = new ScopeLog())
            {
                // If the procedure returns no rows, this empty schedule is returned rather than
                // null.
                BackupConfigurationSchedule entity = new BackupConfigurationSchedule();

                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

                if (authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATIONS, backupConfigurationId, ENTITY_ACCESS_TYPE.VIEW))
                {

                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        SqlDataReader dr = sqlHelper.ExecuteReader("spGetBackupSchedule", backupConfigurationId);

                        while (dr.Read())
                        {
                            entity = PopulateSchedule(dr);
                        }

                        dr.Close();
                    }
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "GET backup schedule.", ERROR_CODE.EXTERNAL_API_UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to get backup schedule."));
                }

                return entity;
            }
        }

        /// <summary>
        /// Returns only the notification settings of a configuration, with the same admin-or-READ
        /// check as GetBackupConfiguration; the result is null when the procedure returns no rows.
        /// </summary>
        public EmailPreferences GetEmailPreferences(int backupConfigurationId)
        {
            EmailPreferences emailPreferences = null;
            bool hasAccess = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.ADMIN_USERNAME.ToString()].ToUpper())
            {
                hasAccess = authorizationDataAccess.HasFeatureAccess(FEATURE.ADMIN_BACKUP_SETTINGS_ACCESS, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                hasAccess = authorizationDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATIONS, backupConfigurationId, ENTITY_ACCESS_TYPE.READ);
            }

            if (hasAccess)
            {

                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = sqlHelper.ExecuteReader("spGetBackupConfigurationEmailPreferences", backupConfigurationId);

                    while (dr.Read())
                    {
                        emailPreferences = PopulateNotificationPrefs(dr);
                    }

                    dr.Close();
                    dr.Dispose();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "GET backup configuration email preferences", ERROR_CODE.EXTERNAL_API_UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized for backup configuration."));
            }
            return emailPreferences;
        }

        /// <summary>
        /// Turns a configuration on or off; the caller needs MANAGE access, and the change is
        /// recorded under the current user's audit name.
        /// </summary>
        public void UpdateActive(int backupConfigurationId, bool isActive)
        {
            AuthorizationDataAccess authorizataionDataAccess = new AuthorizationDataAccess();
            if (!authorizataionDataAccess.HasEntityAccess(ENTITY.BACKUP_CONFIGURATIONS, backupConfigurationId, ENTITY_ACCESS_TYPE.MANAGE))
            {
                throw DorrevioException.LogException("BackupDataAccess", "Update backup configuration", ERROR_CODE.EXTERNAL_API_UNAUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to update backup configuration."));
            }
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                sqlHelper.ExecuteNonQuery("[spUpdateBackupConfigurationActiveStatus]",
                backupConfigurationId, isActive, LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }
    }
}

/*
 * Reads and writes backup configurations, backup jobs, schedules, e-mail notification settings and
 * backup reports through stored procedures, and maps each result row onto a model object. Most
 * public methods first decide whether the current login ticket may act. That means either an
 * entity grant on the machine agent, backup configuration or backup, or, for a configured admin
 * username, a feature grant in the ticket's domain; a refused call throws the exception returned
 * by DorrevioException.LogException. Each database call opens its own SqlHelper in a using block.
 * Lookups that return one value keep the last row read and fall back to 0 or an empty string when
 * no row comes back. Creating a configuration or a backup is followed by an entity grant on the
 * new id, and backup ids are mapped to their configuration id before configuration-level checks.
 */
using System;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using System.Collections.Generic;
using Dorrevio.Net.DataAccessException;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using static Dorrevio.Net.Models.Backups.Backup;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security.Config;
using Dorrevio.Net.DataAccess.Security.Authorization;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Holds no per-call state beyond two collaborator instances: each method builds its own
    /// AuthorizationDataAccess and SqlHelper and reads the login ticket again with
    /// LoginTicketDataAccess.GetCurrent(), so instances can be reused across calls without carrying
    /// results between them.
    /// </summary>
    public class BackupDataAccess
    {
        /// <summary>
        /// Used only on InsertBackup's admin path, to find which user domain owns the configuration
        /// a new backup belongs to.
        /// </summary>
        private readonly BackupConfigurations.IBackupConfigurationDataAccess _backupConfigDataAccess;
        /// <summary>
        /// Used only on InsertBackup's admin path, to turn the owning domain id into the User that
        /// receives access to the new backup.
        /// </summary>
        private readonly Users.UserDataAccess _userDataAccess;

        /// <summary>
        /// Both collaborators are created here as concrete classes, so every BackupDataAccess
        /// builds its own pair.
        /// </summary>
        public BackupDataAccess()
        {
            _backupConfigDataAccess = new BackupConfigurations.BackupConfigurationDataAccess();
            _userDataAccess = new Users.UserDataAccess();
        }

        /// <summary>
        /// Lists the backup configurations attached to one machine agent, with id, name and last
        /// backup time, in the order the procedure returns them. Access depends on who is logged
        /// in. When the ticket's username equals the SYSTEM_ADMIN_USERNAME setting, the ticket's
        /// domain must hold the all-domains read-summary feature. Any other user needs READ on that
        /// machine agent entity. A refused caller gets the logged exception rather than an empty
        /// list.
        /// </summary>
        public List<BackupConfigurationSystem> GetBackupConfigurationNamesForMachineAgentID(int machineAgentID)
        {

            var retVal = new List<BackupConfigurationSystem>();

            bool isAllowedToAccessData = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Both sides are upper-cased, so the match ignores case: a ticket username "Admin"
            // matches a setting of "ADMIN". This method compares against SYSTEM_ADMIN_USERNAME,
            // while the agent-facing write methods further down compare against
            // SRA_SYSTEM_ADMIN_USERNAME, so the two settings pick out different callers.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
            {
                isAllowedToAccessData = authorizationDataAccess.HasFeatureAccess(FEATURE.BACKUP_CONFIG_READ_SUMMARY_ALL_DOMAINS, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                // Non-admin callers are checked against the machine agent id itself, not against
                // any of the configurations that will be returned.
                isAllowedToAccessData = authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentID, ENTITY_ACCESS_TYPE.READ);
            }
            if (isAllowedToAccessData)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {

                    var reader = sqlHelper.ExecuteReader("spGetBackupConfigurationsForMachineAgent", machineAgentID);

                    while (reader.Read())
                    {
                        BackupConfigurationSystem backupConfig = new BackupConfigurationSystem();
                        backupConfig.ID = Convert.ToInt32(reader["backup_configuration_id"].ToString());
                        backupConfig.BackupConfigurationName = reader["backup_configuration_name"].ToString();
                        // last_backup can be NULL for a configuration with no recorded backup. The
                        // DBNull check leaves LastBackup at its default instead of passing the
                        // empty string from DBNull.ToString() to DateTime.Parse, which would throw
                        // FormatException.
                        if (!reader["last_backup"].Equals(DBNull.Value))
                        {
                            // AssumeUniversal reads the stored text as UTC. Because
                            // AdjustToUniversal is not also given, DateTime.Parse then converts
                            // the value to the server's local time with Kind Local; the other
                            // AssumeUniversal parses in this class behave the same way.
                            backupConfig.LastBackup = DateTime.Parse(reader["last_backup"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                        }
                        retVal.Add(backupConfig);

                    }
                    reader.Close();
                }
            }
            else
            {
                // LogException returns the exception that is thrown here, wrapping a
                // DorrevioDirectObjectReferenceException that carries the narrower message.
                throw DorrevioException.LogException("BackupDataAccess", "Error fetching backups for this system.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch backups for this system."));
            }

            return retVal;

        }

        /// <summary>
        /// Returns one CompletedBackup per row of the completed-backups procedure for a
        /// configuration the caller can READ. bytes_searched, ended_time and total_errors are
        /// converted through ToString() without a DBNull check, so every row the procedure returns
        /// must have values in those columns, or the conversion throws.
        /// </summary>
        public List<Models.Backups.CompletedBackup> GetCompletedBackups(int backupConfigurationId)
        {
            // The ScopeLog lives in a using block, so it is disposed whenever the method leaves,
            // whether by return or by the throw in the else branch.
            using (new ScopeLog())
            {
                List<Models.Backups.CompletedBackup> completedBackups = new List<Models.Backups.CompletedBackup>();
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                bool isAllowedToAccessData = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.READ);
                if (isAllowedToAccessData)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        var reader = sqlHelper.ExecuteReader("spGetBackupsCompleted", backupConfigurationId);
                        while (reader.Read())
                        {
                            Models.Backups.CompletedBackup completeBackup = new Models.Backups.CompletedBackup();
                            completeBackup.BackupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                            completeBackup.BackupId = Convert.ToInt32(reader["backup_id"]);
                            completeBackup.BackupConfigurationName = reader["backup_configuration_name"].ToString();
                            // The same reader and the "source_" prefix are passed to
                            // MachineAgentDataAccess.PopulateMachineAgent here, in PopulateBackup
                            // and in PopulateBackupReport. Each of those procedures must therefore
                            // return whatever that helper reads for the prefix.
                            completeBackup.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(reader, "source_");
                            completeBackup.BytesSearched = Convert.ToInt64(reader["bytes_searched"].ToString());
                            completeBackup.CompletedTime = DateTime.Parse(reader["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                            completeBackup.NumErrors = Convert.ToInt32(reader["total_errors"].ToString());
                            completedBackups.Add(completeBackup);
                        }
                        reader.Close();
                    }
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "Error fetching active backups.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch active backups."));
                }
                return completedBackups;
            }
        }

        /// <summary>
        /// No entity check is made. The rows are chosen by the ticket's CloudAccountId, sent as the
        /// project id, rather than by an id the caller supplies.
        /// </summary>
        public List<RestorableBackup> GetRestorableBackups()
        {
            using (new ScopeLog())
            {
                List<RestorableBackup> restorableBackups = new List<RestorableBackup>();
                string projectId = LoginTicketDataAccess.GetCurrent().CloudAccountId;
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {

                    // The brackets are T-SQL identifier quoting and name the same procedure as the
                    // unbracketed form.
                    var reader = sqlHelper.ExecuteReader("[spGetRestorableBackupsForProject]", projectId);

                    while (reader.Read())
                    {
                        RestorableBackup backupConfiguration = new RestorableBackup();
                        backupConfiguration.BackupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                        backupConfiguration.BackupConfigurationName = reader["backup_configuration_name"].ToString();
                        // last_successful_backup_date is parsed without a DBNull check, so each
                        // row the procedure returns must carry a date; a NULL becomes an empty
                        // string and DateTime.Parse throws.
                        backupConfiguration.LastSuccessfulBackupTime = DateTime.Parse(reader["last_successful_backup_date"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                        backupConfiguration.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(reader, "source_");
                        restorableBackups.Add(backupConfiguration);
                    }
                    reader.Close();
                }
                return restorableBackups;
            }
        }

        /// <summary>
        /// Returns the snapshot ids recorded for a machine agent the caller can READ, in the order
        /// the procedure yields them. An agent with no snapshots gives an empty list, not an
        /// exception.
        /// </summary>
        public List<int> GetMachineSnapshots(int machineAgentId)
        {
            List<int> snapshotIds = new List<int>();
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("spGetMachineAgentSnapshots", machineAgentId);

                    while (reader.Read())
                    {
                        int id = Convert.ToInt32(reader["snapshot_id"].ToString());
                        snapshotIds.Add(id);
                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error fetching agent snapshots.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch agent snapshots."));
            }
            return snapshotIds;
        }

        /// <summary>
        /// Authorization runs on the owning configuration, not on the backup: the backup id is
        /// first resolved to its configuration id, and READ on that configuration is required. An
        /// unknown backup id resolves to 0, and that 0 is what reaches the access check. If the job
        /// procedure returns no row, the method returns null; if it returns several rows, the last
        /// one wins.
        /// </summary>
        public Backup GetBackup(int backupId)
        {
            using (new ScopeLog())
            {
                int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
                // The configuration lookup must come before the access check, because the check
                // needs the configuration id and the caller only supplies the backup id.
                int backupConfigId = GetBackupConfigurationIdForBackup(backupId);
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                bool isAllowed = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigId, ENTITY_ACCESS_TYPE.READ);
                if (isAllowed)
                {
                    Backup backup = null;
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        var reader = sqlHelper.ExecuteReader("[spGetBackupJob]", backupId);
                        while (reader.Read())
                        {
                            backup = PopulateBackup(reader);
                        }
                        reader.Close();
                    }
                    return backup;
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "Error fetching requested backup.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch backup."));
                }
            }
        }

        /// <summary>
        /// Replaces a configuration's whole file list rather than merging into it: existing entries
        /// are deleted, then each item of backupConfigFiles is inserted. UPDATE on the
        /// configuration is required. An empty sequence leaves the configuration with no file
        /// entries, and duplicate items are inserted as given.
        /// </summary>
        public void SetBackupConfigurationFiles(int backupConfigId, IEnumerable<BackupRestoreFile> backupConfigFiles)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, Convert.ToInt32(backupConfigId), ENTITY_ACCESS_TYPE.UPDATE))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    // The audit name is read once, before the transaction starts, and the same
                    // value is written by the delete and by every insert.
                    string LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    // The delete and all inserts run between BeginTransaction and
                    // CommitTransaction on this one SqlHelper. If an insert throws, the commit is
                    // not reached inside this method.
                    sqlHelper.BeginTransaction();
                    sqlHelper.ExecuteNonQuery("[spDeleteBackupConfigurationFiles]", backupConfigId, LUB);

                    foreach (BackupRestoreFile configFile in backupConfigFiles)
                    {
                        // Filter is sent as its integer value and FileItemType as its enum name
                        // text from ToString(), so the procedure receives a number for the first
                        // and a name string for the second.
                        sqlHelper.ExecuteNonQuery("[spInsertBackupConfigurationFile]",
                            backupConfigId,
                            (int)configFile.Filter,
                            configFile.FilePath,
                            configFile.FileItemType.ToString(),
                            LUB);
                    }
                    sqlHelper.CommitTransaction();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error adding a file to backup for a backup configuration.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to add a file to a backup configuration."));
            }
        }

        /// <summary>
        /// Finds configuration ids by agent key, with no access check, so the key alone selects the
        /// rows. A key that matches nothing returns an empty list.
        /// </summary>
        public List<int> GetBackupConfigurationIdsForConfigFile(string agentKey)
        {
            List<int> backupConfigurationIds = new List<int>();
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                var reader = sqlHelper.ExecuteReader("[spGetBackupConfigurationsIdsForConfigFile]", agentKey);

                while (reader.Read())
                {
                    backupConfigurationIds.Add(Convert.ToInt32(reader["backup_configuration_id"].ToString()));
                }
                reader.Close();
            }
            return backupConfigurationIds;
        }

        /// <summary>
        /// Returns the agent key of a configuration's machine. When the ticket's username matches
        /// SRA_SYSTEM_ADMIN_USERNAME, the ticket's domain needs the MACHINE_AGENT_UPDATER feature.
        /// Every other user needs READ on the configuration. If the procedure returns no row, the
        /// result stays "", and with several rows the last key read is returned.
        /// </summary>
        public string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                string agentKey = "";


                bool isAllowedToAccessData = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SRA_SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
                {
                    isAllowedToAccessData = authorizationDataAccess.HasFeatureAccess(FEATURE.MACHINE_AGENT_UPDATER, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }
                else
                {
                    isAllowedToAccessData = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.READ);
                }

                if (isAllowedToAccessData)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {

                        var reader = sqlHelper.ExecuteReader("spGetAgentKeyForBackupConfiguration", backupConfigurationId);

                        while (reader.Read())
                        {
                            agentKey = reader["agent_key"].ToString();
                        }
                        reader.Close();
                    }
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "GET Agent Key", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to get the Agent Key for this backup configuration."));
                }

                return agentKey;
            }
        }

        #region Helpers
        /// <summary>
        /// Works in two steps. The backup id is mapped to its configuration id with no check of its
        /// own, and GetAgentKeyForBackupConfiguration then applies the full admin-or-entity check
        /// to that configuration. An unknown backup id therefore reaches the check as configuration
        /// id 0.
        /// </summary>
        public string GetAgentKeyForBackup(int backupId)
        {
            using (new ScopeLog())
            {
                int backupConfigurationId = GetBackupConfigurationIdForBackup(backupId);

                return GetAgentKeyForBackupConfiguration(backupConfigurationId);
            }
        }

        /// <summary>
        /// Maps a backup id to its configuration id without any access check. GetBackup,
        /// GetAgentKeyForBackup and UpdateBackupState call it before their configuration-level
        /// checks. It returns 0 when no row comes back and the last value when several do.
        /// Convert.ToInt32 on a DBNull column value throws InvalidCastException.
        /// </summary>
        public int GetBackupConfigurationIdForBackup(int backupId)
        {
            using (new ScopeLog())
            {
                int backupConfigurationId = 0;
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {

                    var reader = sqlHelper.ExecuteReader("[spGetBackupConfigurationIdForBackup]", backupId);

                    while (reader.Read())
                    {
                        backupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                    }
                    reader.Close();
                }
                return backupConfigurationId;
            }
        }

        /// <summary>
        /// Requires READ on the configuration and returns its machine agent id, or 0 when the
        /// procedure returns no row.
        /// </summary>
        public int GetMachineAgentIdForBackupConfiguration(int backupConfigurationId)
        {
            int machineAgentId = 0;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("spGetMachineAgentIdForBackupConfiguration", backupConfigurationId);

                    while (reader.Read())
                    {
                        machineAgentId = Convert.ToInt32(reader["machine_agent_id"]);
                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "GET Machine Agent Id", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to get the Machine Agent ID for this backup Configuration."));
            }
            return machineAgentId;
        }

        #endregion

        #region Backup Data Access
        /// <summary>
        /// Inserts a backup job in the given state and returns the new id from the backup_id
        /// column. The access check runs before the insert, so a refused caller writes nothing. It
        /// has the same two branches as the agent-key lookup: the SRA admin username needs
        /// MACHINE_AGENT_UPDATER in its domain, and anyone else needs UPDATE on the configuration.
        /// After the insert, Backup entity access is granted on the new id;
        /// GetCompletedBackupReport checks exactly that entity later.
        /// </summary>
        public int InsertBackup(int backupConfigurationId, BackupState currentState)
        {
            using (new ScopeLog())
            {

                bool isAllowed = false;
                bool isAdmin = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SRA_SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
                {
                    isAllowed = authorizationDataAccess.HasFeatureAccess(FEATURE.MACHINE_AGENT_UPDATER, LoginTicketDataAccess.GetCurrent().UserDomainID);
                    // isAdmin remembers which branch granted permission, because the grant after
                    // the insert goes to a different user depending on it.
                    isAdmin = true;
                }
                else
                {
                    isAllowed = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.UPDATE);
                }
                if (!isAllowed)
                {
                    throw DorrevioException.LogException("BackupDataAccess", "Insert backup", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to create backup ."));
                }

                int backupId = 0;
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    // currentState is sent as its integer value. If the procedure returns no row,
                    // backupId stays 0, and that 0 is what gets granted and returned.
                    var reader = sqlHelper.ExecuteReader("spInsertBackup", backupConfigurationId, (int)currentState, LoginTicketDataAccess.GetCurrent().AuditName);
                    while (reader.Read())
                    {
                        backupId = Convert.ToInt32(reader["backup_id"]);
                    }
                    reader.Close();
                }

                // Need to assign access to the backup to the owner of the given backup config

                if (!isAdmin)
                {
                    // The non-admin path uses the two-argument GrantEntityAccess overload, which
                    // names no user explicitly.
                    authorizationDataAccess.GrantEntityAccess(ENTITY.Backup, backupId);
                }
                else
                {
                    // The admin account is not the configuration's owner, so the grant goes to the
                    // owner instead. The configuration's UserDomainId comes from
                    // _backupConfigDataAccess, and _userDataAccess turns that domain id into the
                    // User passed to GrantEntityAccess.
                    int userDomainId = _backupConfigDataAccess.GetBackupConfiguration(backupConfigurationId).Config.UserDomainId;
                    User user = _userDataAccess.GetUser(userDomainId);
                    authorizationDataAccess.GrantEntityAccess(ENTITY.Backup, backupId, user);
                }
                return backupId;
            }
        }

        /// <summary>
        /// Writes a new state for an existing backup. The configuration id is resolved first, then
        /// the same two-branch check as InsertBackup applies: the SRA admin username with
        /// MACHINE_AGENT_UPDATER, otherwise UPDATE on the configuration. The procedure runs through
        /// ExecuteReader, and the reader is closed without reading any rows.
        /// </summary>
        public void UpdateBackupState(int backupId, BackupState currentState)
        {
            int backupConfigurationId = GetBackupConfigurationIdForBackup(backupId);
            bool isAllowed = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SRA_SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
            {
                isAllowed = authorizationDataAccess.HasFeatureAccess(FEATURE.MACHINE_AGENT_UPDATER, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                isAllowed = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.UPDATE);
            }
            if (isAllowed)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("spUpdateBackup", backupId, (int)currentState, LoginTicketDataAccess.GetCurrent().AuditName);
                    reader.Close();
                }
            }
        }

        #region BackupConfiguration

        /// <summary>
        /// Creates a configuration in the ticket's user domain and returns its id from the
        /// backup_configuration_id column. The name is trimmed first, so "  Nightly " is stored as
        /// "Nightly", and a null name throws NullReferenceException. The new configuration's id is
        /// then granted BackupConfiguration entity access, which every configuration-level check in
        /// this class relies on.
        /// </summary>
        public int InsertBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            using (new ScopeLog())
            {
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                // Overriding access for this method, since someone who is adding a new configuration 
                // would not have access to the configuration prior to creating it.
                if (authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, backupConfiguration.SourceMachine.ID, ENTITY_ACCESS_TYPE.UPDATE))
                {
                    int backupConfigurationId = 0;
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
                        // The ticket's UserDomainID goes first, so the configuration belongs to
                        // the caller's domain whatever domain the model carries. The audit name is
                        // also read from the ticket, not from the model.
                        var reader = sqlHelper.ExecuteReader("spInsertBackupConfiguration2",
                            userDomainId,
                            backupConfiguration.SourceMachine.ID,
                            backupConfiguration.BackupConfigurationName.Trim(),
                            backupConfiguration.NumVersionRetenDays,
                            backupConfiguration.PrescriptFilename,
                            backupConfiguration.PostscriptFilename,
                            backupConfiguration.IsActive,
                            LoginTicketDataAccess.GetCurrent().AuditName);
                        while (reader.Read())
                        {
                            backupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                        }
                        reader.Close();
                    }

                    // Need to assign the new Backup Configuration entity access so only the
                    // domain that created it has access.
                    authorizationDataAccess.GrantEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId);

                    return backupConfigurationId;
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "Create backup configuration", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to create backup configuration."));
                }
            }
        }

        /// <summary>
        /// Validation runs before the access check. Validator.ValidateObject with
        /// validateAllProperties set to false checks only Required attributes, plus type-level
        /// validation, and throws ValidationException on the first failure. Invalid input therefore
        /// fails even for a caller without access. UPDATE on backupConfiguration.ID is required.
        /// SourceMachine is not sent to the procedure, so an update cannot move a configuration to
        /// another agent.
        /// </summary>
        public void UpdateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            Validator.ValidateObject(backupConfiguration, new ValidationContext(backupConfiguration), false);
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfiguration.ID, ENTITY_ACCESS_TYPE.UPDATE))
            {
                // The audit name is written onto the caller's model, so the passed object carries
                // it after the method returns. The procedure receives the same value read again
                // from the ticket.
                backupConfiguration.LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    sqlHelper.ExecuteNonQuery("spUpdateBackupConfiguration2",
                        backupConfiguration.ID,
                        backupConfiguration.BackupConfigurationName.Trim(),
                        backupConfiguration.NumVersionRetenDays,
                        backupConfiguration.PrescriptFilename,
                        backupConfiguration.PostscriptFilename,
                        backupConfiguration.IsActive,
                        LoginTicketDataAccess.GetCurrent().AuditName);
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Update backup configuration", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to update backup configuration."));
            }
        }

        /// <summary>
        /// Requires DELETE on the configuration, a separate access type from the UPDATE used by the
        /// edit methods. The ticket's audit name is passed so the procedure can record who deleted
        /// it.
        /// </summary>
        public void DeleteBackupConfiguration(int backupConfigurationId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.DELETE))
            {
                string LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                int userDomainId = LoginTicketDataAccess.GetCurrent().UserDomainID;
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    sqlHelper.ExecuteNonQuery("[spDeleteBackupConfiguration]", backupConfigurationId, LUB);
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "DELETE backup configuration", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to delete backup configuration."));
            }
        }

        /// <summary>
        /// The procedure receives scheduleId before backupConfigurationId, the reverse of this
        /// method's parameter order. success is set only after ExecuteNonQuery returns, and an
        /// exception propagates instead of producing false, so any value that is returned is true.
        /// newTime is sent unchanged, with no UTC conversion, and the audit name comes from the
        /// caller rather than the ticket.
        /// </summary>
        public bool UpdateInitialScheduledTimeForSchedule(int backupConfigurationId, int scheduleId, DateTime newTime, string LUB)
        {
            bool success = false;
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                sqlHelper.ExecuteNonQuery("spUpdateInitialSchedTimeForASchedule",
                    scheduleId,
                    backupConfigurationId,
                    newTime,
                    LUB);
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Requires UPDATE on the configuration the schedule belongs to and returns the new id from
        /// the schedule_id column, or 0 if the procedure returns no row.
        /// </summary>
        public int CreateBackupConfigurationSchedule(BackupConfigurationSchedule backupConfigurationSchedule)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationSchedule.BackupConfigurationId, ENTITY_ACCESS_TYPE.UPDATE))
            {
                int scheduleId = 0;
                // A null DayOfWeek is sent as a null int?; otherwise its enum value is sent as an
                // integer. The enums MissedBackupAction and Frequency are sent as integers too,
                // and DateTime.UtcNow is taken at the moment of the call.
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    // Returns schedule id 
                    var reader = sqlHelper.ExecuteReader("spInsertSchedule",
                        backupConfigurationSchedule.BackupConfigurationId,
                        (int)backupConfigurationSchedule.MissedBackupAction,
                        (int)backupConfigurationSchedule.Frequency,
                        backupConfigurationSchedule.TimeOfDay,
                        (backupConfigurationSchedule.DayOfWeek == null) ? (int?)null : (int?)backupConfigurationSchedule.DayOfWeek,
                        backupConfigurationSchedule.HourInterval,
                        DateTime.UtcNow,
                        backupConfigurationSchedule.TimeZoneId,
                        LoginTicketDataAccess.GetCurrent().AuditName);

                    while (reader.Read())
                    {
                        scheduleId = Convert.ToInt32(reader["schedule_id"]);
                    }
                    reader.Close();
                }
                return scheduleId;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Create backup schedule", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to create backup schedule."));
            }
        }

        /// <summary>
        /// Takes the same arguments as the create call with the schedule ID added first. UPDATE is
        /// checked on the BackupConfigurationId carried inside the schedule model, and
        /// DateTime.UtcNow is again sent as the call-time timestamp.
        /// </summary>
        public void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule backupConfigurationSchedule)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationSchedule.BackupConfigurationId, ENTITY_ACCESS_TYPE.UPDATE))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    sqlHelper.ExecuteNonQuery("spUpdateSchedule",
                        backupConfigurationSchedule.ID,
                        backupConfigurationSchedule.BackupConfigurationId,
                        (int)backupConfigurationSchedule.MissedBackupAction,
                        (int)backupConfigurationSchedule.Frequency,
                        backupConfigurationSchedule.TimeOfDay,
                        (backupConfigurationSchedule.DayOfWeek == null) ? (int?)null : (int?)backupConfigurationSchedule.DayOfWeek,
                        backupConfigurationSchedule.HourInterval,
                        DateTime.UtcNow,
                        backupConfigurationSchedule.TimeZoneId,
                        LoginTicketDataAccess.GetCurrent().AuditName);
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Update backup schedule", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to update backup schedule."));
            }
        }


        /// <summary>
        /// Returns every row of the e-mail action lookup, with no filter and no access check.
        /// </summary>
        public List<EmailAction> GetAllEmailActions()
        {
            var emailActions = new List<EmailAction>();
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                var reader = sqlHelper.ExecuteReader("spGetAllEmailActions");
                while (reader.Read())
                {
                    EmailAction emailAction = new EmailAction();
                    emailAction.ID = Convert.ToInt32(reader["email_action_id"]);
                    emailAction.Action = reader["the_action"].ToString();
                    emailActions.Add(emailAction);
                }
                reader.Close();
            }
            return emailActions;
        }

        /// <summary>
        /// Requires UPDATE on the configuration. One procedure call sends the completed and failed
        /// notification flags and the e-mail address together with the audit name.
        /// </summary>
        public void InsertUpdateEmailPreferences(EmailPreferences model)
        {
            using (new ScopeLog())
            {
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, model.BackupConfigurationId, ENTITY_ACCESS_TYPE.UPDATE))
                {
                    string LUB = LoginTicketDataAccess.GetCurrent().AuditName;
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        sqlHelper.ExecuteNonQuery("spUpdateBackupConfigurationNotificationOptions", model.BackupConfigurationId, model.CompletedNotification, model.FailedNotification, model.EmailAddress, LUB);
                    }
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "Insert/Update Email Preferences", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to access this backup configuration."));
                }
            }
        }


        /// <summary>
        /// Looks up the stored state of report.BackupId, and the last row read decides the result.
        /// WARNINGS or FAILED gives false, any other state gives true, and no rows gives false. For
        /// example, a backup stored as FAILED returns false. The access check matches
        /// CompleteBackup: the SRA admin username needs MACHINE_AGENT_UPDATER, and anyone else
        /// needs READ on report.BackupConfigurationId.
        /// </summary>
        public bool IsDuplicateBackupReport(BackupReport report)
        {
            bool isAllowedToAccessData;
            bool found = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SRA_SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
            {
                isAllowedToAccessData = authorizationDataAccess.HasFeatureAccess(FEATURE.MACHINE_AGENT_UPDATER, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                isAllowedToAccessData = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, report.BackupConfigurationId, ENTITY_ACCESS_TYPE.READ);
            }
            if (isAllowedToAccessData)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("spGetBackupReportState", report.BackupId);
                    while (reader.Read())
                    {
                        // backup_state_id is read as text, converted to int and cast to
                        // BackupState. A number that is not a defined member falls to the default
                        // branch and so counts as true.
                        switch ((BackupState)Convert.ToInt32(reader["backup_state_id"].ToString()))
                        {
                            case BackupState.WARNINGS:
                            case BackupState.FAILED:
                                found = false;
                                break;
                            default:
                                found = true;
                                break;
                        }
                    }
                    reader.Close();
                    // Dispose follows Close on the reader; both run before the SqlHelper itself is
                    // disposed at the end of the using block.
                    reader.Dispose();
                }
                return found;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error checking for duplicate backup report.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to check for duplicates because you don't have permission to access the backup configuration."));
            }
        }

        /// <summary>
        /// Stores a backup report, then its error items. The check mirrors IsDuplicateBackupReport:
        /// the SRA admin username with MACHINE_AGENT_UPDATER, otherwise READ, not UPDATE, on the
        /// configuration. The started and ended times are converted with ToUniversalTime before
        /// sending. A Local value on a server two hours ahead of UTC moves back two hours, a
        /// Utc-kind value is unchanged, and an Unspecified value is treated as local.
        /// </summary>
        public void CompleteBackup(BackupReport report)
        {
            bool isAllowedToAccessData = false;
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SRA_SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
            {
                isAllowedToAccessData = authorizationDataAccess.HasFeatureAccess(FEATURE.MACHINE_AGENT_UPDATER, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                isAllowedToAccessData = authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, report.BackupConfigurationId, ENTITY_ACCESS_TYPE.READ);
            }
            if (isAllowedToAccessData)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("[spInsertBackupReport]",
                        report.BackupConfigurationId,
                        report.BackupId,
                        report.SnapshotId,
                        (int)report.CurrentState,
                        report.StartedTime.ToUniversalTime(),
                        report.EndedTime.ToUniversalTime(),
                        report.FilesSearched,
                        report.BytesSearched,
                        report.FilesBackedUp,
                        report.BytesBackedUp,
                        report.BytesInDb,
                        report.AverageBandwidthBps,
                        report.TotalErrors,
                        report.ReasonCode,
                        report.Diagnostics,
                        LoginTicketDataAccess.GetCurrent().AuditName
                        );
                    // The procedure returns the new backup_report_id. Each error item has that id
                    // written onto it before it is inserted, which links the items to this report.
                    // A non-positive id or a null ErrorList skips the items. If several rows come
                    // back, the list is inserted once for each row with a positive id.
                    while (reader.Read())
                    {
                        int brID = Convert.ToInt32(reader["backup_report_id"]);
                        if ((brID > 0) && (report.ErrorList != null))
                        {
                            foreach (BackupReportErrorList brel in report.ErrorList)
                            {
                                brel.BackupReportID = brID;
                                // InsertBackupReportErrorList makes its own READ check on the
                                // configuration and opens a second SqlHelper while this reader is
                                // still open.
                                InsertBackupReportErrorList(report.BackupConfigurationId, brel);
                            }
                        }
                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error submitting backup report.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to submit a backup report because you don't have permission to access the backup configuration."));
            }
        }

        /// <summary>
        /// Requires READ on the configuration and inserts one error item. The caller must already
        /// have set brel.BackupReportID, as CompleteBackup does. ErrorDesc is not among the values
        /// sent, while ExceptionDesc, ExceptionDetails, ExceptionCode and Path are.
        /// </summary>
        public void InsertBackupReportErrorList(int backupConfigurationID, BackupReportErrorList brel)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationID, ENTITY_ACCESS_TYPE.READ))
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    sqlHelper.ExecuteNonQuery("spInsertBackupReportErrorList",
                        brel.BackupReportID,
                        brel.ListIndex,
                        brel.ErrorType,
                        brel.ExceptionDesc,
                        brel.ExceptionDetails,
                        brel.ExceptionCode,
                        brel.Path,
                        LoginTicketDataAccess.GetCurrent().AuditName);
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error submitting backup repor error list.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to submit a backup report error list because you don't have permission to access the backup configuration."));
            }
        }

        /// <summary>
        /// Has no access check; GetCompletedBackupReport checks the Backup entity before calling
        /// it. LUD goes through Convert.ToDateTime without AssumeUniversal, so unlike the other
        /// times in this class it is not read as UTC. The description column is named error_dec in
        /// the result set.
        /// </summary>
        public List<BackupReportErrorList> GetBackupReportErrors(int backupReportID)
        {
            List<BackupReportErrorList> brel = new List<BackupReportErrorList>();
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                var reader = sqlHelper.ExecuteReader("[spGetBackupReportErrorList]", backupReportID);
                while (reader.Read())
                {
                    BackupReportErrorList bebj = new BackupReportErrorList();
                    bebj.ID = Convert.ToInt32(reader["backup_report_error_list_id"]);
                    bebj.BackupReportID = Convert.ToInt32(reader["backup_report_id"]);
                    bebj.ListIndex = Convert.ToInt32(reader["list_index"]);
                    bebj.ErrorType = Convert.ToInt32(reader["error_type"]);
                    bebj.ErrorDesc = reader["error_dec"].ToString();
                    bebj.ExceptionDesc = reader["exception_desc"].ToString();
                    bebj.ExceptionDetails = reader["exception_details"].ToString();
                    bebj.ExceptionCode = Convert.ToInt32(reader["exception_code"]);
                    bebj.Path = reader["path"].ToString();
                    bebj.LUD = Convert.ToDateTime(reader["LUD"]);
                    brel.Add(bebj);
                }
                reader.Close();
            }
            return brel;
        }



        /// <summary>
        /// Requires READ on the Backup entity, which InsertBackup grants, not on the configuration.
        /// If the procedure returns no row, the caller gets a fresh BackupReport whose ErrorList is
        /// fetched for that object's default ID. With several rows, the last one is used.
        /// </summary>
        public BackupReport GetCompletedBackupReport(int backupId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (!authorizationDataAccess.HasEntityAccess(ENTITY.Backup, backupId, ENTITY_ACCESS_TYPE.READ))
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error fetching backup report.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch specified backup report."));
            }
            BackupReport report = new BackupReport();
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                var reader = sqlHelper.ExecuteReader("[spGetReportForBackup]", backupId);
                while (reader.Read())
                {
                    report = PopulateBackupReport(reader);
                }
                reader.Close();

                // The error list is fetched only after the report reader is closed, using the ID
                // taken from the populated row.
                report.ErrorList = GetBackupReportErrors(report.ID);
            }
            return report;
        }

        /// <summary>
        /// Static and without an access check. Reports are selected by the projectId argument and
        /// the time window, and startTime and endTime are passed unchanged, with no UTC conversion.
        /// </summary>
        public static List<BackupReport> GetCompletedBackupReports(string projectId, DateTime startTime, DateTime endTime)
        {
            List<BackupReport> backupReports = new List<BackupReport>();

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                var reader = sqlHelper.ExecuteReader("spGetReportForProjectBackupHistory", projectId, startTime, endTime);
                while (reader.Read())
                {
                    backupReports.Add(PopulateBackupReport(reader));
                }
                reader.Close();
            }
            return backupReports;
        }

        /// <summary>
        /// Static and without an access check. Returns the machine agent ids that the procedure
        /// reports for the given project id, in row order.
        /// </summary>
        public static List<int> GetAgentsWithoutBackUpConfiguration(string projectId)
        {
            List<int> machineAgentIds = new List<int>();

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                var reader = sqlHelper.ExecuteReader("[spGetAgentsWithoutBackupConfiguration]", projectId);

                while (reader.Read())
                {
                    machineAgentIds.Add(Convert.ToInt32(reader["machine_agent_id"].ToString()));
                }
                reader.Close();
            }
            return machineAgentIds;
        }


        /// <summary>
        /// Requires READ on the machine agent. Each row of the queued-backups procedure is mapped
        /// through PopulateBackup, and an agent with nothing queued gives an empty list.
        /// </summary>
        public List<Backup> GetQueuedBackups(int machineAgentId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.READ))
            {
                List<Backup> backups = new List<Backup>();
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("spGetBackupsQueued", machineAgentId);
                    while (reader.Read())
                    {
                        Backup bup = PopulateBackup(reader);
                        backups.Add(bup);
                    }
                    reader.Close();
                }
                return backups;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error fetching queued backups.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch queued backups."));
            }
        }


        /// <summary>
        /// Like GetQueuedBackups, but scoped to one configuration and checked with READ on that
        /// configuration. The AuthorizationDataAccess is created before the ScopeLog, so only the
        /// check and the query fall inside the logged scope.
        /// </summary>
        public List<Backup> GetQueuedBackupsForBackupConfiguration(int backupConfigurationId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            using (new ScopeLog())
            {
                if (authorizationDataAccess.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.READ))
                {
                    List<Backup> backups = new List<Backup>();
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        var reader = sqlHelper.ExecuteReader("spGetBackupsQueuedForBackupConfiguration", backupConfigurationId);
                        while (reader.Read())
                        {
                            Backup bup = PopulateBackup(reader);
                            backups.Add(bup);
                        }
                        reader.Close();
                    }
                    return backups;
                }
                else
                {
                    throw DorrevioException.LogException("BackupDataAccess", "Error fetching queued backups for backup configuration.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch queued backups."));
                }
            }
        }

        /// <summary>
        /// Requires READ on the machine agent and maps each running backup through PopulateBackup,
        /// the same way as the queued variant.
        /// </summary>
        public List<Backup> GetRunningBackups(int machineAgentId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            if (authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.READ))
            {
                List<Backup> backups = new List<Backup>();
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    var reader = sqlHelper.ExecuteReader("spGetBackupsRunning", machineAgentId);
                    while (reader.Read())
                    {
                        Backup bup = PopulateBackup(reader);
                        backups.Add(bup);
                    }
                    reader.Close();
                }
                return backups;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess", "Error fetching running backups.", ERROR_CODE.USER_NOT_AUTHORIZED, ERROR_SEVERITY.MEDIUM, new DorrevioDirectObjectReferenceException("Not authorized to fetch currently running backups."));
            }
        }

        /// <summary>
        /// Static so that the static GetCompletedBackupReports can use it. It maps only the
        /// reader's current row, and the caller advances the reader. current_state and reason go
        /// through case-sensitive Enum.Parse: numeric text such as "3" is accepted even if it is
        /// not a defined member, while an unknown name throws ArgumentException. snapshot_id has no
        /// DBNull check here, so a NULL throws FormatException. is_purged is parsed from its "True"
        /// or "False" text.
        /// </summary>
        private static BackupReport PopulateBackupReport(System.Data.SqlClient.SqlDataReader dr)
        {
            BackupReport backupReport = new BackupReport();
            backupReport.ID = Convert.ToInt32(dr["id"].ToString());
            backupReport.BackupId = Convert.ToInt32(dr["backup_id"]);
            backupReport.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
            backupReport.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            backupReport.IsPurged = Convert.ToBoolean(dr["is_purged"].ToString());
            backupReport.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            backupReport.CurrentState = (Dorrevio.Net.Models.Backups.Backup.BackupState)Enum.Parse(typeof(Dorrevio.Net.Models.Backups.Backup.BackupState), dr["current_state"].ToString());
            backupReport.StartedTime = DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            backupReport.EndedTime = DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            backupReport.FilesSearched = Convert.ToInt64(dr["files_searched"].ToString());
            backupReport.BytesSearched = Convert.ToInt64(dr["bytes_searched"].ToString());
            backupReport.FilesBackedUp = Convert.ToInt64(dr["files_backedup"].ToString());
            backupReport.BytesBackedUp = Convert.ToInt64(dr["bytes_backedup"].ToString());
            backupReport.TotalErrors = Convert.ToInt64(dr["total_errors"].ToString());
            backupReport.ReasonCode = (Dorrevio.Net.Models.AgentErrorCode)Enum.Parse(typeof(Dorrevio.Net.Models.AgentErrorCode), dr["reason"].ToString());
            backupReport.Diagnostics = dr["diagnostics"].ToString();
            backupReport.SnapshotId = Convert.ToInt32(dr["snapshot_id"].ToString());
            return backupReport;
        }

        /// <summary>
        /// Maps only the current row. A NULL snapshot_id leaves SnapshotId at its default instead
        /// of throwing. backup_state_id is parsed with ignoreCase set to true, so numeric text or a
        /// member name in any case is accepted. The other columns have no DBNull checks, so every
        /// row passed here must supply them.
        /// </summary>
        private Backup PopulateBackup(System.Data.SqlClient.SqlDataReader dr)
        {
            Backup backup = new Backup();
            backup.ID = Convert.ToInt32(dr["backup_id"]);
            if (!dr["snapshot_id"].Equals(DBNull.Value))
            {
                backup.SnapshotId = Convert.ToInt32(dr["snapshot_id"]);
            }
            backup.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
            backup.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            backup.CurrentState = (BackupState)Enum.Parse(typeof(BackupState), dr["backup_state_id"].ToString(), true);
            backup.IsActive = Convert.ToBoolean(dr["is_active"]);
            backup.IsDeleted = Convert.ToBoolean(dr["is_deleted"]);
            backup.StateChangeTime = DateTime.Parse(dr["state_change_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            backup.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            return backup;
        }
        #endregion

        /// <summary>
        /// Only a caller whose username matches SYSTEM_ADMIN_USERNAME, and whose domain holds
        /// BACKUP_DELETE_ALL, reaches the delete; for everyone else isAllowed stays false. The
        /// audit name comes from the LUB parameter, not from the ticket.
        /// </summary>
        public void DeleteAllBackupsForBackupConfiguration(int backupConfigurationId, string LUB)
        {
            using (new ScopeLog())
            {
                bool isAllowed = false;
                AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
                if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.SYSTEM_ADMIN_USERNAME.ToString()].ToUpper())
                {
                    isAllowed = authorizationDataAccess.HasFeatureAccess(FEATURE.BACKUP_DELETE_ALL, LoginTicketDataAccess.GetCurrent().UserDomainID);
                }

                if (isAllowed)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                    {
                        // The procedure runs through ExecuteReader, and the reader is closed
                        // without reading any rows.
                        var reader = sqlHelper.ExecuteReader("spDeleteBackup", backupConfigurationId, LUB);
                        reader.Close();
                    }
                }
            }
        }

        #endregion
    }
}

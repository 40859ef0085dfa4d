/*
 * Reads and writes backup configurations, backup jobs, schedules, email preferences and backup
 * reports by calling stored procedures through a SqlHelper opened on the "Backup" connection. Most
 * public methods first ask AuthorizationDataAccess whether the current login ticket may read,
 * create or modify the target machine agent, backup configuration or backup. A few methods instead
 * check a feature when the ticket's username matches the AdminUserName or DiffAgentUserName
 * setting. If the check fails, the method throws the logged restricted-object-access exception. If
 * it passes, it executes one procedure, maps each reader row to a model, and closes the reader
 * before the helper is disposed. Some calls depend on order: backup-id methods resolve the owning
 * configuration id before checking access, and CompleteBackup needs the new report id before it
 * can store that report's error list.
 */
using System.Data.SqlClient;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Utility;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.DataAccess;

/// <summary>
/// data access layer related to backups
/// </summary>
public class BackupDataAccess
{
    /// <summary>
    /// Configuration lookup used only by InsertBackup's diff-agent branch, to find which user
    /// domain owns the configuration.
    /// </summary>
    private readonly IBackupConfigurationDataAccess _backupConfigDataAccess;
    /// <summary>
    /// User lookup used only by InsertBackup's diff-agent branch, to turn the owning user domain id
    /// into the User who is granted access to the new backup.
    /// </summary>
    private readonly UserDataAccess _userDataAccess;

    /// <summary>
    /// Builds both helpers eagerly for every instance, even though only InsertBackup's diff-agent
    /// path uses them.
    /// </summary>
    public BackupDataAccess()
    {
        _backupConfigDataAccess = new BackupConfigurationDataAccess();
        _userDataAccess = new UserDataAccess();
    }

    /// <summary>
    /// Returns id, name and optional last-backup time for every configuration on one machine agent.
    /// Access is granted by the admin feature when the caller is the configured admin user,
    /// otherwise by read access on the agent.
    /// </summary>
    public List< BackupConfigurationSystem > GetBackupConfigurationNamesForMachineAgentID( int machineAgentID )
    {
        List< BackupConfigurationSystem > configurations = new List< BackupConfigurationSystem >();
        bool isAuthorized = false;

        AuthorizationDataAccess authDataAccess = new AuthorizationDataAccess();

        // Usernames are compared after ToUpper on both sides, so "admin" and "ADMIN" both match a
        // setting of "Admin". A missing setting key makes the indexer fail before any check runs.
        if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.AdminUserName.ToString()].ToUpper())
        {
            // The admin account is judged by the AdminSystemsAndAgents feature in its own user
            // domain, not by access to this particular machine agent.
            isAuthorized = authDataAccess.HasFeatureAccess( FEATURE.AdminSystemsAndAgents, LoginTicketDataAccess.GetCurrent().UserDomainID );
        }
        else
        {
            // Every other caller needs read access on this specific machine agent id.
            isAuthorized = authDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentID, ENTITY_ACCESS_TYPE.Read);
        }

        if ( isAuthorized )
        {
            using ( var sqlHelper = new SqlHelper( "Backup" ) )
            {
                // The machine agent id is passed positionally as the procedure's only argument.
                SqlDataReader reader = sqlHelper.ExecuteReader( "spGetBackupConfigurationsForMachineAgent", machineAgentID );

                while ( reader.Read() )
                {
                    BackupConfigurationSystem backupConfiguration = new BackupConfigurationSystem();
                    // The id is converted through its string form, so a DBNull here becomes an
                    // empty string and Convert.ToInt32 throws a FormatException.
                    backupConfiguration.ID = Convert.ToInt32( reader[ "backup_configuration_id" ].ToString() );
                    backupConfiguration.BackupConfigurationName = reader["backup_configuration_name"].ToString();

                    // last_backup can be NULL for a configuration that has never run. In that case
                    // LastBackup keeps its model default instead of being parsed. The parsed text
                    // is treated as UTC and, with AssumeUniversal alone, returned as local time.
                    if ( !reader["last_backup"].Equals( DBNull.Value ) )
                        backupConfiguration.LastBackup = DateTime.Parse( reader["last_backup"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal );
                    configurations.Add( backupConfiguration );
                }

                reader.Close();
            }
        }
        else
        {
            // The exception is built and logged by LogException and then thrown here, so callers
            // see a restricted-object-access error rather than an empty list.
            throw DorrevioException.LogException( "BackupDataAccess",
                                             "Error fetching backups for this system.",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException( "Not authorized to fetch backups for this system." ) );
        }

        return configurations;

    }

    /// <summary>
    /// Lists finished backups for one configuration once the caller has read access on that
    /// configuration. The source machine is read from the same row through columns prefixed
    /// "source_".
    /// </summary>
    public List<CompletedBackup> GetCompletedBackups(int backupConfigurationId)
    {

        using (var l = new ScopeLog())
        {
            List<CompletedBackup> completedBackups = new List<CompletedBackup>();

            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
            // Authorization is against the configuration, so any user who can read it sees all of
            // its completed backups.
            bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);

            if (isAuthorized)
            {
                using (var sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = sqlHelper.ExecuteReader("spGetBackupsCompleted", backupConfigurationId);

                    while (reader.Read())
                    {
                        CompletedBackup backup = new CompletedBackup();
                        backup.BackupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                        backup.BackupId = Convert.ToInt32(reader["backup_id"]);
                        backup.BackupConfigurationName = reader["backup_configuration_name"].ToString();
                        // PopulateMachineAgent reads the machine columns with the "source_" prefix
                        // from the current row, so the procedure must return those prefixed
                        // columns.
                        backup.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(reader, "source_");
                        backup.BytesSearched = Convert.ToInt64(reader["bytes_searched"].ToString());
                        // ended_time is not null-checked, so a NULL becomes an empty string and
                        // DateTime.Parse throws. With AssumeUniversal a stored 12:00 becomes 14:00
                        // on a host at UTC+2.
                        backup.CompletedTime = DateTime.Parse(reader["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                        backup.NumErrors = Convert.ToInt32(reader["total_errors"].ToString());

                        completedBackups.Add(backup);
                    }

                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                                                 "Error fetching active backups.",
                                                 ERROR_CODE.RestrictedObjectAccess,
                                                 ERROR_SEVERITY.Moderate,
                                                 new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to fetch active backups."));
            }

            return completedBackups;
        }
    }

    /// <summary>
    /// Lists, for the current login's cloud account, the configurations that have a last successful
    /// backup time, together with their source machines.
    /// </summary>
    public List<RestorableBackup> GetRestorableBackups()
    {

        using (var l = new ScopeLog())
        {
            List<RestorableBackup> backups = new List<RestorableBackup>();


            // The project id comes from the current login ticket's CloudAccountId rather than a
            // parameter, so the result always follows whoever is logged in.
            string projectId = LoginTicketDataAccess.GetCurrent().CloudAccountId;

            using (var sqlHelper = new SqlHelper("Backup"))
            {
                // The procedure name is bracketed here. SqlHelper receives it as a plain string,
                // and SQL Server accepts either form.
                SqlDataReader reader = sqlHelper.ExecuteReader("[spGetRestorableBackupsForProject]", projectId);

                while (reader.Read())
                {
                    RestorableBackup backup = new RestorableBackup();
                    backup.BackupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                    backup.BackupConfigurationName = reader["backup_configuration_name"].ToString();
                    // last_successful_backup_date is parsed without a DBNull test, so every row
                    // the procedure returns must carry a value or DateTime.Parse throws.
                    backup.LastSuccessfulBackupTime = System.DateTime.Parse(reader["last_successful_backup_date"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
                    backup.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(reader, "source_");

                    backups.Add(backup);
                }
                reader.Close();
            }
            return backups;
        }


    }


    /// <summary>
    /// Returns only the snapshot ids recorded for a machine agent, in the order the procedure
    /// yields them, after checking read access on that agent.
    /// </summary>
    public List<int> GetMachineSnapshots(int machineAgentId)
    {
        List<int> snapshots = new List<int>();

        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Read);


        if (isAuthorized)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader reader = sqlHelper.ExecuteReader("spGetMachineAgentSnapshots", machineAgentId);

                while (reader.Read())
                {
                    // Ids pass through ToString before conversion, so a NULL snapshot_id throws
                    // rather than being skipped.
                    int snapshotId = Convert.ToInt32(reader["snapshot_id"].ToString());

                    snapshots.Add(snapshotId);
                }

                reader.Close();
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "Error fetching agent snapshots.",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to fetch agent snapshots."));
        }

        return snapshots;

    }


    /// <summary>
    /// Loads one backup job. Access is judged on the configuration that owns it, which is looked up
    /// first with no check of its own.
    /// </summary>
    public Backup GetBackup(int backupId)
    {
        using (var l = new ScopeLog())
        {
            int accountNo = LoginTicketDataAccess.GetCurrent().UserDomainID;

            // If the backup id is unknown, this returns 0 and the following access check is made
            // against configuration id 0.
            int backupConfigurationId = GetBackupConfigurationIdForBackup(backupId);
            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
            // Read access on the owning configuration is enough to read any backup under it.
            bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);

            if (isAuthorized)
            {
                Backup backup = null;

                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = sqlHelper.ExecuteReader("[spGetBackupJob]", backupId);

                    // Each row overwrites the previous one, so the last row wins. If the procedure
                    // returns no row, the method returns null rather than throwing.
                    while (reader.Read())
                    {
                        backup = PopulateBackup(reader);
                    }

                    reader.Close();
                }

                // Callers must handle a null result for an authorized request on a backup id that
                // yields no rows.
                return backup;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                                                 "Error fetching requested backup.",
                                                 ERROR_CODE.RestrictedObjectAccess,
                                                 ERROR_SEVERITY.Moderate,
                                                 new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to fetch backup."));
            }
        }
    }



    /// <summary>
    /// Replaces the whole file list of a configuration with the given entries. Modify access on the
    /// configuration is required.
    /// </summary>
    public void SetBackupConfigurationFiles(int backupConfigId, IEnumerable<BackupRestoreFile> backupConfigFiles)
    {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        // Modify access is checked once for the configuration, not per file.
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigId, ENTITY_ACCESS_TYPE.Modify);

        if (isAuthorized)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                // The audit name is read once and passed to the delete and to every insert, so all
                // rows record the same user.
                string AuditUserName = LoginTicketDataAccess.GetCurrent().AuditName;

                // Delete and inserts run inside one transaction so the old list is not left half
                // replaced while new rows are written. If any insert throws, CommitTransaction is
                // never reached.
                sqlHelper.BeginTransaction();

                // Clean existing configuration files
                sqlHelper.ExecuteNonQuery("[spDeleteBackupConfigurationFiles]", backupConfigId, AuditUserName);

                // An empty sequence leaves the configuration with no files once the delete
                // commits. A null sequence throws here after the delete has already run inside the
                // open transaction.
                foreach (var backupconfigfile in backupConfigFiles)
                {
                    // Set new
                    sqlHelper.ExecuteNonQuery("[spInsertBackupConfigurationFile]",
                                              backupConfigId,
                                              (int)backupconfigfile.Filter,
                                              backupconfigfile.FilePath,
                                              backupconfigfile.FileItemType.ToString(),
                    AuditUserName);
                }

                // Commit happens only after every insert succeeded. Disposing the helper ends the
                // using block afterwards.
                sqlHelper.CommitTransaction();
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "Error adding a file to backup for a backup configuration.",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to add a file to a backup configuration."));
        }
    }


    /// <summary>
    /// Maps an agent key to every configuration id tied to it. Only the key itself is needed, and
    /// no login-based check is made here.
    /// </summary>
    public List<int> GetBackupConfigurationIdsForConfigFile(string agentKey)
    {
        List<int> backupConfigIdsList = new List<int>();

        using (SqlHelper sqlHelper = new SqlHelper("Backup"))
        {
            // Each returned row contributes one id. No rows produce an empty list, not an error.
            SqlDataReader reader = sqlHelper.ExecuteReader("[spGetBackupConfigurationsIdsForConfigFile]", agentKey);
            while (reader.Read())
            {
                backupConfigIdsList.Add(Convert.ToInt32(reader["backup_configuration_id"].ToString()));
            }
            reader.Close();
        }

        return backupConfigIdsList;
    }


    /// <summary>
    /// Returns the agent key of a configuration's machine. The diff-agent account passes through
    /// the snapshot diff-merge feature, and everyone else through read access on the configuration.
    /// </summary>
    public string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
    {
        using (var l = new ScopeLog())
        {
            // Starts as an empty string, so an authorized call for a configuration with no row
            // returns "" instead of null.
            string agentKey = "";
            bool isAuthorized = false;

            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

            // Same case-insensitive username test as elsewhere, but against the DiffAgentUserName
            // setting.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.DiffAgentUserName.ToString()].ToUpper())
            {
                isAuthorized = authorizationDA.HasFeatureAccess(FEATURE.AccessToSnapshotDiffMerge, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }
            else
            {
                isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);
            }

            if (isAuthorized)
            {
                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = sqlHelper.ExecuteReader("spGetAgentKeyForBackupConfiguration",
                                                                   backupConfigurationId);

                    // If several rows come back, the last agent_key read is the one returned.
                    while (reader.Read())
                    {
                        agentKey = reader["agent_key"].ToString();

                    }
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                    "GET Agent Key",
                    ERROR_CODE.RestrictedObjectAccess,
                    ERROR_SEVERITY.Moderate,
                    new DataAccessException.DorrevioDirectObjectReferenceException(
                        "Not authorized to get the Agent Key for this backup configuration."));
            }
            // Returned outside the authorization branch, but only reachable when authorized,
            // because the else branch throws.
            return agentKey;
        }

    }

    /// <summary>
    /// Resolves the backup's configuration and then reuses the configuration method, so the same
    /// diff-agent or read-access rule applies.
    /// </summary>
    public string GetAgentKeyForBackup(int backupId)
    {

        using (var l = new ScopeLog())
        {
            int backupConfigurationId = GetBackupConfigurationIdForBackup(backupId);

            // An unknown backup id becomes configuration id 0 here, and authorization is then
            // evaluated for id 0.
            return GetAgentKeyForBackupConfiguration(backupConfigurationId);
        }
    }

    /// <summary>
    /// Looks up which configuration a backup belongs to, with no access check. Other methods call
    /// it before they authorize.
    /// </summary>
    public int GetBackupConfigurationIdForBackup(int backupId)
    {
        using (var l = new ScopeLog())
        {
            // 0 is the result when the procedure returns no row, and callers pass it straight into
            // access checks.
            int backupconfigId = 0;

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader reader = sqlHelper.ExecuteReader("[spGetBackupConfigurationIdForBackup]", backupId);

                // A NULL backup_configuration_id would make Convert.ToInt32 return 0 on the raw
                // DBNull? No: Convert.ToInt32(object) on DBNull throws InvalidCastException, so
                // the column must be non-null.
                while (reader.Read())
                {
                    backupconfigId = Convert.ToInt32(reader["backup_configuration_id"]);
                }

                reader.Close();
            }

            return backupconfigId;
        }
    }


    /// <summary>
    /// Returns the machine agent that owns a configuration, or 0 when the authorized lookup finds
    /// no row.
    /// </summary>
    public int GetMachineAgentIdForBackupConfiguration(int backupConfigurationId)
    {
        int machineAgentId = 0;
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);

        if (isAuthorized)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader reader = sqlHelper.ExecuteReader("spGetMachineAgentIdForBackupConfiguration",
                                                               backupConfigurationId);

                while (reader.Read())
                {
                    // The last row read wins if the procedure returns more than one.
                    machineAgentId = Convert.ToInt32(reader["machine_agent_id"]);

                }
                reader.Close();
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                "GET Machine Agent Id",
                ERROR_CODE.RestrictedObjectAccess,
                ERROR_SEVERITY.Moderate,
                new DataAccessException.DorrevioDirectObjectReferenceException(
                    "Not authorized to get the Machine Agent ID for this backup Configuration."));
        }

        return machineAgentId;
    }



    /// <summary>
    /// Creates a backup job record in the given starting state and grants access on the new backup
    /// id. Returns that id, or 0 when the procedure returns no row.
    /// </summary>
    public int InsertBackup(int backupConfigurationId, Backup.BackupState currentState)
    {
        using (var l = new ScopeLog())
        {
            bool isAuthorized = false;
            bool isMaster = false;

            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

            // The diff-agent account is judged by the snapshot diff-merge feature. It is marked as
            // master so ownership of the new backup goes to the configuration's owner instead of
            // to the diff agent.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.DiffAgentUserName.ToString()].ToUpper())
            {
                isAuthorized = authorizationDA.HasFeatureAccess( FEATURE.AccessToSnapshotDiffMerge, LoginTicketDataAccess.GetCurrent().UserDomainID );
                // isMaster only selects which user is granted access after the insert. It does not
                // alter the insert itself.
                isMaster = true;
            }
            else
            {
                isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Create);
            }

            if (!isAuthorized)
            {
                throw DorrevioException.LogException("BackupDataAccess",
                                                 "Insert backup",
                                                 ERROR_CODE.RestrictedObjectAccess,
                                                 ERROR_SEVERITY.Moderate,
                                                 new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to create backup ."));
            }

            int backupId = 0;

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                // The state enum is sent as its integer value, and the audit name comes from the
                // current ticket.
                SqlDataReader reader = sqlHelper.ExecuteReader("spInsertBackup", backupConfigurationId, (int)currentState, LoginTicketDataAccess.GetCurrent().AuditName);

                while (reader.Read())
                {
                    backupId = Convert.ToInt32(reader["backup_id"]);
                }

                reader.Close();
            }

            // Ordinary callers are granted access on the backup they just created. A backupId of 0
            // from an empty result is still passed to the grant.
            if (!isMaster)
            {
                authorizationDA.GrantEntityAccess(ENTITY.Backup, backupId);
            }
            else
            {
                // Loads the whole configuration to read its UserDomainId, then fetches that user,
                // so the new backup belongs to the configuration's owner and not to the diff
                // agent.
                int userDomainId = _backupConfigDataAccess.GetBackupConfiguration(backupConfigurationId).Config.UserDomainId;
                User user = _userDataAccess.GetUser(userDomainId);
                authorizationDA.GrantEntityAccess(ENTITY.Backup, backupId, user);
            }
            return backupId;
        }
    }


    /// <summary>
    /// Sets a backup's state. The diff agent is checked by feature and others by modify access on
    /// the owning configuration.
    /// </summary>
    public void UpdateBackupState( int backupId, Backup.BackupState currentState )
    {
        // Resolved before authorization, so an unknown backup id checks access against
        // configuration id 0.
        int backupConfigurationId = GetBackupConfigurationIdForBackup( backupId );
        bool isAuthorized = false;

        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

        if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.DiffAgentUserName.ToString()].ToUpper())
        {
            isAuthorized = authorizationDA.HasFeatureAccess(FEATURE.AccessToSnapshotDiffMerge, LoginTicketDataAccess.GetCurrent().UserDomainID);
        }
        else
        {
            isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Modify);
        }

        // There is no else branch: an unauthorized caller returns normally and the state is left
        // unchanged, unlike the other write methods, which throw.
        if ( isAuthorized )
        {
            using ( SqlHelper sqlHelper = new SqlHelper( "Backup" ) )
            {
                string auditUser = LoginTicketDataAccess.GetCurrent().AuditName;

                // Executed as a reader only to run the procedure. The reader is closed at once and
                // nothing is read from it.
                SqlDataReader reader = sqlHelper.ExecuteReader( "spUpdateBackup", backupId, (int)currentState, auditUser );
                reader.Close();
            }
        }
    }

    #region - Insert/Update/Delete Backup Configuration -

    /// <summary>
    /// Creates a configuration on a source machine under the caller's user domain and grants the
    /// caller access to it. Create access on the machine agent is required.
    /// </summary>
    public int InsertBackupConfiguration(Models.BackupConfiguration backupConfiguration)
    {
        using (var l = new ScopeLog())
        {
            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
            // SourceMachine must be non-null, since its ID is read before any other work.
            bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.MachineAgent, backupConfiguration.SourceMachine.ID, ENTITY_ACCESS_TYPE.Create);

            if (isAuthorized)
            {
                int backupConfigurationId = 0;

                using (SqlHelper sqlHelper = new SqlHelper("Backup"))
                {
                    int accountNo = LoginTicketDataAccess.GetCurrent().UserDomainID;
                    // The name is trimmed before storage, so "  Nightly " is stored as "Nightly".
                    // A null name throws on Trim.
                    SqlDataReader reader = sqlHelper.ExecuteReader("spInsertBackupConfiguration2",
                                                                   accountNo,
                                                                   backupConfiguration.SourceMachine.ID,
                                                                   backupConfiguration.BackupConfigurationName.Trim(),
                                                                   backupConfiguration.NumVersionRetenDays,
                                                                   backupConfiguration.PrescriptFilename,
                                                                   backupConfiguration.PostscriptFilename,
                                                                   backupConfiguration.IsActive, LoginTicketDataAccess.GetCurrent().AuditName);

                    while (reader.Read())
                    {
                        backupConfigurationId = Convert.ToInt32(reader["backup_configuration_id"]);
                    }

                    reader.Close();
                }

                // The grant runs after the reader is closed and the helper disposed. A 0 id from
                // an empty result is still granted.
                authorizationDA.GrantEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId);

                return backupConfigurationId;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                    "Create backup configuration",
                    ERROR_CODE.RestrictedObjectAccess,
                    ERROR_SEVERITY.Moderate,
                    new DataAccessException.DorrevioDirectObjectReferenceException(
                        "Not authorized to create backup configuration."));
            }
        }
    }



    /// <summary>
    /// Validates data annotations first, then writes the editable fields of an existing
    /// configuration when the caller has modify access on it.
    /// </summary>
    public void UpdateBackupConfiguration(Models.BackupConfiguration backupConfiguration)
    {

        // validates the attributes decorating the BackupConfiguration
        Validator.ValidateObject(backupConfiguration, new ValidationContext(backupConfiguration, null, null), false);

        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        // Validation runs before authorization, so an invalid model throws ValidationException
        // even for callers who lack access.
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfiguration.ID, ENTITY_ACCESS_TYPE.Modify);

        if (isAuthorized)
        {
            // LUB on the model is overwritten with the current audit name, and the same value is
            // also passed to the procedure.
            backupConfiguration.LUB = LoginTicketDataAccess.GetCurrent().AuditName;

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                sqlHelper.ExecuteNonQuery("spUpdateBackupConfiguration2", backupConfiguration.ID,
                                          backupConfiguration.BackupConfigurationName.Trim(),
                                          backupConfiguration.NumVersionRetenDays,
                                          backupConfiguration.PrescriptFilename,
                                          backupConfiguration.PostscriptFilename,
                                          backupConfiguration.IsActive, LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "Update backup configuration",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to update backup configuration."));
        }
    }



    /// <summary>
    /// Deletes one configuration through the procedure. Note that authorization uses the Create
    /// access type on that configuration.
    /// </summary>
    public void DeleteBackupConfiguration(int backupConfigurationId)
    {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        // Create, not a delete-specific access type, is the permission checked here.
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Create);

       
        if (isAuthorized)
        {
            string auditUser = LoginTicketDataAccess.GetCurrent().AuditName;
            int accountNo = LoginTicketDataAccess.GetCurrent().UserDomainID;
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                sqlHelper.ExecuteNonQuery("[spDeleteBackupConfiguration]", backupConfigurationId, auditUser);
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "DELETE backup configuration",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to delete backup configuration."));
        }
    }

    #endregion

    #region - Insert/Update/Delete Backup Configuration Schedule -

    /// <summary>
    /// Moves a schedule's initial time. Returns true once the procedure call completes, since any
    /// failure throws instead of returning false.
    /// </summary>
    public bool UpdateInitialScheduledTimeForSchedule(int backupConfigurationId, int scheduleId, DateTime newTime, string LUB)
    {
        bool result = false;
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Create);

        if (isAuthorized)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                // The audit value comes from the caller's LUB argument, not from the login ticket
                // as most other writes do.
                sqlHelper.ExecuteNonQuery("spUpdateInitialSchedTimeForASchedule", scheduleId, backupConfigurationId, newTime, LUB);
                result = true;
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                            "Update Initial Schedule Time.",
                                            ERROR_CODE.RestrictedObjectAccess,
                                            ERROR_SEVERITY.Moderate,
                                            new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to update backup schedule."));
        }

        return result;
    }

    /// <summary>
    /// Inserts a schedule for a configuration and returns the new schedule id, or 0 if the
    /// procedure returns no row.
    /// </summary>
    public int CreateBackupConfigurationSchedule(BackupConfigurationSchedule backupConfigurationSchedule)
    {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        // Create access on the owning configuration is required, taken from the schedule's
        // BackupConfigurationId.
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationSchedule.BackupConfigurationId, ENTITY_ACCESS_TYPE.Create);
        
        if (isAuthorized)
        {
            int backupConfigurationScheduleId = 0;

            using (var sqlHelper = new SqlHelper("Backup"))
            {
                // Enums are sent as ints, and DayOfWeek goes through int? so a null day reaches
                // the procedure as null. DateTime.UtcNow stamps the insert at call time.
                SqlDataReader reader = sqlHelper.ExecuteReader("spInsertSchedule",
                                                                backupConfigurationSchedule.BackupConfigurationId,
                                                                (int)backupConfigurationSchedule.MissedBackupAction,
                                                                (int)backupConfigurationSchedule.Frequency,
                                                                backupConfigurationSchedule.TimeOfDay,
                                                                (int?)backupConfigurationSchedule.DayOfWeek,
                                                                backupConfigurationSchedule.HourInterval,
                                                                DateTime.UtcNow,
                                                                backupConfigurationSchedule.TimeZoneId,
                                                                LoginTicketDataAccess.GetCurrent().AuditName);

                while (reader.Read())
                {
                    backupConfigurationScheduleId = Convert.ToInt32(reader["schedule_id"]);
                }

                reader.Close();
            }

            return backupConfigurationScheduleId;
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                            "Create backup schedule",
                                            ERROR_CODE.RestrictedObjectAccess,
                                            ERROR_SEVERITY.Moderate,
                                            new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to create backup schedule."));
        }
    }

    /// <summary>
    /// Rewrites an existing schedule identified by its ID. The check, like creation, uses Create
    /// access on the configuration.
    /// </summary>
    public void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule backupConfigurationSchedule)
    {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationSchedule.BackupConfigurationId, ENTITY_ACCESS_TYPE.Create);

        if (isAuthorized)
        {
            using (var sqlHelper = new SqlHelper("Backup"))
            {
                // The argument order mirrors spInsertSchedule, with the schedule ID added first.
                // UtcNow is sent again as the change time.
                sqlHelper.ExecuteNonQuery("spUpdateSchedule", backupConfigurationSchedule.ID,
                                          backupConfigurationSchedule.BackupConfigurationId,
                                          (int)backupConfigurationSchedule.MissedBackupAction,
                                          (int)backupConfigurationSchedule.Frequency,
                                          backupConfigurationSchedule.TimeOfDay,
                                          (int?)backupConfigurationSchedule.DayOfWeek,
                                          backupConfigurationSchedule.HourInterval,
                                          DateTime.UtcNow,
                                          backupConfigurationSchedule.TimeZoneId,
                                          LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                        "Update backup schedule",
                                        ERROR_CODE.RestrictedObjectAccess,
                                        ERROR_SEVERITY.Moderate,
                                        new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to update backup schedule."));
        }
    }




    #endregion

    #region - Insert/Update Backup Configuration Preferences -

    /// <summary>
    /// Returns every email action with its id and text. It takes no parameters and makes no access
    /// check.
    /// </summary>
    public List<EmailAction> GetAllEmailActions()
    {
        List<EmailAction> actions = new List<EmailAction>();

        using (var sqlHelper = new SqlHelper("Backup"))
        {
            SqlDataReader reader = sqlHelper.ExecuteReader("spGetAllEmailActions");
            while (reader.Read())
            {
                EmailAction emailAction = new EmailAction();
                emailAction.ID = Convert.ToInt32(reader["email_action_id"]);
                emailAction.Action = reader["the_action"].ToString();

                actions.Add(emailAction);
            }
            reader.Close();
        }

        return actions;
    }


    /// <summary>
    /// Saves completion and failure notification flags plus the email address for one
    /// configuration. Modify access is required.
    /// </summary>
    public void InsertUpdateEmailPreferences(EmailPreferences model)
    {
        using (var l = new ScopeLog())
        {
            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
            bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, model.BackupConfigurationId, ENTITY_ACCESS_TYPE.Modify);

            if (isAuthorized)
            {
                string auditUser = LoginTicketDataAccess.GetCurrent().AuditName;
                using (var sqlHelper = new SqlHelper("Backup"))
                {
                    // The procedure name says "Update", and the same call serves both insert and
                    // update, so it must handle a configuration with no existing row.
                    sqlHelper.ExecuteNonQuery("spUpdateBackupConfigurationNotificationOptions", model.BackupConfigurationId, model.CompletedNotification, model.FailedNotification, model.EmailAddress, auditUser);
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                                                 "Insert/Update Email Preferences",
                                                 ERROR_CODE.RestrictedObjectAccess,
                                                 ERROR_SEVERITY.Moderate,
                                                 new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to access this backup configuration."));
            }
        }
    }
    #endregion


    /// <summary>
    /// Used by diffagent to check if the report is a duplicate
    /// </summary>
    public bool IsDuplicateBackupReport(BackupReport report)
    {
        // The diff agent is checked by the snapshot diff-merge feature, and other callers by read
        // access on the report's configuration.
        bool isAuthorized = false;

        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

        if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.DiffAgentUserName.ToString()].ToUpper())
        {
            isAuthorized = authorizationDA.HasFeatureAccess(FEATURE.AccessToSnapshotDiffMerge, LoginTicketDataAccess.GetCurrent().UserDomainID);
        }
        else
        {
            isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, report.BackupConfigurationId, ENTITY_ACCESS_TYPE.Read);
        }

        if ( isAuthorized )
        {
            using ( var sqlHelper = new SqlHelper( "Backup" ) )
            {
                var reader = sqlHelper.ExecuteReader( "spGetBackupReportState",
                                                       report.BackupId );

                var duplicate = false;

                while ( reader.Read() )
                {
                    // The state id is read as a string and cast to BackupState by numeric value,
                    // so an id with no matching enum member still casts and falls to the default
                    // arm.
                    var state = (Backup.BackupState)Convert.ToInt32( reader[ "backup_state_id" ].ToString() );
                    // Deleted and Completed mean the report is new, and any other state means
                    // duplicate. The last row decides, and no rows leave the result false.
                    duplicate = state switch {
                        Backup.BackupState.Deleted => false,
                        Backup.BackupState.Completed => false,
                        _ => true,
                    };
                }

                reader.Close();
                // Dispose follows Close on the same reader, so the procedure's reader is released
                // before the helper is disposed on return.
                reader.Dispose();
                return duplicate;
            }
        }
        else
        {
            throw DorrevioException.LogException( "BackupDataAccess",
                                         "Error checking for duplicate backup report.",
                                         ERROR_CODE.RestrictedObjectAccess,
                                         ERROR_SEVERITY.Moderate,
                                         new DataAccessException.DorrevioDirectObjectReferenceException( "Not authorized to check for duplicates because you don't have permission to access the backup configuration." ) );

        }
    }
    /// <summary>
    /// Used by diffagent to submit a backup report upon completion of the backup
    /// </summary>
    public void CompleteBackup(BackupReport report)
    {
        // Stores a finished backup's report and then its individual errors. The diff agent passes
        // by feature, and others by read access on the configuration.
        bool isAuthorized = false;

        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

        if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.DiffAgentUserName.ToString()].ToUpper())
        {
            isAuthorized = authorizationDA.HasFeatureAccess(FEATURE.AccessToSnapshotDiffMerge, LoginTicketDataAccess.GetCurrent().UserDomainID);
        }
        else
        {
            isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, report.BackupConfigurationId, ENTITY_ACCESS_TYPE.Read);
        }

        if ( isAuthorized )
        {
            using ( var sqlHelper = new SqlHelper( "Backup" ) )
            {
                // Start and end times are converted to UTC before sending. A DateTime of
                // unspecified kind is treated as local by ToUniversalTime.
                SqlDataReader reader = sqlHelper.ExecuteReader( "[spInsertBackupReport]",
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
                                                                LoginTicketDataAccess.GetCurrent().AuditName );
                // The procedure returns the new report id. Errors are only stored once that id is
                // known, because each error row references it.
                while ( reader.Read() )
                {
                    var backupReportId = Convert.ToInt32( reader[ "backup_report_id" ] );
                    // A non-positive id or a null ErrorList skips error storage, and the report
                    // row itself is kept.
                    if ( backupReportId > 0 && report.ErrorList != null ) {
                        foreach ( var error in report.ErrorList ) {
                            // Writes the new report id into the caller's error objects, so they
                            // carry the id after the call returns.
                            error.BackupReportID = backupReportId;
                            InsertBackupReportErrorList( report.BackupConfigurationId, error );
                        }
                    }
                }
                reader.Close();
            }
        }
        else
        {
            throw DorrevioException.LogException( "BackupDataAccess",
                                         "Error submitting backup report.",
                                         ERROR_CODE.RestrictedObjectAccess,
                                         ERROR_SEVERITY.Moderate,
                                         new DataAccessException.DorrevioDirectObjectReferenceException( "Not authorized to submit a backup report because you don't have permission to access the backup configuration." ) );

        }
    }


    /// <summary>
    /// Inserts one error row for an existing report, checking read access on the configuration for
    /// every single row.
    /// </summary>
    public void InsertBackupReportErrorList( int backupConfigurationID, BackupReportErrorList brel )
    {
        bool isAuthorized = false;

        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        // Called once per error from CompleteBackup, so a report with 50 errors performs 50 access
        // checks and opens 50 helpers while the report reader is still open.
        isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationID, ENTITY_ACCESS_TYPE.Read);

        if ( isAuthorized ) {
            using ( var sqlHelper = new SqlHelper( "Backup" ) ) {
                sqlHelper.ExecuteNonQuery( "spInsertBackupReportErrorList",
                                           brel.BackupReportID,
                                           brel.ListIndex,
                                           brel.ErrorType,
                                           brel.ExceptionDesc,
                                           brel.ExceptionDetails,
                                           brel.ExceptionCode,
                                           brel.Path,
                                           LoginTicketDataAccess.GetCurrent().AuditName );
            }
        }
        else {
            throw DorrevioException.LogException( "BackupDataAccess",
                                         "Error submitting backup repor error list.",
                                         ERROR_CODE.RestrictedObjectAccess,
                                         ERROR_SEVERITY.Moderate,
                                         new DataAccessException.DorrevioDirectObjectReferenceException( "Not authorized to submit a backup report error list because you don't have permission to access the backup configuration." ) );

        }
    }



    /// <summary>
    /// Loads all error rows for one report id without an access check. An unknown id yields an
    /// empty list.
    /// </summary>
    public List<BackupReportErrorList> GetBackupReportErrors( int backupReportID ) {

        List< BackupReportErrorList > backupReportErrorList = new List< BackupReportErrorList >();

        using ( var sqlHelper = new SqlHelper( "Backup" ) ) {
            SqlDataReader reader = sqlHelper.ExecuteReader( "[spGetBackupReportErrorList]", backupReportID );

            while ( reader.Read() ) {
                BackupReportErrorList errors = new BackupReportErrorList();
                errors.ID = Convert.ToInt32( reader[ "backup_report_error_list_id" ] );
                errors.BackupReportID = Convert.ToInt32( reader[ "backup_report_id" ] );
                errors.ListIndex = Convert.ToInt32( reader[ "list_index" ] );
                errors.ErrorType = Convert.ToInt32( reader[ "error_type" ] );
                errors.ErrorDesc = reader[ "error_dec" ].ToString();
                errors.ExceptionDesc = reader[ "exception_desc" ].ToString();
                errors.ExceptionDetails = reader[ "exception_details" ].ToString();
                errors.ExceptionCode = Convert.ToInt32( reader[ "exception_code" ] );
                errors.Path = reader[ "path" ].ToString();
                // LUD is converted straight from the raw value, so a NULL throws
                // InvalidCastException.
                errors.LUD = Convert.ToDateTime( reader[ "LUD" ] );
                backupReportErrorList.Add( errors );
            }

            reader.Close();
        }
        return backupReportErrorList;
    }

    /// <summary>
    /// Returns the report for a backup plus its error list. Unlike most methods here, access is
    /// checked on the backup itself.
    /// </summary>
    public BackupReport GetCompletedBackupReport( int backupId ) {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

        // Uses the Backup entity, which InsertBackup grants on creation, rather than the owning
        // configuration.
        if (!authorizationDA.HasEntityAccess(ENTITY.Backup, backupId, ENTITY_ACCESS_TYPE.Read)) {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "Error fetching backup report.",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException( "Not authorized to fetch specified backup report." ) );
        }

        BackupReport report = new BackupReport();

        using ( SqlHelper sqlHelper = new SqlHelper( "Backup" ) ) {
            SqlDataReader reader = sqlHelper.ExecuteReader("[spGetReportForBackup]", backupId);

            // The last row wins. With no rows, the freshly constructed report is returned with its
            // default ID.
            while ( reader.Read() ) {
                report = PopulateBackupReport( reader );
            }

            reader.Close();
            // Errors are fetched with whatever ID the report ended up with, so an empty result
            // still queries errors for the default ID.
            report.ErrorList = GetBackupReportErrors( report.ID );
        }

        return report;
    }

    /// <summary>
    /// Static, so it touches no instance state. Returns all reports in a project between startTime
    /// and endTime as the procedure filters them.
    /// </summary>
    public static List< BackupReport > GetCompletedBackupReports( string projectId, DateTime startTime, DateTime endTime ) {
        List< BackupReport > reports = new List< BackupReport >();

        using ( var sqlHelper = new SqlHelper( "Backup" ) ) {
            SqlDataReader reader = sqlHelper.ExecuteReader( "spGetReportForProjectBackupHistory", projectId, startTime, endTime );

            while ( reader.Read() ) {
                reports.Add( PopulateBackupReport( reader ) );
            }

            reader.Close();
        }

        return reports;
    }

    /// <summary>
    /// Static lookup of machine agent ids in a project that have no backup configuration, with the
    /// project id supplied by the caller.
    /// </summary>
    public static List< int > GetAgentsWithoutBackUpConfiguration( string projectId ) {
        List< int > agents = new List< int >();

        using ( var sqlHelper = new SqlHelper( "Backup" ) ) {
            SqlDataReader reader = sqlHelper.ExecuteReader( "[spGetAgentsWithoutBackupConfiguration]", projectId );

            while ( reader.Read() ) {
                agents.Add( Convert.ToInt32( reader[ "machine_agent_id" ].ToString() ) );
            }

            reader.Close();
        }

        return agents;
    }


    /// <summary>
    /// Returns backups queued on one machine agent, each mapped by PopulateBackup, after read
    /// access on the agent is confirmed.
    /// </summary>
    public List<Backup> GetQueuedBackups(int machineAgentId)
    {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Read);

        if (isAuthorized)
        {
            List<Backup> backups = new List<Backup>();

            using (var sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader reader = sqlHelper.ExecuteReader("spGetBackupsQueued", machineAgentId);

                while (reader.Read())
                {

                    Backup backup = PopulateBackup(reader);

                    backups.Add(backup);
                }

                reader.Close();
            }

            return backups;
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "Error fetching queued backups.",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to fetch queued backups."));
        }
    }


    /// <summary>
    /// This is used by Admin
    /// </summary>
    public List<Backup> GetQueuedBackupsForBackupConfiguration(int backupConfigurationId) {

        // Created before the ScopeLog so the scope covers only the check and the query.
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

        using (var l = new ScopeLog())
        {
            // Read access on the configuration is the only requirement. The summary names admin
            // use, but no admin-specific test is made.
            bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.BackupConfiguration, backupConfigurationId, ENTITY_ACCESS_TYPE.Read);

            if (isAuthorized)
            {
                List<Backup> backups = new List<Backup>();

                using (var sqlHelper = new SqlHelper("Backup"))
                {
                    SqlDataReader reader = sqlHelper.ExecuteReader("spGetBackupsQueuedForBackupConfiguration", backupConfigurationId);

                    while (reader.Read())
                    {

                        Backup backup = PopulateBackup(reader);

                        backups.Add(backup);
                    }

                    reader.Close();
                }

                return backups;
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                                                 "Error fetching queued backups for backup configuration.",
                                                 ERROR_CODE.RestrictedObjectAccess,
                                                 ERROR_SEVERITY.Moderate,
                                                 new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to fetch queued backups."));
            }
        }
    }

    /// <summary>
    /// Same shape as GetQueuedBackups, but through the running-backups procedure.
    /// </summary>
    public List<Backup> GetRunningBackups(int machineAgentId)
    {
        AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();
        bool isAuthorized = authorizationDA.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Read);

        if (isAuthorized)
        {
            List<Backup> backups = new List<Backup>();

            using (var sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader reader = sqlHelper.ExecuteReader("spGetBackupsRunning", machineAgentId);

                while (reader.Read())
                {

                    Backup backup = PopulateBackup(reader);

                    backups.Add(backup);
                }

                reader.Close();
            }

            return backups;
        }
        else
        {
            throw DorrevioException.LogException("BackupDataAccess",
                                             "Error fetching running backups.",
                                             ERROR_CODE.RestrictedObjectAccess,
                                             ERROR_SEVERITY.Moderate,
                                             new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to fetch currently running backups."));
        }
    }



    /// <summary>
    /// Maps one report row, including the source machine from "source_" columns. Any NULL in a
    /// numeric, time or enum column throws rather than defaulting.
    /// </summary>
    private static BackupReport PopulateBackupReport(SqlDataReader dr)
    {
        BackupReport r = new BackupReport();
        r.ID = Convert.ToInt32(dr["id"].ToString());
        r.BackupId = Convert.ToInt32(dr["backup_id"]);
        r.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
        r.BackupConfigurationName = dr["backup_configuration_name"].ToString();
        r.IsPurged = Convert.ToBoolean(dr["is_purged"].ToString());
        r.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
        // current_state is parsed from its text, so either an enum name or a numeric string is
        // accepted, and names must match case exactly.
        r.CurrentState = (Backup.BackupState) Enum.Parse(typeof(Backup.BackupState), dr["current_state"].ToString());
        r.StartedTime = DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
        r.EndedTime = DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
        r.FilesSearched = Convert.ToInt64(dr["files_searched"].ToString());
        r.BytesSearched = Convert.ToInt64(dr["bytes_searched"].ToString());
        r.FilesBackedUp = Convert.ToInt64(dr["files_backedup"].ToString());
        r.BytesBackedUp = Convert.ToInt64(dr["bytes_backedup"].ToString());
        r.TotalErrors = Convert.ToInt64(dr["total_errors"].ToString());
        // reason goes through Enum.Parse into AgentErrorCode, so an empty value from a NULL throws
        // ArgumentException.
        r.ReasonCode = (AgentErrorCode) Enum.Parse(typeof(AgentErrorCode), dr["reason"].ToString());
        r.Diagnostics = dr["diagnostics"].ToString();
        r.SnapshotId = Convert.ToInt32(dr["snapshot_id"].ToString());

        return r;
    }

    /// <summary>
    /// Maps one backup row, shared by GetBackup and the queued and running lists. Those procedures
    /// must all return the same column set.
    /// </summary>
    private Backup PopulateBackup(SqlDataReader dr)
    {
        Backup backup = new Backup();
        backup.ID = Convert.ToInt32(dr["backup_id"]);

        // snapshot_id may be NULL for a backup without a snapshot yet. SnapshotId is then left at
        // its model default.
        if (!dr["snapshot_id"].Equals(DBNull.Value))
            backup.SnapshotId = Convert.ToInt32(dr["snapshot_id"]);

        backup.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
        backup.BackupConfigurationName = dr["backup_configuration_name"].ToString();
        // ignoreCase is true here, unlike PopulateBackupReport, so "completed" would also parse. A
        // numeric id string parses by value.
        backup.CurrentState = (Backup.BackupState)Enum.Parse(typeof(Backup.BackupState), dr["backup_state_id"].ToString(), true);
        backup.IsActive = Convert.ToBoolean(dr["is_active"]);
        backup.IsDeleted = Convert.ToBoolean(dr["is_deleted"]);
        // Treated as UTC and returned as local time. On a UTC-5 host a stored 12:00 reads as
        // 07:00.
        backup.StateChangeTime = DateTime.Parse(dr["state_change_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
        // Reads the machine columns prefixed "source_" from the same row.
        backup.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");

        return backup;
    }

    /// <summary>
    /// Admin user has to have access to backup configurations to perform this action
    /// </summary>
    public void DeleteAllBackupsForBackupConfiguration(int backupConfigurationId, string LUB)
    {
        // Only the admin-site feature can authorize this. Every other username leaves isAuthorized
        // false and reaches the throw.
        using (var l = new ScopeLog())
        {
            bool isAuthorized = false;

            AuthorizationDataAccess authorizationDA = new AuthorizationDataAccess();

            // The admin check compares usernames case-insensitively against the AdminUserName
            // setting.
            if (LoginTicketDataAccess.GetCurrent().Username.ToUpper() == AppSetting.Settings[WEBSITE_SETTING.AdminUserName.ToString()].ToUpper())
            {
                isAuthorized = authorizationDA.HasFeatureAccess(FEATURE.AccessAdminSite, LoginTicketDataAccess.GetCurrent().UserDomainID);
            }

            // Access is decided by the admin feature alone, with no check on this configuration
            // id.
            if ( isAuthorized ) {
                using ( var sqlHelper = new SqlHelper( "Backup" ) ) {
                    // The configuration id, not a backup id, is passed to spDeleteBackup, with the
                    // caller-supplied LUB as audit name. The reader is closed unread.
                    SqlDataReader reader = sqlHelper.ExecuteReader("spDeleteBackup", backupConfigurationId, LUB);
                    reader.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("BackupDataAccess",
                                                 "DELETE all backups for backup configuration",
                                                 ERROR_CODE.RestrictedObjectAccess,
                                                 ERROR_SEVERITY.Moderate,
                                                 new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to delete backups for this backup configuration."));
            }
        }
    }



}

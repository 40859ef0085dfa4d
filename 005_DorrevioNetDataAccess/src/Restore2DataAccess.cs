/*
 * Stores and loads restore jobs, their selected files, completion reports and per-file error
 * records through stored procedures on the "Backup" connection. Most public methods first ask
 * AuthorizationDataAccess whether the caller may write to the restore, or to the machine when
 * creating a restore or listing a machine's queue. On refusal they throw a logged NotAuthorized
 * exception before any database call. Each method opens its own SqlHelper, reads rows through a
 * SqlDataReader and maps them with the private Populate methods, taking the audit name and domain
 * user ID from the current login ticket. CreateRestore grants access on the restore it creates,
 * and CompleteRestore writes the summary row before the error rows that carry the summary ID it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Restores;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;
using FileItemType = Dorrevio.Net.Models.BackupsAndRestores.FileItemType;
using Dorrevio.Net.Utility;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccessException;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// The class holds no fields, and every method builds its own AuthorizationDataAccess and
    /// SqlHelper, so an instance carries no state between calls and any method can be called on its
    /// own.
    /// </summary>
    public class Restore2DataAccess : IRestore2DataAccess
    {
        #region Public Methods

        /// <summary>
        /// Saves a restore report and its error list to the database
        /// </summary>
        public void CompleteRestore(RestoreReport report)
        {
            var adao = new AuthorizationDataAccess();
            // The report may only be saved by a caller with Write access to the restore it belongs
            // to, so a report cannot be attached to someone else's restore ID.
            if (!adao.HasEntityAccess(ENTITY.eRestore, report.RestoreId, ENTITY_ACCESS_TYPE.Write))
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error submitting restore report.", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to submit a restore report because you don't have permission to access the restore."));
            }

            using (var helper = new SqlHelper("Backup"))
            {
                // The start and end times are converted to UTC before storing, and
                // PopulateRestoreReport parses them back with AssumeUniversal. The reason code is
                // stored as its enum name, not its number, which is why it is read back with
                // Enum.Parse. The audit name comes from the current login ticket, not from the
                // report.
                SqlDataReader dr = helper.ExecuteReader("[spInsertRestoreReport]",
                                                        report.RestoreId,
                                                        (int)report.CurrentState,
                                                        report.StartedTime.ToUniversalTime(),
                                                        report.EndedTime.ToUniversalTime(),
                                                        report.NumBytesRestored,
                                                        report.NumFilesRestored,
                                                        report.NumErrors,
                                                        report.ReasonCode.ToString(),
                                                        report.Diagnostics,
                                                        LoginTicketDataAccess.GetCurrent().AuditName,
                                                        report.SourceMachine.AgentVersion,
                                                        report.DestinationMachine.AgentVersion
                                                        );

                // The procedure is expected to return the new summary row's ID. If it returns no
                // row, no error rows are written. If it returns several rows, the whole error list
                // is inserted once per row.
                while (dr.Read())
                {
                    int restoreSummaryID = Convert.ToInt32(dr["restore_summary_id"]);
                    // A null or empty ErrorList is skipped, so a report with no errors writes only
                    // the summary row.
                    if (report.ErrorList != null && report.ErrorList.Count > 0)
                    {
                        foreach (var error in report.ErrorList)
                        {
                            // Each error is stamped with the summary ID just returned before it is
                            // inserted, which links the error rows to this report.
                            // GetRestoreReportErrors later finds them by that ID.
                            error.RestoreSummaryID = restoreSummaryID;
                            // Each insert opens a separate SqlHelper while the summary reader is
                            // still open, so every error row costs its own connection and
                            // procedure call.
                            InsertRestoreReportErrorList(error);
                        }
                    }
                }
                dr.Close();
            }
        }

        /// <summary>
        /// Makes no access check of its own. Within this class it is reached from CompleteRestore,
        /// which has already checked Write access on the restore. The error's RestoreSummaryID must
        /// be set beforehand or the row has nothing to link to.
        /// </summary>
        public void InsertRestoreReportErrorList(RestoreReportErrorList error)
        {
            using (var helper = new SqlHelper("Backup"))
            {
                helper.ExecuteNonQuery("[spInsertRestoreReportErrorList]",
                                                        error.RestoreSummaryID,
                                                        error.ListIndex,
                                                        error.ErrorType,
                                                        error.ExceptionDesc,
                                                        error.ExceptionDetails,
                                                        error.ExceptionCode,
                                                        error.Path,
                                                        LoginTicketDataAccess.GetCurrent().AuditName
                                                        );
            }
        }

        /// <summary>
        /// Saves an instance of Restore to the database
        /// </summary>
        public void UpdateRestore(Restore rj)
        {
            // The restore ID is checked for Write access before any column is written, so a caller
            // cannot overwrite another user's restore by supplying its ID.
            var adao = new AuthorizationDataAccess();
            if (!adao.HasEntityAccess(ENTITY.eRestore, rj.ID, ENTITY_ACCESS_TYPE.Write))
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error updating restore", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to get this restore for update."));
            }

            using (var helper = new SqlHelper("Backup"))
            {
                // The domain user written is the caller's own, from the login ticket, not
                // rj.DomainUsernameId, so the restore is re-attributed to whoever last saved it.
                // The values are passed as a positional list that must keep the procedure's
                // parameter order.
                helper.ExecuteNonQuery("[spUpdateRestore]",
                                                        rj.ID,
                                                        rj.BackupId,
                                                        rj.BackupConfigurationId,
                                                        rj.SourceMachine.ID,
                                                        rj.DestinationMachine.ID,
                                                        (int)rj.RestoreState,
                                                        LoginTicketDataAccess.GetCurrent().UserDomainID,
                                                        rj.DestinationPath,
                                                        rj.OverwriteFiles,
                                                        rj.EncryptedPassword,
                                                        LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }

        /// <summary>
        /// Saves an instance of Restore to the database
        /// </summary>
        public void UpdateRestoreRemoteAgent(Restore rj)
        {
            var adao = new AuthorizationDataAccess();
            // Same access rule as UpdateRestore. The two methods differ only in the source machine
            // value they send.
            if (!adao.HasEntityAccess(ENTITY.eRestore, rj.ID, ENTITY_ACCESS_TYPE.Write))
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error updating restore", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to get this restore for update."));
            }

            using (var helper = new SqlHelper("Backup"))
            {
                // It uses the same procedure as UpdateRestore but sends null for the source
                // machine ID. A Restore built by PopulateRestoreRemoteAgent carries only a minimal
                // source machine.
                helper.ExecuteNonQuery("[spUpdateRestore]",
                                                        rj.ID,
                                                        rj.BackupId,
                                                        rj.BackupConfigurationId,
                                                        null,
                                                        rj.DestinationMachine.ID,
                                                        (int)rj.RestoreState,
                                                        LoginTicketDataAccess.GetCurrent().UserDomainID,
                                                        rj.DestinationPath,
                                                        rj.OverwriteFiles,
                                                        rj.EncryptedPassword,
                                                        LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }

        public void UpdateRestoreState(int restoreId, RestoreState currentState)
        {
            var adao = new AuthorizationDataAccess();
            // Only the state changes here, but the same restore Write check applies as for a full
            // update.
            if (!adao.HasEntityAccess(ENTITY.eRestore, restoreId, ENTITY_ACCESS_TYPE.Write))
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error updating restore state", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to get this restore for update."));
            }

            using (var helper = new SqlHelper("Backup"))
            {
                helper.ExecuteNonQuery("[spUpdateRestoreState]",
                                                        restoreId,
                                                        currentState,
                                                        LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }

        /// <summary>
        /// Returns an instance of Restore based on ID
        /// </summary>
        public Restore GetRestore(int restoreId)
        {
            Restore r = new Restore();
            var adao = new AuthorizationDataAccess();
            // Reading a restore needs Write access, not a weaker level, which is the same level
            // the update and file methods check.
            if (adao.HasEntityAccess(ENTITY.eRestore, restoreId, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = helper.ExecuteReader("spGetRestoreConfiguration",
                                                            restoreId);
                    // If the procedure returns no row, the caller gets the empty Restore made
                    // above, not null. If it returns several rows, the last one wins.
                    while (dr.Read())
                    {
                        r = PopulateRestore(dr);
                    }
                    dr.Close();
                }
            }
            else
                throw DorrevioException.LogException("Restore2DataAccess", "Error getting restore ", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to get this restore."));

            return r;
        }

        public Restore GetRestoreRemoteAgent(int restoreId)
        {
            Restore r = new Restore();
            var adao = new AuthorizationDataAccess();
            // The same check and row handling as GetRestore, but it uses the remote-agent
            // procedure and mapper, so SourceMachine holds only an ID and datacenter.
            if (adao.HasEntityAccess(ENTITY.eRestore, restoreId, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = helper.ExecuteReader("spGetRestoreConfigurationRemoteAgent",
                                                            restoreId);
                    while (dr.Read())
                    {
                        r = PopulateRestoreRemoteAgent(dr);
                    }
                    dr.Close();
                }
            }
            else
                throw DorrevioException.LogException("Restore2DataAccess", "Error getting restore ", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to get this restore."));

            return r;
        }

        public void DeleteRestoreFile(int restoreFileID)
        {
            // The file ID alone does not say which restore it belongs to, so the owning restore is
            // looked up first and the access check runs against that restore. If the file does not
            // exist, restoreID is 0 and the check is made for restore 0.
            int restoreID = this.GetRestoreForRestoreFile(restoreFileID);
            var adao = new AuthorizationDataAccess();
            if (adao.HasEntityAccess(ENTITY.eRestore, restoreID, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    helper.ExecuteNonQuery("[spDeleteRestoreFile]",
                                                restoreFileID,
                                                LoginTicketDataAccess.GetCurrent().AuditName
                                           );
                }
            }
            else
                throw DorrevioException.LogException("Restore2DataAccess", "Error deleting restore file for a restore", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to delete restore file for a restore."));
        }

        /// <summary>
        /// Finds the ID of the restore that owns a file. It returns 0 when no row comes back, and
        /// the last row's value when several do. It makes no access check and is used only as the
        /// lookup step in DeleteRestoreFile.
        /// </summary>
        private int GetRestoreForRestoreFile(int restoreFileID)
        {
            int restoreID = 0;
            using (var helper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = helper.ExecuteReader("[spGetRestoreForRestoreFile]", restoreFileID);

                while (dr.Read())
                {
                    restoreID = Convert.ToInt32(dr["restore_id"]);
                }
                dr.Close();
            }

            return restoreID;
        }

        public int InsertRestoreFile(BackupRestoreFile rf)
        {
            int newID = 0;
            var adao = new AuthorizationDataAccess();
            // JobId holds the ID of the restore the file is added to, so the Write check is made
            // on that restore.
            if (adao.HasEntityAccess(ENTITY.eRestore, Convert.ToInt32(rf.JobId), ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    // Filter is stored as its integer value, and FileItemType as its enum name.
                    // GetRestoreFilesForRestore reverses these with a cast and with Enum.Parse.
                    SqlDataReader dr = helper.ExecuteReader("[spInsertRestoreFile2]",
                                                    rf.JobId,
                                                    rf.FilePath,
                                                    (int)rf.Filter,
                                                    rf.FileItemType.ToString(),
                                                    LoginTicketDataAccess.GetCurrent().AuditName
                                                          );
                    // The new file's ID is read from the returned row. If no row comes back, the
                    // method returns 0 rather than throwing.
                    while (dr.Read())
                    {
                        newID = Convert.ToInt32(dr["restore_file_id"].ToString());
                    }

                    dr.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error creating restore file for a restore", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to create restore file for a restore."));
            }
            return newID;
        }

        /// <summary>
        /// Saves an instance of Restore to the database
        /// </summary>
        public int CreateRestore(Restore restore, string backup_config_name = null, string source_machine_name = null)
        {
            int restoreId = 0;
            int domainUserId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var adao = new AuthorizationDataAccess();
            // The restore does not exist yet, so the check is made on the destination machine
            // instead. A caller may only start a restore into a machine they can write to.
            if (adao.HasEntityAccess(ENTITY.eMachine, restore.DestinationMachine.ID, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    // The source and destination machine IDs are taken from the Restore's machine
                    // objects, so both must be non-null. The two optional names default to null
                    // and are passed to the procedure unchanged.
                    SqlDataReader dr = helper.ExecuteReader("[spInsertRestore]",
                                                            restore.BackupId,
                                                            restore.BackupConfigurationId,
                                                            restore.SourceMachine.ID,
                                                            restore.DestinationMachine.ID,
                                                            (int)restore.RestoreState,
                                                            domainUserId,
                                                            restore.DestinationPath,
                                                            restore.OverwriteFiles,
                                                            LoginTicketDataAccess.GetCurrent().AuditName,
                                                            restore.SourceDatacenter,
                                                            backup_config_name,
                                                            source_machine_name
                                                            );
                    while (dr.Read())
                    {
                        // The new restore ID is taken from the last row returned. It stays 0 if
                        // the procedure returns no row.
                        restoreId = Convert.ToInt32(dr["restore_id"].ToString());
                    }

                    dr.Close();
                }
                // Access on the new restore is granted right after the insert, because the ID
                // exists only once the procedure returns it. The other methods here check access
                // on the restore ID. If no row came back, the grant is made for ID 0.
                adao.GrantEntityAccess(ENTITY.eRestore, restoreId);
            }
            else
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error creating restore", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to create restore for Destination Machine AgentID."));
            }
            return restoreId;
        }

        /// <summary>
        /// Finds a file's owning restore the same way GetRestoreForRestoreFile does, through a
        /// different procedure. It is public and makes no access check. It returns 0 when the file
        /// is not found.
        /// </summary>
        public int GetRestoreIdForRestoreFileId(int restoreFileId)
        {
            int restoreId = 0;
            using (var helper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = helper.ExecuteReader("[spGetRestoreIdForRestoreFileId]", restoreFileId);

                while (dr.Read())
                {
                    restoreId = Convert.ToInt32(dr["restore_id"]);
                }
                dr.Close();
            }

            return restoreId;
        }

        /// <summary>
        /// The filter enum is sent as its integer value, so the procedure can narrow the file list
        /// by that value. An authorized restore with no matching files returns an empty list, not
        /// null.
        /// </summary>
        public List<BackupRestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter)
        {
            var fileList = new List<BackupRestoreFile>();
            var adao = new AuthorizationDataAccess();
            if (adao.HasEntityAccess(ENTITY.eRestore, restoreId, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = helper.ExecuteReader("spGetRestoreFilesForRestore",
                                                            restoreId,
                                                            (int)filter
                                                            );
                    while (dr.Read())
                    {
                        BackupRestoreFile oneFile = new BackupRestoreFile();
                        oneFile.ID = Convert.ToInt32(dr["restore_file_id"].ToString());
                        oneFile.JobId = Convert.ToInt32(dr["restore_id"].ToString());
                        oneFile.FilePath = dr["path"].ToString();
                        // The filter is stored as an int and cast straight back, so an integer
                        // with no named FileEnum member still produces an enum value without
                        // error.
                        oneFile.Filter = (FileEnum)Convert.ToInt32(dr["filter_id"]);
                        // Enum.Parse reverses the ToString used in InsertRestoreFile. For example,
                        // a stored name that matches a FileItemType member parses to that member.
                        // A value that names no member throws ArgumentException and ends the whole
                        // read.
                        oneFile.FileItemType = (FileItemType)Enum.Parse(typeof(FileItemType), dr["file_item_type"].ToString());
                        fileList.Add(oneFile);
                    }
                    dr.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("Restore2DataAccess", "GET restore files", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to get restore files for this backup configuration."));
            }
            return fileList;
        }

        public RestoreReport GetCompletedRestoreReport(int restoreId)
        {
            var adao = new AuthorizationDataAccess();
            // The report is fetched only for callers with Write access to the restore, the same
            // rule used when CompleteRestore saved it.
            if (!adao.HasEntityAccess(ENTITY.eRestore, restoreId, ENTITY_ACCESS_TYPE.Write))
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error fetching restore report.", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to fetch specified restore report."));
            }

            RestoreReport report = new RestoreReport();
            using (var helper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = helper.ExecuteReader("[spGetReportForRestore]",
                                                        restoreId);

                // If several report rows come back, the last one is kept. If none come back, the
                // new RestoreReport from above is returned with its default values.
                while (dr.Read())
                {
                    report = PopulateRestoreReport(dr);
                }
                dr.Close();

                // Errors are looked up by the report's own ID, the summary ID that CompleteRestore
                // stamped on each error row. The lookup runs after the reader is closed, through
                // its own helper, so when no report row was found it uses whatever ID a new
                // RestoreReport holds.
                report.ErrorList = GetRestoreReportErrors(report.ID);
            }

            return report;
        }

        /// <summary>
        /// Lists reports for the given domain user in a time window. It makes no access check of
        /// its own and trusts the domainUserId it is given. The times are passed as given, with no
        /// UTC conversion here.
        /// </summary>
        public List<RestoreReport> GetCompletedRestoreReports(int domainUserId, DateTime startTime, DateTime endTime)
        {
            var resports = new List<RestoreReport>();

            using (var helper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = helper.ExecuteReader("spGetReportForRestoreHistory",
                                                        domainUserId,
                                                        startTime,
                                                        endTime
                                                        );
                while (dr.Read())
                {
                    // Only the summary fields are mapped. The ErrorList of each report in this
                    // list is not loaded, unlike in GetCompletedRestoreReport.
                    resports.Add(PopulateRestoreReport(dr));
                }
                dr.Close();
            }
            return resports;
        }
        /// <summary>
        /// Returns every error row linked to one report summary, in the order the procedure gives.
        /// The list is empty when there are none. It makes no access check, so callers reach it
        /// after their own check, as GetCompletedRestoreReport does.
        /// </summary>
        public List<RestoreReportErrorList> GetRestoreReportErrors(int restoreSummaryID)
        {
            var errorList = new List<RestoreReportErrorList>();

            using (var helper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = helper.ExecuteReader("[spGetRestoreReportErrorList]",
                                                        restoreSummaryID);
                while (dr.Read())
                {
                    RestoreReportErrorList error = new RestoreReportErrorList();
                    // Each numeric column goes through Convert.ToInt32, so a database NULL in any
                    // of them throws InvalidCastException and ends the read.
                    error.ID = Convert.ToInt32(dr["restore_report_error_list_id"]);
                    error.RestoreSummaryID = Convert.ToInt32(dr["restore_summary_id"]);
                    error.ListIndex = Convert.ToInt32(dr["list_index"]);
                    error.ErrorType = Convert.ToInt32(dr["error_type"]);
                    // The column name "error_dec" is kept exactly as the procedure returns it.
                    // Renaming it on either side breaks this mapping.
                    error.ErrorDesc = dr["error_dec"].ToString();
                    error.ExceptionDesc = dr["exception_desc"].ToString();
                    error.ExceptionDetails = dr["exception_details"].ToString();
                    error.ExceptionCode = Convert.ToInt32(dr["exception_code"]);
                    error.Path = dr["path"].ToString();
                    error.LUD = Convert.ToDateTime(dr["LUD"]);
                    errorList.Add(error);
                }
                dr.Close();
            }
            return errorList;
        }

        public List<Restore> GetQueuedRestores(int machineAgentId)
        {
            var restores = new List<Restore>();
            int domainUserId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var adao = new AuthorizationDataAccess();
            // Listing a machine's queue needs Write access to that machine. The machine ID is the
            // only scope, so any restore queued for it is returned.
            if (adao.HasEntityAccess(ENTITY.eMachine, machineAgentId, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = helper.ExecuteReader("[spGetRestoresQueuedMinSource]",
                                                            machineAgentId);
                    while (dr.Read())
                    {
                        // These rows are mapped with the remote-agent mapper, so each restore's
                        // SourceMachine carries only its ID and datacenter, not a fully loaded
                        // agent.
                        Restore r = PopulateRestoreRemoteAgent(dr);
                        restores.Add(r);
                    }
                    dr.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error fetching Queued Restores", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to fetch Restore Queue."));
            }
            return restores;
        }

        public List<Restore> GetRunningRestores(int machineAgentId)
        {
            var restores = new List<Restore>();
            int domainUserId = LoginTicketDataAccess.GetCurrent().UserDomainID;
            var adao = new AuthorizationDataAccess();
            // Same machine-level check and mapping as GetQueuedRestores. Only the procedure
            // differs, selecting restores that are running rather than queued.
            if (adao.HasEntityAccess(ENTITY.eMachine, machineAgentId, ENTITY_ACCESS_TYPE.Write))
            {
                using (var helper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = helper.ExecuteReader("spGetRestoresRunningMinSource",
                                                            machineAgentId);
                    while (dr.Read())
                    {
                        Restore r = PopulateRestoreRemoteAgent(dr);
                        restores.Add(r);
                    }
                    dr.Close();
                }
            }
            else
            {
                throw DorrevioException.LogException("Restore2DataAccess", "Error fetching Currently Running Restores", ERROR_CODE.NotAuthorized, ERROR_SEVERITY.Low, new DorrevioDirectObjectReferenceException("Not authorized to fetch Restores currently running."));
            }
            return restores;
        }

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Populates one instance of Restore from SqlDataReader
        /// </summary>
        private Restore PopulateRestore(SqlDataReader dr)
        {
            // Maps one row of the full restore configuration. Every column it names must be
            // present in the result, or the indexer throws IndexOutOfRangeException.
            Restore r = new Restore();
            // Values are turned into strings and converted back. A NULL column becomes an empty
            // string, which makes Convert.ToInt32 throw FormatException.
            r.ID = Convert.ToInt32(dr["restore_id"].ToString());
            r.SnapShotId = Convert.ToInt32(dr["snapshot_id"].ToString());
            // With AssumeUniversal, a date string with no zone is treated as UTC and returned
            // converted to local time. For example, a stored 12:00 becomes 12:00 UTC shown in the
            // server's zone. Parsing uses the current culture because the provider is null.
            r.SnapShotDate = DateTime.Parse(dr["snapshot_date"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            r.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            r.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"].ToString());
            r.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            // The same machine mapper is called twice with different prefix arguments, so one row
            // fills both the source and the destination machine.
            r.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            r.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            r.SourceDatacenter = dr["source_datacenter"] == null ? null : dr["source_datacenter"].ToString();
            // The state is read as an integer ID and cast straight to RestoreState, matching the
            // (int) cast used when it was written.
            r.RestoreState = (RestoreState)Convert.ToInt32(dr["restore_state_id"].ToString());
            r.DomainUsernameId = Convert.ToInt32(dr["domain_username_id"].ToString());
            r.DestinationPath = dr["destination_path"].ToString();
            // A SQL bit column turns into "True" or "False" through ToString, and
            // Convert.ToBoolean parses either form. For example, "True" gives true.
            r.OverwriteFiles = Convert.ToBoolean(dr["overwrite_files"].ToString());
            r.EncryptedPassword = dr["encrypted_password"] != null ? dr["encrypted_password"].ToString() : null;
            r.LUB = dr["lub"].ToString();
            // Unlike the snapshot date, the update date is parsed without AssumeUniversal, so a
            // string with no zone is taken as local time.
            r.LUD = DateTime.Parse(dr["lud"].ToString());
            return r;
        }


        private Restore PopulateRestoreRemoteAgent(SqlDataReader dr)
        {
            Restore r = new Restore();
            r.ID = Convert.ToInt32(dr["restore_id"].ToString());
            r.SnapShotId = Convert.ToInt32(dr["snapshot_id"].ToString());
            // The snapshot date may be empty here. A NULL turns into an empty string, parsing is
            // skipped, and SnapShotDate keeps whatever a new Restore holds. PopulateRestore has no
            // such guard.
            if (!string.IsNullOrEmpty(dr["snapshot_date"].ToString()))
            {
                r.SnapShotDate = DateTime.Parse(dr["snapshot_date"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            r.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            r.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"].ToString());
            r.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            // A NULL datacenter becomes an empty string through ToString, and that same value is
            // copied onto the source machine below.
            r.SourceDatacenter = dr["source_datacenter"].ToString();
            // Only a minimal source agent is built, holding just its ID from machine_agent_id and
            // the datacenter. This is why UpdateRestoreRemoteAgent sends null for the source
            // machine instead of reading SourceMachine.ID.
            r.SourceMachine = MachineAgent.Create(Flavor.Agent);
            r.SourceMachine.ID = Convert.ToInt32(dr["machine_agent_id"].ToString());
            r.SourceMachine.Datacenter = r.SourceDatacenter;
            // The destination machine is still fully mapped from the "dest_" prefixed columns.
            // Only the source side is reduced.
            r.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            r.RestoreState = (RestoreState)Convert.ToInt32(dr["restore_state_id"].ToString());
            r.DomainUsernameId = Convert.ToInt32(dr["domain_username_id"].ToString());
            r.DestinationPath = dr["destination_path"].ToString();
            r.OverwriteFiles = Convert.ToBoolean(dr["overwrite_files"].ToString());
            r.EncryptedPassword = dr["encrypted_password"] != null ? dr["encrypted_password"].ToString() : null;
            r.LUB = dr["lub"].ToString();
            r.LUD = DateTime.Parse(dr["lud"].ToString());
            return r;
        }
        /// <summary>
        /// Static because it uses no instance state. Both GetCompletedRestoreReport and
        /// GetCompletedRestoreReports build their reports through it.
        /// </summary>
        private static RestoreReport PopulateRestoreReport(SqlDataReader dr)
        {
            RestoreReport report = new RestoreReport();
            report.ID = Convert.ToInt32(dr["id"].ToString());
            report.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
            report.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            report.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            report.RestorePoint = DateTime.Parse(dr["restore_point"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            report.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            report.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            report.DestinationPath = dr["destination_path"].ToString();
            // CurrentState was written as an int, and Enum.Parse accepts both numeric strings and
            // names. For example, "3" parses to the RestoreState whose value is 3.
            report.CurrentState = (RestoreState)Enum.Parse(typeof(RestoreState), dr["current_state"].ToString());
            report.StartedTime = DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            report.EndedTime = DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            // The byte and file counts are read as 64-bit values, so totals beyond the int range
            // do not overflow here.
            report.NumBytesRestored = Convert.ToInt64(dr["bytes_restored"].ToString());
            report.NumFilesRestored = Convert.ToInt64(dr["files_restored"].ToString());
            // The reason was stored with ToString, so it parses back to the same AgentErrorCode
            // member. A name no longer defined in the enum throws ArgumentException.
            report.ReasonCode = (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), dr["reason"].ToString());
            report.NumErrors = Convert.ToInt64(dr["total_errors"].ToString());
            report.Diagnostics = dr["diagnostics"].ToString();
            return report;
        }
        #endregion Private Methods
    }
}

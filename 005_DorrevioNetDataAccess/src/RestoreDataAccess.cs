/*
 * Stores and reads restores, their selected files and their completion reports in the "Backup"
 * database through stored procedures, and maps each reader row onto Restore, RestoreFile,
 * RestoreReport and RestoreReportErrorList models. Writes send the current login ticket's
 * AuditName with the data. A completion report is written as a summary row first, then as error
 * rows keyed by the summary id that the summary insert returns. Reading a report takes the same
 * path in reverse: summary first, then errors by its ID. Enums go out as ints or names and come
 * back by cast or Enum.Parse, so stored values must stay in step with the enum members. Each row
 * mapper has a RemoteAgent variant that builds the source machine from its id alone and tolerates
 * empty dates.
 */
using log4net;
using System.Data.SqlClient;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Data access for restores. Each public method that takes a restore id first checks Modify
    /// access on the RestoreConfiguration entity and throws a logged
    /// DorrevioDirectObjectReferenceException when the check fails, before any stored procedure
    /// runs. Every call opens its own SqlHelper on the "Backup" connection, so the methods share no
    /// transaction.
    /// </summary>
    public class RestoreDataAccess
    {
        #region public methods

        public RestoreDataAccess()
        {
        }


        /// <summary>
        /// Records a finished restore. It inserts one summary row, reads the summary id that
        /// spInsertRestoreReport returns, and writes each entry of report.ErrorList under that id.
        /// The access check uses report.RestoreId and runs before anything is written, so a refused
        /// caller leaves no summary or error rows behind.
        /// </summary>
        public void CompleteRestore(RestoreReport report)
        {
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      report.RestoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error submitting restore report.",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to submit a restore report because you don't have permission to access the restore."));
            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                // Start and end times are converted to UTC before they are sent, and
                // PopulateRestoreReport reads them back as UTC. CurrentState is sent as its number
                // and ReasonCode as its member name. Enum.Parse accepts either form when they are
                // read back. SourceMachine and DestinationMachine must be non-null, or reading
                // AgentVersion throws before the procedure runs.
                SqlDataReader dr = sqlhelper.ExecuteReader("[spInsertRestoreReport]",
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
                                                                   report.DestinationMachine.AgentVersion);

                // Every row the procedure returns carries a summary id. With no row, no error rows
                // are written. With two rows, the whole error list is inserted twice, once under
                // each id.
                while (dr.Read())
                {
                    int restoreSummaryID = Convert.ToInt32(dr["restore_summary_id"]);
                    //insert error lists
                    if (report.ErrorList != null && report.ErrorList.Count > 0)
                    {
                        foreach (RestoreReportErrorList error in report.ErrorList)
                        {
                            // Stamping the id onto each caller-owned error object is how
                            // InsertRestoreReportErrorList learns which summary the row belongs
                            // to. The caller's list keeps that id after the call returns.
                            error.RestoreSummaryID = restoreSummaryID;
                            // Each error insert opens its own SqlHelper while dr is still open on
                            // the outer one. The inserts therefore share no transaction with the
                            // summary: if one insert fails, the summary and every error row before
                            // it stay stored.
                            InsertRestoreReportErrorList(error);
                        }
                    }
                }
                dr.Close();
            }
        }

        /// <summary>
        /// Writes one error row under error.RestoreSummaryID, which must already be set.
        /// CompleteRestore sets it just before calling here, after checking access for the restore.
        /// </summary>
        public void InsertRestoreReportErrorList(RestoreReportErrorList error)
        {
            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                sqlhelper.ExecuteNonQuery("[spInsertRestoreReportErrorList]",
                                                    error.RestoreSummaryID,
                                                    error.ListIndex,
                                                    error.ErrorType,
                                                    error.ExceptionDesc,
                                                    error.ExceptionDetails,
                                                    error.ExceptionCode,
                                                    error.Path,
                                                    LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }


        /// <summary>
        /// Overwrites the stored restore with the values in rj. The user domain id sent comes from
        /// the current login ticket, not from rj.DomainUsernameId, and SnapShotId is not sent at
        /// all.
        /// </summary>
        public void UpdateRestore(Restore rj)
        {
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      rj.ID,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error updating restore",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get this restore for update."));

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                // RestoreState is cast to int before sending. SourceMachine and DestinationMachine
                // must be non-null because their ID and MachineName are read here.
                sqlhelper.ExecuteNonQuery("[spUpdateRestore]",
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
                                                       LoginTicketDataAccess.GetCurrent().AuditName,
                                                       rj.SourceDatacenter,
                                                       rj.BackupConfigurationName,
                                                       rj.SourceMachine.MachineName);
            }

        }


        /// <summary>
        /// Changes only the state of one restore, after the same Modify check that UpdateRestore
        /// uses.
        /// </summary>
        public void UpdateRestoreState(int restoreId, RestoreState currentState)
        {
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      restoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error updating restore state",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get this restore for update."));


            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                // currentState is passed as the enum value itself, not cast to int as in
                // UpdateRestore, so converting it to a parameter is left to SqlHelper.
                sqlhelper.ExecuteNonQuery("[spUpdateRestoreState]",
                                                       restoreId,
                                                       currentState,
                                                       LoginTicketDataAccess.GetCurrent().AuditName);
            }

        }

        /// <summary>
        /// Loads one restore, including full source and destination machine details, through
        /// PopulateRestore.
        /// </summary>
        public Restore GetRestore(int restoreId)
        {
            // When the procedure returns no row, this empty Restore is returned instead of null,
            // so callers cannot tell a missing restore from one whose fields are all defaults.
            Restore restore = new Restore();
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      restoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error getting restore ",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get this restore."));

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("spGetRestoreConfiguration",
                                                                    restoreId);
                // If several rows come back, each one is mapped and the last one wins.
                while (dr.Read())
                {
                    restore = PopulateRestore(dr);
                }
                dr.Close();

            }
            return restore;
        }

        /// <summary>
        /// Does the same as GetRestore through a procedure whose rows carry only a source machine
        /// id, mapped by PopulateRestoreRemoteAgent.
        /// </summary>
        public Restore GetRestoreRemoteAgent(int restoreId)
        {
            Restore restore = new Restore();
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      restoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("Restore2DataAccess",
                                                     "Error getting restore ",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get this restore."));

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("spGetRestoreConfigurationRemoteAgent",
                                                                    restoreId);
                while (dr.Read())
                {
                    // This mapper leaves SnapShotDate unset when the column is empty, and it
                    // builds a bare destination agent when PopulateMachineAgent returns null.
                    restore = PopulateRestoreRemoteAgent(dr);
                }
                dr.Close();

            }
            return restore;
        }

        /// <summary>
        /// Returns the source datacenter text for one restore, or null when the procedure yields no
        /// row.
        /// </summary>
        public string GetRestoreSourceDatacenter(int restoreId)
        {
            // The ScopeLog spans the access check as well, and the using block disposes it even
            // when the check throws.
            using (new ScopeLog())
            {
                string sourceDatacenter = null;
                AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
                bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                          restoreId,
                                                                          ENTITY_ACCESS_TYPE.Modify);
                if (!hasEntityAccess)
                {
                    throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error getting restore source datacenter",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get this restore."));
                }
                using (SqlHelper sqlhelper = new SqlHelper("Backup"))
                {
                    SqlDataReader dr = sqlhelper.ExecuteReader("spGetRestoreSourceDatacenter",
                                                                        restoreId);
                    while (dr.Read())
                    {
                        // A SQL NULL comes back as DBNull, whose ToString is an empty string. A
                        // null column therefore gives "" while a missing row gives null.
                        sourceDatacenter = dr["source_datacenter"].ToString();
                    }
                    dr.Close();

                }
                return sourceDatacenter;
            }
        }

        /// <summary>
        /// Returns null when the restore has no row, which lets callers tell that case apart from
        /// any real state.
        /// </summary>
        public RestoreState? GetRestoreState(int restoreId)
        {
            RestoreState? restoreState = null;
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      restoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error getting restore state",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get this restore."));

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("spGetRestoreState",
                                                                    restoreId);
                while (dr.Read())
                {
                    // Enum.Parse accepts a member name or a number. A numeric text such as "3"
                    // becomes (RestoreState)3 even when no member has that value, while an empty
                    // text from a NULL column throws ArgumentException.
                    restoreState = (RestoreState)Enum.Parse(typeof(RestoreState), dr["restore_state_id"].ToString());
                }
                dr.Close();

            }
            return restoreState;
        }

        /// <summary>
        /// Deletes one selected file from a restore's file list.
        /// </summary>
        public void DeleteRestoreFile(int restoreFileID)
        {
            // Access is granted per restore, so the file id is first resolved to the restore that
            // owns it. For an unknown file id the lookup returns 0, and the check then runs
            // against restore id 0.
            int restoreId = GetRestoreForRestoreFile(restoreFileID);

            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      restoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error deleting restore file for a restore",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to delete restore file for a restore."));
            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {

                sqlhelper.ExecuteNonQuery("[spDeleteRestoreFile]",
                                          restoreFileID,
                                          LoginTicketDataAccess.GetCurrent().AuditName);
            }
        }

        /// <summary>
        /// Maps a restore file id to its restore id, or to 0 when no row matches. Only
        /// DeleteRestoreFile calls it.
        /// </summary>
        private int GetRestoreForRestoreFile(int restoreFileID)
        {
            int restoreId = 0;

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("[spGetRestoreForRestoreFile]",
                                                                     restoreFileID);

                while (dr.Read())
                {
                    // With several rows the last one wins. The value is converted straight from
                    // the column object, so a NULL here throws InvalidCastException.
                    restoreId = Convert.ToInt32(dr["restore_id"]);
                }
                dr.Close();
            }
            return restoreId;
        }

        /// <summary>
        /// Adds one file path to a restore and returns the new restore file id, or 0 when the
        /// procedure returns no row.
        /// </summary>
        public int InsertRestoreFile(RestoreFile rf)
        {
            using (new ScopeLog())
            {
                int restoreFileId = 0;
                AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
                // Convert.ToInt32 turns rf.RestoreId into the int the access check needs. Any
                // value it cannot convert throws before the check runs.
                bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                          Convert.ToInt32(rf.RestoreId),
                                                                          ENTITY_ACCESS_TYPE.Modify);
                if (!hasEntityAccess)
                    throw DorrevioException.LogException("RestoreDataAccess",
                                                         "Error creating restore file for a restore",
                                                         ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                         ERROR_SEVERITY.MEDIUM,
                                                         new DorrevioDirectObjectReferenceException("Not authorized to create restore file for a restore."));

                using (SqlHelper sqlhelper = new SqlHelper("Backup"))
                {

                    // Filter is sent as its number and FileItemType as its member name.
                    // GetRestoreFilesForRestore reverses this with a cast and with Enum.Parse, so
                    // renaming a FileItemType member breaks rows that are already stored.
                    SqlDataReader dr = sqlhelper.ExecuteReader("[spInsertRestoreFile]",
                                                                     rf.RestoreId,
                                                                     rf.FilePath,
                                                                     (int)rf.Filter,
                                                                     rf.FileItemType.ToString(),
                                                                     LoginTicketDataAccess.GetCurrent().AuditName);
                    while (dr.Read())
                    {
                        restoreFileId = Convert.ToInt32(dr["restore_file_id"].ToString());
                    }
                    dr.Close();
                }
                return restoreFileId;
            }
        }


        /// <summary>
        /// Has the same shape as GetRestoreForRestoreFile but calls a different procedure and can
        /// be used from outside the class. It performs no access check of its own.
        /// </summary>
        public int GetRestoreIdForRestoreFileId(int restoreFileId)
        {
            int restoreId = 0;
            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("[spGetRestoreIdForRestoreFileId]", restoreFileId);
                while (dr.Read())
                {
                    restoreId = Convert.ToInt32(dr["restore_id"]);
                }
                dr.Close();
            }
            return restoreId;
        }



        /// <summary>
        /// Lists the files selected for a restore. The filter's number goes to the procedure, which
        /// decides which rows match. No rows give an empty list, not null.
        /// </summary>
        public List<RestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter)
        {
            List<RestoreFile> rfList = new List<RestoreFile>();
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            bool hasEntityAccess = authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration,
                                                                      restoreId,
                                                                      ENTITY_ACCESS_TYPE.Modify);
            if (!hasEntityAccess)
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "GET restore files",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to get restore files for this backup configuration."));
            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("spGetRestoreFilesForRestore",
                                                                    restoreId,
                                                                    (int)filter);
                while (dr.Read())
                {
                    RestoreFile restoreFile = new RestoreFile();
                    // Ids are turned into text and then parsed, so a NULL column becomes "" and
                    // throws FormatException.
                    restoreFile.ID = Convert.ToInt32(dr["restore_file_id"].ToString());
                    restoreFile.RestoreId = Convert.ToInt32(dr["restore_id"].ToString());
                    restoreFile.FilePath = dr["path"].ToString();
                    // filter_id is cast without a range check, while file_item_type must parse by
                    // name or number, so an empty value throws.
                    restoreFile.Filter = (FileEnum)Convert.ToInt32(dr["filter_id"]);
                    restoreFile.FileItemType = (FileItemType)Enum.Parse(typeof(Models.Restores.FileItemType), dr["file_item_type"].ToString());
                    rfList.Add(restoreFile);
                }
                dr.Close();
            }
            return rfList;
        }
        #endregion

        #region restore reports


        /// <summary>
        /// Returns the stored completion report for a restore, with its error list. It follows the
        /// path CompleteRestore writes, in reverse order.
        /// </summary>
        public RestoreReport GetCompletedRestoreReport(int restoreId)
        {
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            if (!authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration, restoreId, ENTITY_ACCESS_TYPE.Modify))
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error fetching restore report.",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to fetch specified restore report."));

            RestoreReport report = new RestoreReport();

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("[spGetReportForRestore]", restoreId);
                while (dr.Read())
                {
                    // The last row wins. With no row, the unfilled RestoreReport created above is
                    // returned.
                    report = PopulateRestoreReport(dr);
                }
                dr.Close();

                // Errors are fetched by the summary id after the reader is closed, on a separate
                // SqlHelper. When no summary row was found, the lookup uses the ID of the unfilled
                // report.
                report.ErrorList = GetRestoreReportErrors(report.ID);
            }

            return report;
        }

        /// <summary>
        /// Works like GetCompletedRestoreReport but reads through the RemoteAgent procedure and
        /// mapper. That mapper fills only the id, datacenter and name of the source machine and
        /// allows an empty restore point.
        /// </summary>
        public RestoreReport GetCompletedRestoreReportRemoteAgent(int restoreId)
        {
            AuthorizationDataAccess authDAO = new AuthorizationDataAccess();
            if (!authDAO.HasEntityAccess(Models.Security.ENTITY.RestoreConfiguration, restoreId, ENTITY_ACCESS_TYPE.Modify))
                throw DorrevioException.LogException("RestoreDataAccess",
                                                     "Error fetching restore report.",
                                                     ERROR_CODE.DORREVIO_ENTITY_REFERENCE_NOT_INVALID,
                                                     ERROR_SEVERITY.MEDIUM,
                                                     new DorrevioDirectObjectReferenceException("Not authorized to fetch specified restore report."));

            RestoreReport report = new RestoreReport();

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("[spGetReportForRestoreRemoteAgent]", restoreId);
                while (dr.Read())
                {
                    report = PopulateRestoreReportRemoteAgent(dr);
                }
                dr.Close();

                report.ErrorList = GetRestoreReportErrors(report.ID);
            }

            return report;
        }


        /// <summary>
        /// Lists the reports for a project within a time window. This method is static because it
        /// uses only the static mapper. Unlike CompleteRestore, it sends startTime and endTime
        /// without converting them to UTC. It does not load the reports' error lists.
        /// </summary>
        public static List<RestoreReport> GetCompletedRestoreReports(string projectId, DateTime startTime, DateTime endTime)
        {
            List<RestoreReport> reportList = new List<RestoreReport>();

            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("spGetReportForProjectRestoreHistoryRemoteSafe", projectId, startTime, endTime);
                while (dr.Read())
                {
                    reportList.Add(PopulateRestoreReportRemoteAgent(dr));
                }
                dr.Close();
            }

            return reportList;
        }



        /// <summary>
        /// Reads every error row stored under one summary id, in the order the procedure returns
        /// them. No rows give an empty list.
        /// </summary>
        public List<RestoreReportErrorList> GetRestoreReportErrors(int restoreSummaryID)
        {
            List<RestoreReportErrorList> errorList = new List<RestoreReportErrorList>();
            using (SqlHelper sqlhelper = new SqlHelper("Backup"))
            {
                SqlDataReader dr = sqlhelper.ExecuteReader("[spGetRestoreReportErrorList]",
                                                                 restoreSummaryID);
                while (dr.Read())
                {
                    RestoreReportErrorList error = new RestoreReportErrorList();
                    // The numeric columns are converted from the column object directly. A NULL in
                    // any of them throws InvalidCastException, because DBNull cannot be converted
                    // to Int32.
                    error.ID = Convert.ToInt32(dr["restore_report_error_list_id"]);
                    error.RestoreSummaryID = Convert.ToInt32(dr["restore_summary_id"]);
                    error.ListIndex = Convert.ToInt32(dr["list_index"]);
                    error.ErrorType = Convert.ToInt32(dr["error_type"]);
                    // The column name "error_dec" is used exactly as the procedure returns it.
                    error.ErrorDesc = dr["error_dec"].ToString();
                    error.ExceptionDesc = dr["exception_desc"].ToString();
                    error.ExceptionDetails = dr["exception_details"].ToString();
                    error.ExceptionCode = Convert.ToInt32(dr["exception_code"]);
                    error.Path = dr["path"].ToString();
                    // LUD is converted with Convert.ToDateTime and no time zone style, unlike the
                    // report times, which are read as UTC.
                    error.LUD = Convert.ToDateTime(dr["LUD"]);
                    errorList.Add(error);
                }
                dr.Close();
            }
            return errorList;
        }


        #endregion

        #region private methods

        /// <summary>
        /// Maps one spGetRestoreConfiguration row, with the source and destination machine columns
        /// read from the same row.
        /// </summary>
        private Restore PopulateRestore(SqlDataReader dr)
        {
            Restore restore = new Restore();
            // Each field is read as text and then parsed, so a NULL in any numeric column becomes
            // "" and throws FormatException. The whole mapping fails at that point.
            restore.ID = Convert.ToInt32(dr["restore_id"].ToString());
            restore.SnapShotId = Convert.ToInt32(dr["snapshot_id"].ToString());
            // AssumeUniversal treats text without an offset as UTC and returns it in local time.
            // For example, a stored 10:00 becomes 12:00 on a machine at UTC+2.
            restore.SnapShotDate = DateTime.Parse(dr["snapshot_date"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            restore.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            restore.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"].ToString());
            restore.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            // The same reader is passed twice. The prefix argument is the only thing that tells
            // the two machines apart.
            restore.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            restore.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            // The numeric state is cast without a check, so a value with no matching member is
            // kept as it is.
            restore.RestoreState = (RestoreState)Convert.ToInt32(dr["restore_state_id"].ToString());
            restore.DomainUsernameId = Convert.ToInt32(dr["domain_username_id"].ToString());
            restore.DestinationPath = dr["destination_path"].ToString();
            // A bit column prints as "True" or "False", which Convert.ToBoolean parses. A NULL
            // gives "" and throws FormatException.
            restore.OverwriteFiles = Convert.ToBoolean(dr["overwrite_files"].ToString());
            // A SQL NULL arrives as DBNull, which is not null, so this gives an empty string
            // rather than null.
            restore.EncryptedPassword = (dr["encrypted_password"] != null ? dr["encrypted_password"].ToString() : null);

            restore.LUB = dr["lub"].ToString();
            // lud is parsed with no style, so text without an offset keeps an unspecified kind and
            // is not shifted the way snapshot_date is.
            restore.LUD = DateTime.Parse(dr["lud"].ToString());
            return restore;
        }


        /// <summary>
        /// Maps one row from the RemoteAgent procedure. The source machine is a bare MSSQL agent
        /// that carries only its id, and the datacenter is kept on the restore itself.
        /// </summary>
        private Restore PopulateRestoreRemoteAgent(SqlDataReader dr)
        {
            Restore restore = new Restore();
            restore.ID = Convert.ToInt32(dr["restore_id"].ToString());
            restore.SnapShotId = Convert.ToInt32(dr["snapshot_id"].ToString());
            // An empty snapshot_date, such as a NULL column, leaves SnapShotDate at whatever a new
            // Restore holds instead of throwing.
            if (!string.IsNullOrEmpty(dr["snapshot_date"].ToString()))
            {
                restore.SnapShotDate = DateTime.Parse(dr["snapshot_date"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            restore.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            restore.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"].ToString());
            restore.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            // Source machine details are not in this row, so only an id is attached to a newly
            // created agent.
            restore.SourceMachine = Models.MachineAgent.Create(Flavor.MSSQL);
            restore.SourceMachine.ID = Convert.ToInt32(dr["machine_agent_id"].ToString());
            restore.SourceDatacenter = dr["source_datacenter"].ToString();
            restore.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            // When the prefixed destination columns produce no agent, a bare MSSQL agent is built
            // from dest_machine_agent_id. A NULL in that column throws InvalidCastException.
            if (restore.DestinationMachine == null)
            {
                restore.DestinationMachine = Models.MachineAgent.Create(Flavor.MSSQL);
                restore.DestinationMachine.ID = Convert.ToInt32(dr["dest_machine_agent_id"]);
            }
            restore.RestoreState = (RestoreState)Convert.ToInt32(dr["restore_state_id"].ToString());
            restore.DomainUsernameId = Convert.ToInt32(dr["domain_username_id"].ToString());
            restore.DestinationPath = dr["destination_path"].ToString();
            restore.OverwriteFiles = Convert.ToBoolean(dr["overwrite_files"].ToString());
            restore.EncryptedPassword = (dr["encrypted_password"] != null ? dr["encrypted_password"].ToString() : null);
            restore.LUB = dr["lub"].ToString();
            restore.LUD = DateTime.Parse(dr["lud"].ToString());
            return restore;
        }


        /// <summary>
        /// Maps one spGetReportForRestore row into a report without its error list. The callers
        /// fill ErrorList afterwards.
        /// </summary>
        private static RestoreReport PopulateRestoreReport(SqlDataReader dr)
        {
            RestoreReport report = new RestoreReport();
            report.ID = Convert.ToInt32(dr["id"].ToString());
            report.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
            report.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            report.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            // The restore point and the start and end times are read as UTC and returned in local
            // time, matching the UTC values CompleteRestore writes.
            report.RestorePoint = DateTime.Parse(dr["restore_point"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            report.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
            report.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            report.DestinationPath = dr["destination_path"].ToString();
            // current_state is stored as a number by CompleteRestore, and Enum.Parse accepts that
            // numeric text.
            report.CurrentState = (RestoreState)Enum.Parse(typeof(RestoreState), dr["current_state"].ToString());
            report.StartedTime = DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            report.EndedTime = DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            // Byte, file and error counts are read as Int64, the same width used when they are
            // written.
            report.NumBytesRestored = Convert.ToInt64(dr["bytes_restored"].ToString());
            report.NumFilesRestored = Convert.ToInt64(dr["files_restored"].ToString());
            // The reason is stored as a member name, so renaming an AgentErrorCode member makes
            // older rows fail to parse.
            report.ReasonCode = (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), dr["reason"].ToString());
            report.NumErrors = Convert.ToInt64(dr["total_errors"].ToString());
            report.Diagnostics = dr["diagnostics"].ToString();
            return report;
        }

        /// <summary>
        /// Has the same shape as PopulateRestoreReport, except that the source machine is a new
        /// MSSQL agent filled from three plain columns, and an empty restore_point is skipped.
        /// </summary>
        private static RestoreReport PopulateRestoreReportRemoteAgent(SqlDataReader dr)
        {
            RestoreReport report = new RestoreReport();
            report.ID = Convert.ToInt32(dr["id"].ToString());
            report.BackupConfigurationId = Convert.ToInt32(dr["backup_configuration_id"]);
            report.BackupConfigurationName = dr["backup_configuration_name"].ToString();
            report.BackupId = Convert.ToInt32(dr["backup_id"].ToString());
            // An empty restore_point leaves RestorePoint at whatever a new RestoreReport holds.
            // The other dates still throw when they are empty.
            if (!string.IsNullOrEmpty(dr["restore_point"].ToString()))
            {
                report.RestorePoint = DateTime.Parse(dr["restore_point"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            // The source machine is not read through PopulateMachineAgent. Its id, datacenter and
            // name come from unprefixed columns in this row.
            report.SourceMachine = Models.MachineAgent.Create(Flavor.MSSQL);
            report.SourceMachine.ID = Convert.ToInt32(dr["machine_agent_id"].ToString());
            report.SourceMachine.Datacenter = dr["source_datacenter"].ToString();
            report.SourceMachine.MachineName = dr["source_machine_name"].ToString();
            report.DestinationMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "dest_");
            report.DestinationPath = dr["destination_path"].ToString();
            report.CurrentState = (RestoreState)Enum.Parse(typeof(RestoreState), dr["current_state"].ToString());
            report.StartedTime = DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            report.EndedTime = DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal);
            report.NumBytesRestored = Convert.ToInt64(dr["bytes_restored"].ToString());
            report.NumFilesRestored = Convert.ToInt64(dr["files_restored"].ToString());
            report.ReasonCode = (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), dr["reason"].ToString());
            report.NumErrors = Convert.ToInt64(dr["total_errors"].ToString());
            report.Diagnostics = dr["diagnostics"].ToString();
            return report;
        }



        #endregion


    }



}

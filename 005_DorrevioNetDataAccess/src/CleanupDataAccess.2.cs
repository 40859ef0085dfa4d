/*
 * Records and reads cleanup runs through stored procedures, with each call wrapped in a SqlHelper
 * opened on the "Core" or "Backup" connection name. A run starts with CreateCleanup, which inserts
 * the row, grants Cleanup entity access on the new id and returns that id. SetCleanupState then
 * moves the run's state, and AddCleanupReport writes the final figures, the error rows and the
 * purged snapshot links. Most methods first ask HasEntityAccess for Edit rights on the cleanup or
 * the machine agent and throw an UNAUTHORIZED DorrevioException when refused. The readers map each
 * row through PopulateCleanupReport, so the procedures they call must return every column it
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess
{
    public class CleanupDataAccess : ICleanupDataAccess
    {
        /// <summary>
        /// Used by SetCleanupState, CreateCleanup, GetCompletedCleanupReport and
        /// GetCleanupReportErrors. AddCleanupReport, GetQueuedCleanups and GetRunningCleanups each
        /// build their own AuthorizationDataAccess for the check.
        /// </summary>
        private readonly IAuthorizationDataAccess _authorizationDataAccess;

        public CleanupDataAccess(IAuthorizationDataAccess authorizationDataAccess)
        {
            _authorizationDataAccess = authorizationDataAccess;
        }

        /// <summary>
        /// Update the CleanupReportSnapshot table to indicate the given snapshots have been purged by the cleanup.
        /// </summary>
        /// <param name="machineAgentId">The machine agent this cleanup ran on.</param>
        /// <param name="snapshotIds">A list of snapshots that were purged by the cleanup.</param>
        /// <param name="isPurged">YES for Purge, NO for Archive</param>
        public void PurgeSnapshots(int machineAgentId, int[] snapshotIds, bool isPurged)
        {
            // Each snapshot id becomes a one-column SqlDataRecord with a single Int field named
            // "id", the record shape ADO.NET accepts for a table-valued parameter. For ids {7, 9},
            // idList holds two records with values 7 and 9. An empty array gives an empty list,
            // which is still passed on.
            SqlMetaData sqlMetaDataId = new SqlMetaData("id", System.Data.SqlDbType.Int);

            ICollection<SqlDataRecord> idList = new List<SqlDataRecord>();
            foreach (int oneId in snapshotIds)
            {
                SqlDataRecord idRecord = new SqlDataRecord(sqlMetaDataId);
                idRecord.SetInt32(0, oneId);
                idList.Add(idRecord);
            }

            // The arguments carry no names, so their order here is their only tie to the
            // procedure's parameters: machine agent id, then the id records, then the flag. This
            // call runs on the "Backup" connection, not "Core".
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                sqlHelper.ExecuteNonQuery("spUpdateBackupReportIsPurgedSnapshots",
                            machineAgentId,
                            idList,
                            isPurged
                        );
            }
        }

        /// <summary>
        /// Add a finished Cleanup report.
        /// </summary>
        /// <param name="r"></param>
        public void AddCleanupReport(CleanupReport r)
        {
            // Edit access is checked on r.CleanupReportId as a Cleanup entity, which is the entity
            // type CreateCleanup grants on a new id.
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            bool hasAuthorization = authorizationDataAccess.HasEntityAccess(ENTITY.Cleanup, r.CleanupReportId, ENTITY_ACCESS_TYPE.Edit);

            // The ticket is read before the authorization result is acted on. Its AuditName goes
            // to the report update and the error inserts, while the snapshot inserts below fetch
            // the ticket again.
            LoginTicketData _loginTicket = LoginTicketDataAccess.GetCurrent();

            if (!hasAuthorization)
            {
                throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to add a cleanup report for this cleanup.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to add a cleanup report for this cleanup."));
            }

            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                // Times are converted to UTC before they are stored. A Local value is shifted by
                // the machine's offset, a Utc value is unchanged, and an Unspecified value is
                // treated as local. PopulateCleanupReport parses these columns back with
                // AssumeUniversal, so a round trip keeps the same instant.
                sqlHelper.ExecuteNonQuery("spUpdateCleanUpReport",
                    r.CleanupReportId,
                    r.SourceMachine.ID,
                    (int)r.CleanupState,
                    r.Reason,
                    r.FileBytesBefore, // file_bytes_before
                    r.FileBytesAfter, // file_bytes_after
                    r.ProtectedBytes, // protected_bytes
                    r.StartedTime.ToUniversalTime(),
                    r.EndedTime.ToUniversalTime(),
                    r.Diagnostics,
                    _loginTicket.AuditName);


                // Error rows reuse the helper that is still open from the report update, with one
                // procedure call per entry. A null or empty ErrorList writes no error rows.
                if ((r.ErrorList != null) && (r.ErrorList.Count > 0))
                {
                    // add the errors for the cleanup
                    foreach (CleanupReportErrorList err in r.ErrorList)
                    {
                        sqlHelper.ExecuteNonQuery("[spInsertCleanupErrorReport]",
                            r.CleanupReportId, err.ListIndex, err.ErrorType, err.ExceptionDesc,
                            err.ExceptionDetails, err.ExceptionCode, err.Path, _loginTicket.AuditName);
                    }                    
                }
            }

            // Snapshot links are written after the helper above is disposed. Each id opens its own
            // SqlHelper and reads the login ticket again. A null PurgedSnapshotIds skips this
            // step, and a duplicate id is sent once for each time it appears.
            if (r.PurgedSnapshotIds != null)
            {
                // add the snapshots for the cleanup
                foreach (int snapshotId in r.PurgedSnapshotIds)
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Core"))
                    {
                        sqlHelper.ExecuteNonQuery("spInsertCleanupSnapshot",
                            snapshotId, r.CleanupReportId, LoginTicketDataAccess.GetCurrent().AuditName);
                    }
                }
            }
        }

        /// <summary>
        /// Set the cleanup state for the given cleanup report.
        /// </summary>
        /// <param name="cleanupState">An enumeration indicating which state to set for the given cleanup</param>
        /// <param name="cleanupReportId">The cleanup report to set the state for.</param>
        /// <param name="machineAgentId">The machine agent that the cleanup is running on.</param>
        public void SetCleanupState( CleanupReport.CleanupStates cleanupState, int cleanupReportId, int machineAgentId)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                // Only the id, the state's integer value and the caller's AuditName reach
                // spUpdateCleanUpReportState. A refused check throws, and nothing is written.
                if (_authorizationDataAccess.HasEntityAccess(ENTITY.Cleanup, cleanupReportId, ENTITY_ACCESS_TYPE.Edit))
                {
                    using (SqlHelper sqlHelper = new SqlHelper("Core"))
                    {
                        sqlHelper.ExecuteNonQuery("spUpdateCleanUpReportState",
                                                  cleanupReportId,
                                                  (int) cleanupState,
                                                  LoginTicketDataAccess.GetCurrent().AuditName);
                    }
                }
                else
                {
                    throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to set cleanup state for this cleanup.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to set cleanup state for this cleanup."));
                }
            }
        }

        public int CreateCleanup(int machineAgentId, CleanupReport.CleanupStates cleanupState)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                // Creating a cleanup requires Edit access on the machine agent rather than on a
                // cleanup, because no cleanup id exists yet.
                if (_authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Edit))
                {
                    int cleanupId = 0;

                    using (SqlHelper sqlHelper = new SqlHelper("Core"))
                    {
                        SqlDataReader dataReader = sqlHelper.ExecuteReader("spInsertCleanUpReport",
                            machineAgentId,
                            (int)cleanupState,
                            LoginTicketDataAccess.GetCurrent().AuditName);

                        // The loop keeps cleanup_id from the last row read. If the procedure
                        // returns no rows, cleanupId stays 0, and that 0 is both granted and
                        // returned.
                        while (dataReader.Read())
                        {
                            cleanupId = Convert.ToInt32(dataReader["cleanup_id"]);
                        }
                        dataReader.Close();
                    }

                    // The grant runs after the helper is disposed and before the id is returned.
                    // It is for ENTITY.Cleanup, the entity type that SetCleanupState,
                    // AddCleanupReport, GetCompletedCleanupReport and GetCleanupReportErrors check
                    // for this id.
                    _authorizationDataAccess.GrantEntityAccess(ENTITY.Cleanup, cleanupId);
                    return cleanupId;
                }
                throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to create a cleanup for system.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to create a cleanup for system."));
            }
        }

        public int GetCleanupMachine(int cleanupId)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                // Holds machine_agent_id from the last row of spGetCleanup, or 0 when no row
                // matches. The value goes through ToString first, so a NULL column becomes an
                // empty string and Convert.ToInt32 then throws a FormatException.
                int ma_id = 0;
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    SqlDataReader dataReader = sqlHelper.ExecuteReader("[spGetCleanup]", cleanupId);

                    while (dataReader.Read())
                    {
                        ma_id = Convert.ToInt32(dataReader["machine_agent_id"].ToString());
                    }
                    dataReader.Close();

                    return ma_id;
                }
            }
        }

        /// <summary>
        /// Get a list of completed CleanupReports.
        /// </summary>
        /// <returns>A list of CleanupReports</returns>
        public List<CleanupReport> GetCompletedCleanupReports(string projectId, DateTime startTime, DateTime endTime)
        {
            // Reads from "Backup" and passes the project id and time window straight through. The
            // result is an empty list, not null, when nothing matches, and no error lists are
            // attached to these reports.
            List<CleanupReport> cleanupReports = new List<CleanupReport>();

            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader(
                                                "spGetReportForProjectCleanupHistory",
                                                projectId, startTime, endTime);

                while (sqlDataReader.Read())
                {
                    cleanupReports.Add(PopulateCleanupReport(sqlDataReader));
                }
                sqlDataReader.Close();
            }

            return cleanupReports;
        }

        /// <summary>
        /// Get the completed cleanup report.  This does not include the snapshots associated with the 
        /// cleanup report.
        /// </summary>
        /// <param name="cleanupId">The cleanup report to get.</param>
        /// <returns>A cleanup report</returns>
        public CleanupReport GetCompletedCleanupReport(int cleanupId)
        {
            // The access check runs before any query, so a refused caller gets the exception even
            // for an id that has no row.
            if (!_authorizationDataAccess.HasEntityAccess(ENTITY.Cleanup, cleanupId, ENTITY_ACCESS_TYPE.Edit))
            {
                throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get this cleanup.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to get this cleanup."));
            }

            CleanupReport cleanupReport = null;
            using (SqlHelper sqlHelper = new SqlHelper("Backup"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader(
                                                "[spGetReportForCleanup]", cleanupId);

                // With several rows the last one wins. With none, cleanupReport stays null, no
                // errors are loaded, and null is returned.
                while (sqlDataReader.Read())
                {
                    cleanupReport = PopulateCleanupReport(sqlDataReader);
                }
                sqlDataReader.Close();

                if (cleanupReport != null)
                {
                    // Errors are loaded while the "Backup" helper is still open.
                    // GetCleanupReportErrors repeats the same access check and reads from "Core"
                    // on its own helper.
                    cleanupReport.ErrorList = GetCleanupReportErrors(cleanupId);
                }
            }

            return cleanupReport;
        }


        /// <summary>
        /// Get the list of errors for the given cleanup.
        /// </summary>
        /// <returns>A list of CleanupReportErrorList</returns>
        public List<CleanupReportErrorList> GetCleanupReportErrors(int cleanupId)
        {
            if (!_authorizationDataAccess.HasEntityAccess(ENTITY.Cleanup, cleanupId, ENTITY_ACCESS_TYPE.Edit))
            {
                throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get errors for this cleanup.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to get errors for this cleanup."));
            }

            List<CleanupReportErrorList> errorList = new List<CleanupReportErrorList>();
            using (SqlHelper sqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader sqlDataReader = sqlHelper.ExecuteReader(
                                                "[spGetCleanupErrorList]", cleanupId);

                while (sqlDataReader.Read())
                {
                    // CleanupReportID is taken from the parameter rather than from a column.
                    // Convert.ToString turns a NULL description or details into an empty string,
                    // while Convert.ToInt32 on a NULL list_index, error_type or exception_code
                    // throws InvalidCastException.
                    var cleanupReportError = new CleanupReportErrorList();

                    cleanupReportError.ID = Convert.ToInt32(sqlDataReader["cleanup_report_error_list_id"]);
                    cleanupReportError.CleanupReportID = cleanupId;
                    cleanupReportError.ListIndex = Convert.ToInt32(sqlDataReader["list_index"]);
                    cleanupReportError.ErrorType = Convert.ToInt32(sqlDataReader["error_type"]);
                    cleanupReportError.ExceptionDesc = Convert.ToString(sqlDataReader["exception_desc"]);
                    cleanupReportError.ExceptionDetails = Convert.ToString(sqlDataReader["exception_details"]);
                    cleanupReportError.ExceptionCode = Convert.ToInt32(sqlDataReader["exception_code"]);
                    cleanupReportError.Path = sqlDataReader["path"].ToString();
                    cleanupReportError.LUB = sqlDataReader["LUB"].ToString();
                    cleanupReportError.LUD = Convert.ToDateTime(sqlDataReader["LUD"]);

                    // The column is read under the exact name "error_dec". If the result set has
                    // no column by that name, the indexer throws.
                    cleanupReportError.ErrorDesc = sqlDataReader["error_dec"].ToString();
                    errorList.Add(cleanupReportError);
                }
            }
            return errorList;
        }

        /// <summary>
        /// Get a list of queued cleanups for the given machine.
        /// </summary>
        /// <param name="machineAgentId">The machine agent whose queued cleanups to get.</param>
        /// <returns>A list of CleanupReports</returns>
        public List<CleanupReport> GetQueuedCleanups(int machineAgentId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Queued cleanups are guarded by Edit access on the machine agent. A refusal throws
            // before anything is read.
            bool hasAuthorization = authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Edit);

            if (hasAuthorization)
            {
                List<CleanupReport> cleanupReports = new List<CleanupReport>();

                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    SqlDataReader sqlDataReader = sqlHelper.ExecuteReader(
                                                "[spGetCleanupsQueued]", machineAgentId);

                    while (sqlDataReader.Read())
                    {
                        cleanupReports.Add(PopulateCleanupReport(sqlDataReader));
                    }
                    sqlDataReader.Close();
                }

                return cleanupReports;
            }
            throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get queued cleanups for this system.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to get queued cleanups for this system."));
        }

        /// <summary>
        /// Get a list of running cleanups on a machine.
        /// </summary>
        /// <param name="machineAgentId">The machine agent whose cleanups to get</param>
        /// <returns>A list of CleanupReports</returns>
        public List<CleanupReport> GetRunningCleanups(int machineAgentId)
        {
            AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
            // Follows the same path as GetQueuedCleanups, differing only in the procedure called
            // and the exception message. When no cleanups are running, the result is an empty
            // list, not null.
            bool hasAuthorization = authorizationDataAccess.HasEntityAccess(ENTITY.MachineAgent, machineAgentId, ENTITY_ACCESS_TYPE.Edit);

            if (hasAuthorization)
            {
                List<CleanupReport> cleanupReports = new List<CleanupReport>();

                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    SqlDataReader sqlDataReader = sqlHelper.ExecuteReader(
                        "spGetCleanupsRunning", machineAgentId);

                    while (sqlDataReader.Read())
                    {
                        cleanupReports.Add(PopulateCleanupReport(sqlDataReader));
                    }
                    sqlDataReader.Close();
                }

                return cleanupReports;
            }
            throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get running cleanups for this system.", ERROR_CODE.UNAUTHORIZED, ERROR_SEVERITY.INFO, new DorrevioDirectObjectReferenceException("Unauthorized to get running cleanups for this system."));
        }

        /// <summary>
        /// Populate a cleanup report from a SQL Data reader.
        /// </summary>
        /// <param name="dr">The data reader </param>
        /// <returns>A CleanupReport populated from the given data reader.</returns>
        public static CleanupReport PopulateCleanupReport(SqlDataReader dr)
        {
            // Maps only the current row and never advances the reader. Numeric columns go through
            // ToString, so a NULL there becomes an empty string and Convert throws a
            // FormatException. Enum.Parse takes a member name or a number: "2" maps to the member
            // with value 2, even if no member has that value. A NULL start or end time becomes
            // DateTime.UtcNow at the moment of reading. A stored time is parsed as UTC and,
            // without AdjustToUniversal, comes back converted to local time. A NULL reason gives
            // an empty string.
            var cleanupReport = new CleanupReport
            {
                CleanupReportId = Convert.ToInt32(dr["id"].ToString()),
                SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_"),
                CleanupState = (CleanupReport.CleanupStates)Enum.Parse(typeof(CleanupReport.CleanupStates), dr["current_state"].ToString()),
                StartedTime = dr["started_time"] != DBNull.Value ? DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal) : DateTime.UtcNow,
                EndedTime = dr["ended_time"] != DBNull.Value ? DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal) : DateTime.UtcNow,
                FileBytesBefore = Convert.ToInt64(dr["file_bytes_before"].ToString()),
                FileBytesAfter = Convert.ToInt64(dr["file_bytes_after"].ToString()),
                ProtectedBytes = Convert.ToInt64(dr["protected_bytes"].ToString()),
                Reason = dr["reason"].ToString(),
                Diagnostics = dr["diagnostics"] != DBNull.Value ? dr["diagnostics"].ToString() : null,
            };
            return cleanupReport;
        }
    }
}

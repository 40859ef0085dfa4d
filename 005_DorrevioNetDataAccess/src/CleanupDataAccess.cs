/*
 * Reads and writes cleanup records for machine agents through stored procedures, using SqlHelper
 * against the "Core" and "Backup" connections. CreateCleanup inserts a cleanup row and calls
 * GrantEntityAccess on the new id. SetCleanupState and AddCleanupReport then update that cleanup,
 * and both first check CLEANUP write access on its id. Most methods ask an authorization object
 * for write access to a cleanup or a machine agent, and throw the exception returned by
 * DorrevioException.LogException when access is refused. Every reader that returns cleanup rows
 * maps them through PopulateCleanupReport, so those procedures must supply the columns it reads.
 */
using Microsoft.SqlServer.Server;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.BackupRestore.Snapshot;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.DataAccess
{
  public class CleanupDataAccess : ICleanupDataAccess
  {
    /// <summary>
    /// Authorization check used by SetCleanupState, CreateCleanup, GetCompletedCleanupReport and
    /// GetCleanupReportErrors; AddCleanupReport, GetQueuedCleanups and GetRunningCleanups each
    /// build their own AuthorizationDataAccess instead.
    /// </summary>
    private readonly IAuthorizationDataAccess _authorizationDataAccess;

    /// <summary>
    /// Initializes a new instance of the <see cref="CleanupDataAccess" /> class.
    /// </summary>
    public CleanupDataAccess(IAuthorizationDataAccess authorizationDataAccess)
    {
      _authorizationDataAccess = authorizationDataAccess;
    }

    #region SP Calls
    /// <summary>
    /// Purges all snapshots in a cleanup.
    /// </summary>
    /// <param name="machineAgentId">Machine agent ID number.</param>
    /// <param name="snapshotIds">The list of snapshot ids.</param>
    /// <param name="isPurged">If true, purged; if false, unpurged</param>
    public void PurgeSnapshots(int machineAgentId, int[] snapshotIds, bool isPurged)
    {
      // Row shape with a single SQL int column named "id". Each snapshot id becomes one
      // SqlDataRecord of this shape, so the list can be passed as a table-valued parameter.
      var inputSqlMetaData = new SqlMetaData("id", System.Data.SqlDbType.Int);

      ICollection<SqlDataRecord> inputValue = new List<SqlDataRecord>();
      // Input order is kept: snapshotIds {7, 9} yields two records whose column 0 holds 7 and then
      // 9.
      foreach (int id in snapshotIds)
      {
        var record = new SqlDataRecord(inputSqlMetaData);
        record.SetInt32(0, id);
        inputValue.Add(record);
      }

      using (SqlHelper sh = new SqlHelper("Backup"))
      {
        // The same isPurged value applies to every id in the list, and the machine agent id goes
        // along with them on the "Backup" connection.
        sh.ExecuteNonQuery("spUpdateBackupReportIsPurgedSnapshots", machineAgentId, inputValue, isPurged);
      }
    }

    /// <summary>
    /// Report results of a cleanup in the cleanup report table.
    /// </summary>
    public void AddCleanupReport(CleanupReport r)
    {
      AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

      // The report's CleanupReportId must be one the caller holds CLEANUP write access on, such as
      // an id from CreateCleanup, which calls GrantEntityAccess for it.
      bool authorized = authorizationDataAccess.HasEntityAccess(ENTITY.CLEANUP, r.CleanupReportId, ENTITY_ACCESS_TYPE.WRITE);

      //update cleanup results
      LoginTicketData loginTicketData = LoginTicketDataAccess.GetCurrent();
      if (authorized)
      {
        using (SqlHelper sh = new SqlHelper("Core"))
        {
          // Start and end times are sent as UTC. PopulateCleanupReport parses stored times into
          // local-kind values, so ToUniversalTime turns a read-back report's times into the stored
          // UTC values again. The audit name comes from the login ticket read once above.
          sh.ExecuteNonQuery("spUpdateCleanUpReport", r.CleanupReportId, r.SourceMachine.ID, (int)r.CleanupState, r.Reason, r.FileBytesBefore, r.FileBytesAfter, r.ProtectedBytes, r.StartedTime.ToUniversalTime(), r.EndedTime.ToUniversalTime(), r.Diagnostics, loginTicketData.AuditName);
          // A null or empty ErrorList skips the error inserts, but the report row has already been
          // updated either way.
          if (r.ErrorList != null && r.ErrorList.Count > 0)
          {
            foreach (var erlist in r.ErrorList)
            {
              // One insert runs per error entry, through the same SqlHelper as the report update.
              // ListIndex comes from the entry itself, not from the loop position.
              sh.ExecuteNonQuery("[spInsertCleanupErrorReport]", r.CleanupReportId, erlist.ListIndex, erlist.ErrorType, erlist.ExceptionDesc, erlist.ExceptionDetails, erlist.ExceptionCode, erlist.Path, loginTicketData.AuditName);
            }
          }
        }
        // A null PurgedSnapshotIds writes no snapshot links. Otherwise each id gets its own
        // SqlHelper and a fresh LoginTicketDataAccess.GetCurrent call.
        if (r.PurgedSnapshotIds != null)
        {
          foreach (var snapshotId in r.PurgedSnapshotIds)
          {
            using (SqlHelper shCore = new SqlHelper("Core"))
            {
              shCore.ExecuteNonQuery("spInsertCleanupSnapshot", snapshotId, r.CleanupReportId, LoginTicketDataAccess.GetCurrent().AuditName);
            }
          }
        }
      }
      else
      {
        // The exception returned by LogException is thrown, with the direct-object-reference
        // exception passed to it; no procedure has run on this path.
        throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to add a cleanup report for this cleanup.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to add a cleanup report for this cleanup."));
      }
    }

    /// <summary>
    /// Sets the state of a cleanup.
    /// </summary>
    /// <param name="cleanupState">New state of cleanup.</param>
    /// <param name="cleanupReportId">ID number of cleanup.</param>
    /// <param name="machineAgentId">ID number of machine agent.</param>
    public void SetCleanupState(CleanupReport.CleanupStates cleanupState, int cleanupReportId, int machineAgentId)
    {
      // ScopeLog is disposed when the block ends, including when the unauthorized branch throws.
      using (new ScopeLog())
      {
        bool authorized = _authorizationDataAccess.HasEntityAccess(ENTITY.CLEANUP, cleanupReportId, ENTITY_ACCESS_TYPE.WRITE);

        if (authorized)
        {
          //update cleanup state
          using (SqlHelper sh = new SqlHelper("Core"))
          {
            // Only the state changes here; times, byte counts and errors are written by
            // AddCleanupReport. The enum is sent as its integer value.
            sh.ExecuteNonQuery("spUpdateCleanUpReportState", cleanupReportId, (int)cleanupState, LoginTicketDataAccess.GetCurrent().AuditName);
          }
        }
        else
        {
          throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to set cleanup state for this cleanup.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to set cleanup state for this cleanup."));
        }
      }
    }

    /// <summary>
    /// Creates a cleanup record in the database and returns the cleanup id.
    /// </summary>
    /// <param name="machineAgentId">Machine ID of running machine agent.</param>
    /// <param name="cleanupState">State of cleanup.</param>
    /// <returns>ID number of cleanup created.</returns>
    public int CreateCleanup(int machineAgentId, CleanupReport.CleanupStates cleanupState)
    {
      using (new ScopeLog())
      {
        // Creating a cleanup needs write access to the machine agent, not to a cleanup, because no
        // cleanup id exists yet.
        bool authorized = _authorizationDataAccess.HasEntityAccess(ENTITY.MACHINEAGENT, machineAgentId, ENTITY_ACCESS_TYPE.WRITE);
        if (authorized)
        {
          int cleanupId = 0;

          //create cleanup entry and get a cleanup id back
          using (SqlHelper sh = new SqlHelper("Core"))
          {
            // The result set is read to the end, and the last cleanup_id read wins. With no rows,
            // cleanupId stays 0, and that 0 is what gets granted and returned.
            var sdr = sh.ExecuteReader("spInsertCleanUpReport", machineAgentId, (int)cleanupState, LoginTicketDataAccess.GetCurrent().AuditName);
            while (sdr.Read())
            {
              cleanupId = Convert.ToInt32(sdr["cleanup_id"]);
            }
            sdr.Close();
          }

          //grant permissions to cleanup
          _authorizationDataAccess.GrantEntityAccess(ENTITY.CLEANUP, cleanupId);

          // The grant is made before returning. It therefore precedes any SetCleanupState or
          // AddCleanupReport call the caller makes with this id, and both of those check CLEANUP
          // write access on it.
          return cleanupId;
        }
        else
        {
          throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to create a cleanup for system.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to create a cleanup for system."));
        }
      }
    }

    /// <summary>
    /// Looks up the machine agent id stored for a cleanup, with no authorization check. With
    /// several rows the last one wins; with none it returns 0.
    /// </summary>
    public int GetCleanupMachine(int cleanupId)
    {
      using (new ScopeLog())
      {
        int machineId = 0;

        using (SqlHelper sh = new SqlHelper("Core"))
        {
          var sdr = sh.ExecuteReader("[spGetCleanup]", cleanupId);
          while (sdr.Read())
          {
            // The value goes through ToString before conversion, so a numeric column of any
            // integer type is accepted.
            machineId = Convert.ToInt32(sdr["machine_agent_id"].ToString());
          }
          sdr.Close();
        }

        return machineId;
      }
    }

    /// <summary>
    /// Gets the completed cleanup reports according to criteria
    /// </summary>
    /// <param name="projectId">ID of project that snapshots belong to.</param>
    /// <param name="startTime">Earliest report to return.</param>
    /// <param name="endTime">Latest report to return.</param>
    /// <returns>List of cleanup reports.</returns>
    public List<CleanupReport> GetCompletedCleanupReports(string projectId, DateTime startTime, DateTime endTime)
    {
      List<CleanupReport> reportList = new List<CleanupReport>();

      //get reports
      using (SqlHelper sh = new SqlHelper("Backup"))
      {
        // Passes projectId and the time range straight to the procedure on the "Backup"
        // connection, which decides what falls in range. No access check is made, and an empty
        // result gives an empty list rather than null.
        var sdr = sh.ExecuteReader("spGetReportForProjectCleanupHistory", projectId, startTime, endTime);

        while (sdr.Read())
        {
          reportList.Add(PopulateCleanupReport(sdr));
        }
        sdr.Close();
      }

      return reportList;
    }

    /// <summary>
    /// Gets the report for a completed cleanup.
    /// </summary>
    /// <param name="cleanupId">ID of completed cleanup.</param>
    /// <returns>Cleanup report for completed cleanup.</returns>
    public CleanupReport GetCompletedCleanupReport(int cleanupId)
    {
      // Checked before any read. GetCleanupReportErrors, called below, repeats the same check for
      // the same id.
      if (!_authorizationDataAccess.HasEntityAccess(ENTITY.CLEANUP, cleanupId, ENTITY_ACCESS_TYPE.WRITE))
      {
        throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get this cleanup.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to get this cleanup."));
      }

      CleanupReport cr = null;
      //get report
      using (SqlHelper sh = new SqlHelper("Backup"))
      {
        var sdr = sh.ExecuteReader("[spGetReportForCleanup]", cleanupId);

        // With several rows, the last mapped report is kept. The error list is attached after the
        // reader closes and comes from the "Core" connection rather than "Backup".
        while (sdr.Read())
        {
          cr = PopulateCleanupReport(sdr);
        }
        sdr.Close();
        cr.ErrorList = GetCleanupReportErrors(cleanupId);
      }
      return cr;
    }

    /// <summary>
    /// Gets the errors reported for a cleanup.
    /// </summary>
    /// <param name="cleanupId">ID number of cleanup.</param>
    /// <returns>List of errors for cleanup.</returns>
    public List<CleanupReportErrorList> GetCleanupReportErrors(int cleanupId)
    {
      if (!_authorizationDataAccess.HasEntityAccess(ENTITY.CLEANUP, cleanupId, ENTITY_ACCESS_TYPE.WRITE))
      {
        throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get errors for this cleanup.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to get errors for this cleanup."));
      }

      List<CleanupReportErrorList> erlist = new List<CleanupReportErrorList>();

      using (SqlHelper sh = new SqlHelper("Core"))
      {
        var sdr = sh.ExecuteReader("[spGetCleanupErrorList]", cleanupId);

        // Each row becomes one entry, and CleanupReportID is set from the argument rather than
        // read from the row. Text columns go through Convert.ToString or ToString, which turn a
        // database null into an empty string. Convert.ToInt32 and Convert.ToDateTime throw
        // InvalidCastException on DBNull, so those columns must hold values.
        while (sdr.Read())
        {
          CleanupReportErrorList erall = new CleanupReportErrorList();
          erall.ID = Convert.ToInt32(sdr["cleanup_report_error_list_id"]);
          erall.CleanupReportID = cleanupId;
          erall.ListIndex = Convert.ToInt32(sdr["list_index"]);
          erall.ErrorType = Convert.ToInt32(sdr["error_type"]);
          erall.ExceptionDesc = Convert.ToString(sdr["exception_desc"]);
          erall.ExceptionDetails = Convert.ToString(sdr["exception_details"]);
          erall.ExceptionCode = Convert.ToInt32(sdr["exception_code"]);
          erall.Path = sdr["path"].ToString();
          erall.LUB = sdr["LUB"].ToString();
          erall.LUD = Convert.ToDateTime(sdr["LUD"]);
          erall.ErrorDesc = sdr["error_dec"].ToString();

          erlist.Add(erall);
        }
      }
      return erlist;
    }

    /// <summary>
    /// Gets a list of queued cleanups.
    /// </summary>
    /// <param name="machineAgentId">Machine ID of agent.</param>
    /// <returns>List of queued cleanups.</returns>
    public List<CleanupReport> GetQueuedCleanups(int machineAgentId)
    {
      AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

      // Queued cleanups are guarded by machine agent write access, the same check CreateCleanup
      // makes.
      bool authorized = authorizationDataAccess.HasEntityAccess(ENTITY.MACHINEAGENT, machineAgentId, ENTITY_ACCESS_TYPE.WRITE);

      if (authorized)
      {
        List<CleanupReport> reportList = new List<CleanupReport>();

        using (SqlHelper sh = new SqlHelper("Core"))
        {
          // Each queued row is mapped by PopulateCleanupReport, so this procedure's result must
          // include every column that method reads.
          var sdr = sh.ExecuteReader("[spGetCleanupsQueued]", machineAgentId);

          while (sdr.Read())
          {
            reportList.Add(PopulateCleanupReport(sdr));
          }
          sdr.Close();
        }
        return reportList;
      }
      else
      {
        throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get queued cleanups for this system.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to get queued cleanups for this system."));
      }
    }

    /// <summary>
    /// Gets a list of running cleanups.
    /// </summary>
    /// <param name="machineAgentId">Machine ID of agent.</param>
    /// <returns>List of running cleanups.</returns>
    public List<CleanupReport> GetRunningCleanups(int machineAgentId)
    {
      AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();

      bool authorized = authorizationDataAccess.HasEntityAccess(ENTITY.MACHINEAGENT, machineAgentId, ENTITY_ACCESS_TYPE.WRITE);

      if (authorized)
      {
        List<CleanupReport> reportList = new List<CleanupReport>();

        using (SqlHelper sh = new SqlHelper("Core"))
        {
          // Same mapping as GetQueuedCleanups, but from spGetCleanupsRunning; an empty result
          // gives an empty list.
          var sdr = sh.ExecuteReader("spGetCleanupsRunning", machineAgentId);

          while (sdr.Read())
          {
            reportList.Add(PopulateCleanupReport(sdr));
          }
          sdr.Close();
        }
        return reportList;
      }
      else
      {
        throw DorrevioException.LogException("CleanupDataAccess", "Unauthorized to get running cleanups for this system.", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Unauthorized to get running cleanups for this system."));
      }
    }

    #endregion

    /// <summary>
    /// Maps the reader's current row into a CleanupReport. It neither advances nor closes the
    /// reader, so callers call Read first and close the reader afterwards.
    /// </summary>
    public static CleanupReport PopulateCleanupReport(System.Data.SqlClient.SqlDataReader dr)
    {
      CleanupReport cleanup = new CleanupReport();
      cleanup.CleanupReportId = Convert.ToInt32(dr["id"].ToString());
      // The same row is handed to MachineAgentDataAccess.PopulateMachineAgent together with the
      // prefix "source_".
      cleanup.SourceMachine = MachineAgentDataAccess.PopulateMachineAgent(dr, "source_");
      // Enum.Parse accepts either a member name or a number in current_state; for example, "2"
      // becomes the state whose value is 2. Any other text throws ArgumentException.
      cleanup.CleanupState = (CleanupReport.CleanupStates)Enum.Parse(typeof(CleanupReport.CleanupStates), dr["current_state"].ToString());
      // A null time falls back to DateTime.UtcNow. A stored value is parsed with the current
      // culture and AssumeUniversal, which treats a zone-less value as UTC and returns it
      // converted to local time. For example, 12:00 stored reads back as 14:00 local on a UTC+2
      // host.
      cleanup.StartedTime = dr["started_time"] != DBNull.Value ? DateTime.Parse(dr["started_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal) : DateTime.UtcNow;
      cleanup.EndedTime = dr["ended_time"] != DBNull.Value ? DateTime.Parse(dr["ended_time"].ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal) : DateTime.UtcNow;
      // Byte counts are converted to long, so values beyond int range, such as 5,000,000,000, are
      // kept.
      cleanup.FileBytesBefore = Convert.ToInt64(dr["file_bytes_before"].ToString());
      cleanup.FileBytesAfter = Convert.ToInt64(dr["file_bytes_after"].ToString());
      cleanup.ProtectedBytes = Convert.ToInt64(dr["protected_bytes"].ToString());
      cleanup.Reason = dr["reason"].ToString();
      // Diagnostics stays null for a database null, whereas Reason becomes an empty string,
      // because DBNull.ToString returns one.
      cleanup.Diagnostics = dr["diagnostics"] != DBNull.Value ? dr["diagnostics"].ToString() : null;

      return cleanup;
    }
  }
}

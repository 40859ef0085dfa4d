using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using System;

namespace Dorrevio.Net.DataAccess
{
  /// <summary>
  /// This class serves as an interface between the Agent and the database. Handles requesting and updating Agent configuration data.
  /// </summary>
  public class ConfigurationDataAccess
  {
    public const int POLLING_INTERVAL_IDLE = 10000;
    public const int POLLING_INTERVAL_ACTIVE = 1000;
    public const int POLLING_INTERVAL_REALTIME = 300;

    public const int POLLING_TIMEOUT_IDLE = 90000;
    public const int POLLING_TIMEOUT_ACTIVE = 60000;
    public const int POLLING_TIMEOUT_REALTIME = 40000;

    public const int HEARTBEAT_INTERVAL_IDLE = 3600000;
    public const int HEARTBEAT_INTERVAL_ACTIVE = 1000;
    public const int HEARTBEAT_INTERVAL_REALTIME = 1000;

    public const int HEARTBEAT_TIMEOUT_IDLE = 0;
    public const int HEARTBEAT_TIMEOUT_ACTIVE = 75000;
    public const int HEARTBEAT_TIMEOUT_REALTIME = 75000;

    public const int MINIMUM_DISKSPACE_MB = 100;

    public const AgentLoggingLevel.LoggingLevel DEFAULT_LOGGING = AgentLoggingLevel.LoggingLevel.All;

    #region SP Calls

    /// <summary>
    /// Sets the logging level for a specific agent.
    /// </summary>
    /// <param name="all">Configuration data for agent.</param>
    public void SetAgentLoggingLevel(AgentLoggingLevel all)
    {
      //authorized?      
      AuthorizationDataAccess authorizationDataAccess = new AuthorizationDataAccess();
      bool authorized = authorizationDataAccess.HasEntityAccess(ENTITY.MACHINEAGENT, all.MachineAgentID, ENTITY_ACCESS_TYPE.WRITE);


      if (authorized)
      {
        //do it
        using (SqlHelper sh = new SqlHelper("Core"))
        {
          //the sp used here will add or update the logging level according to the data passed in
          sh.ExecuteNonQuery("spInsertUpdateAgentLevelLogging", all.MachineAgentID, (int)all.TheLoggingLevel, LoginTicketDataAccess.GetCurrent().AuditName);
        }
      }
      else
      {
        throw DorrevioException.LogException("CoreDatabase", "Error setting logging level", ERROR_CODE.ATTEMPT_FALIED_INSUFFICIENT_PERMISSIONS, ERROR_SEVERITY.MODERATE, new DataAccessException.DorrevioDirectObjectReferenceException("Not authorized to set agent level logging."));
      }
    }

    /// <summary>
    /// Gets the disk space value for an agent.
    /// </summary>
    /// <param name="agentKey">Key of agent.</param>
    /// <returns>Disk space settings.</returns>
    public DiskSpace GetAgentMinimumDiskSpace(string agentKey)
    {
      DiskSpace diskSpace = new DiskSpace
      {
        Backup = MINIMUM_DISKSPACE_MB,
        Restore = MINIMUM_DISKSPACE_MB,
        Cleanup = MINIMUM_DISKSPACE_MB
      };

      using (SqlHelper sh = new SqlHelper("Core"))
      {
        System.Data.SqlClient.SqlDataReader sdr = sh.ExecuteReader("spGetAgentDiskSpaceSettings", agentKey);

        if (sdr.HasRows)
        {
          while (sdr.Read())
          {
            switch (sdr["task_name"].ToString())
            {
              case "Backup":
                diskSpace.Backup = sdr["min_space"] == DBNull.Value ? MINIMUM_DISKSPACE_MB : Convert.ToInt32(sdr["min_space"]);
                break;
              case "Restore":
                diskSpace.Restore = sdr["min_space"] == DBNull.Value ? MINIMUM_DISKSPACE_MB : Convert.ToInt32(sdr["min_space"]);
                break;
              case "Cleanup":
                diskSpace.Cleanup = sdr["min_space"] == DBNull.Value ? MINIMUM_DISKSPACE_MB : Convert.ToInt32(sdr["min_space"]);
                break;
            }
          }
          sdr.Close();
        }
      }

      return diskSpace;
    }

    /// <summary>
    /// Gets the current logging level for an agent.
    /// </summary>
    public AgentLoggingLevel GetAgentLoggingLevel(string agentKey)
    {
      using (new ScopeLog())
      {
        AgentLoggingLevel all = new AgentLoggingLevel();

        using (SqlHelper sh = new SqlHelper("Core"))
        {
          System.Data.SqlClient.SqlDataReader sdr = sh.ExecuteReader("spGetAgentLoggingLevelSettings", agentKey);

          //if we have no records (old fk or null entry)
          if (sdr.HasRows)
          {
            while (sdr.Read())
            {
              all.MachineAgentID = Convert.ToInt32(sdr["machine_agent_id"]);

              if (string.IsNullOrEmpty(sdr["logging_level_id"].ToString()))
                //final catch for a null or empty string
                all.TheLoggingLevel = DEFAULT_LOGGING;
              else
                all.TheLoggingLevel = (AgentLoggingLevel.LoggingLevel)Enum.Parse(typeof(AgentLoggingLevel.LoggingLevel), sdr["logging_level_id"].ToString());
            }
            sdr.Close();
          }
        }

        return all;
      }
    }

    #endregion

    #region Instance Methods (General Configuration) 

    /// <summary>
    /// Requests the current Admin settings for polling interval.
    /// </summary>
    /// <returns>PollingIntervalSettings</returns>
    public PollingInterval GetPollingIntervalSettings()
    {
      // populate the current settings for polling interval
      PollingInterval pollingIntervalEntity = new PollingInterval();

      using (SqlHelper sh = new SqlHelper("Core"))
      {
        var sdr = sh.ExecuteReader("spGetPollingIntervalSettings");
        if (sdr.HasRows)
        {
          while (sdr.Read())
          {
            var pollingTypeId = Convert.ToInt32(sdr["polling_type_id"]);
            var pollingValue = Convert.ToInt32(sdr["value"]);
            switch (pollingTypeId)
            {
              case 1: // 1-Idle, 2-Active, 3-Realtime
                pollingIntervalEntity.Idle = pollingValue;
                break;
              case 2: // 1-Idle, 2-Active, 3-Realtime
                pollingIntervalEntity.Active = pollingValue;
                break;
              case 3: // 1-Idle, 2-Active, 3-RealTime
                pollingIntervalEntity.Realtime = pollingValue;
                break;
            }
          }
          sdr.Close();
        }
        else
        {       
          // set the hardcoded default values when the database is not yet in production
          pollingIntervalEntity.Idle = POLLING_INTERVAL_IDLE;
          pollingIntervalEntity.Active = POLLING_INTERVAL_ACTIVE;
          pollingIntervalEntity.Realtime = POLLING_INTERVAL_REALTIME;
        }

        // return the default value if the database value is set incorrectly
        if (pollingIntervalEntity.Idle == 0)
          pollingIntervalEntity.Idle = POLLING_INTERVAL_IDLE;

        if (pollingIntervalEntity.Active == 0)
          pollingIntervalEntity.Active = POLLING_INTERVAL_ACTIVE;
          
        if (pollingIntervalEntity.Realtime == 0)
          pollingIntervalEntity.Realtime = POLLING_INTERVAL_REALTIME;       

      }
      return pollingIntervalEntity;
    }

    /// <summary>
    /// Requests the current Admin settings for polling timeout.
    /// </summary>
    /// <returns>PollingTimeoutSettings Entity</returns>
    public PollingTimeout GetPollingTimeoutSettings()
    {
      // populate the current settings for polling timeout
      PollingTimeout pollingTimeoutEntity = new PollingTimeout();

      using (SqlHelper sh = new SqlHelper("Core"))
      {
        var sdr = sh.ExecuteReader("spGetPollingTimeoutSettings");
        if (sdr.HasRows)
        {
          while (sdr.Read())
          {
            var pollingTypeId = Convert.ToInt32(sdr["polling_type_id"]);
            var pollingValue = Convert.ToInt32(sdr["value"]);

            if (pollingTypeId == 1) //1-Idle, 2-Active, 3-Realtime
              pollingTimeoutEntity.Idle = pollingValue;

            if (pollingTypeId == 2) //1-Idle, 2-Active, 3-Realtime
              pollingTimeoutEntity.Active = pollingValue;

            if (pollingTypeId == 3) //1-Idle, 2-Active, 3-RealTime
              pollingTimeoutEntity.Realtime = pollingValue;
          }
          sdr.Close();
        }
        else
        {
          // set the hardcoded default values when the database is not yet in production
          pollingTimeoutEntity.Idle = POLLING_TIMEOUT_IDLE;
          pollingTimeoutEntity.Active = POLLING_TIMEOUT_ACTIVE;
          pollingTimeoutEntity.Realtime = POLLING_TIMEOUT_REALTIME;
        }

        // return the default value if the database value is set incorrectly
        if (pollingTimeoutEntity.Idle == 0)
          pollingTimeoutEntity.Idle = POLLING_TIMEOUT_IDLE;

        if (pollingTimeoutEntity.Active == 0)
          pollingTimeoutEntity.Active = POLLING_TIMEOUT_ACTIVE;

        if (pollingTimeoutEntity.Realtime == 0)
          pollingTimeoutEntity.Realtime = POLLING_TIMEOUT_REALTIME;
      }
      return pollingTimeoutEntity;
    }

    /// <summary>
    /// Requests the current Admin settings for Heartbeat Interval.
    /// </summary>
    /// <returns>An Hearbeat Interval Entity</returns>
    public HeartbeatInterval GetHeartbeatIntervalSettings()
    {
      // populate the current settings for heartbeat interval
      HeartbeatInterval heartbeatIntervalEntity = new HeartbeatInterval();

      using (SqlHelper sh = new SqlHelper("Core"))
      {
        var sdr = sh.ExecuteReader("[spGetHeartbeatIntervalSettings]");
        if (sdr.HasRows)
        {
          while (sdr.Read())
          {
            var pollingTypeId = Convert.ToInt32(sdr["heartbeat_type_id"]);
            var pollingValue = Convert.ToInt32(sdr["value"]);

            switch (pollingTypeId)
            {
              case 1: // 1-Idle, 2-Active, 3-Realtime
                heartbeatIntervalEntity.Idle = pollingValue;
                break;
              case 2: // 1-Idle, 2-Active, 3-Realtime
                heartbeatIntervalEntity.Active = pollingValue;
                break;
              case 3: // 1-Idle, 2-Active, 3-RealTime
                heartbeatIntervalEntity.Realtime = pollingValue;
                break;
            }
          }
          sdr.Close();
        }
        else
        {
          // set the hardcoded default values when the database is not yet in production
          heartbeatIntervalEntity.Idle = HEARTBEAT_INTERVAL_IDLE;
          heartbeatIntervalEntity.Active = HEARTBEAT_INTERVAL_ACTIVE;
          heartbeatIntervalEntity.Realtime = HEARTBEAT_INTERVAL_REALTIME;
        }

        // return the default value if the database value is set incorrectly
        if (heartbeatIntervalEntity.Idle == 0)
          heartbeatIntervalEntity.Idle = HEARTBEAT_INTERVAL_IDLE;

        if (heartbeatIntervalEntity.Active == 0)
          heartbeatIntervalEntity.Active = HEARTBEAT_INTERVAL_ACTIVE;

        if (heartbeatIntervalEntity.Realtime == 0)
          heartbeatIntervalEntity.Realtime = HEARTBEAT_INTERVAL_REALTIME;
      }
      return heartbeatIntervalEntity;
    }

    /// <summary>
    /// Requests the current Admin settings for Hearbeat timeout.
    /// </summary>
    /// <returns>An Heartbeat timeout</returns>
    public HeartbeatTimeout GetHeartbeatTimeoutSettings()
    {
      // populate the current settings for heartbeat timeout
      HeartbeatTimeout heartbeatTimeoutEntity = new HeartbeatTimeout();

      using (SqlHelper sh = new SqlHelper("Core"))
      {
        var sdr = sh.ExecuteReader("spGetHearbeatTimeoutSettings");
        if (sdr.HasRows)
        {
          while (sdr.Read())
          {
            var pollingTypeId = Convert.ToInt32(sdr["heartbeat_type_id"]);
            var pollingValue = Convert.ToInt32(sdr["value"]);
            switch (pollingTypeId)
            {
              case 1: // 1-Idle, 2-Active, 3-Realtime
                heartbeatTimeoutEntity.Idle = pollingValue;
                break;
              case 2: // 1-Idle, 2-Active, 3-Realtime
                heartbeatTimeoutEntity.Active = pollingValue;
                break;
              case 3: // 1-Idle, 2-Active, 3-RealTime
                heartbeatTimeoutEntity.Realtime = pollingValue;
                break;
            }
          }
          sdr.Close();
        }
        else
        {
          // set the hardcoded default values when the database is not yet in production
          heartbeatTimeoutEntity.Idle = HEARTBEAT_TIMEOUT_IDLE;
          heartbeatTimeoutEntity.Active = HEARTBEAT_TIMEOUT_ACTIVE;
          heartbeatTimeoutEntity.Realtime = HEARTBEAT_TIMEOUT_REALTIME;
        }

        // return the default value if the database value is set incorrectly
        if (heartbeatTimeoutEntity.Idle == 0)
          heartbeatTimeoutEntity.Idle = HEARTBEAT_TIMEOUT_IDLE;

        if (heartbeatTimeoutEntity.Active == 0)
          heartbeatTimeoutEntity.Active = HEARTBEAT_TIMEOUT_ACTIVE;

        if (heartbeatTimeoutEntity.Realtime == 0)
          heartbeatTimeoutEntity.Realtime = HEARTBEAT_TIMEOUT_REALTIME;
      }
      return heartbeatTimeoutEntity;
    }

    #endregion
  }
}

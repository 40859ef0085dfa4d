/*
 * Assembles the configuration object an agent downloads, once the caller is shown to have display
 * access to that agent. GetConfigurationFile fills fixed user preferences and system preferences:
 * rate limits, logging level, the event-channel host and the polling and heartbeat timings. When
 * the agent has a vault, it also adds one volume address from GetVolumes, whose URIs are copied
 * into every backup-set block. GetDaylightSchedules expands each backup set's schedule into either
 * one block spanning six calendar years or two blocks split at the zone's daylight-saving
 * transitions, worked out by GetTransition, GetAdjustment and GetTransitionTime.
 * CreateVaultIfDoesntExist records the storage provider, region and endpoint for an agent with no
 * vault, and ComputeETag hashes a finished configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Security;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Managers.DorrevioVolume;
using System.IO;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Agent;

namespace Dorrevio.Net.Managers.Configuration
{
    /// <summary>
    /// Each instance owns its own data-access objects and agent manager, while authorization checks
    /// go through the manager passed to the constructor.
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Source of each agent's logging level and minimum disk space, and of the global polling
        /// and heartbeat settings.
        /// </summary>
        private ConfigurationDataAccess _configurationDB = new ConfigurationDataAccess();
        /// <summary>
        /// Supplies the list of backup-set ids that belong to an agent key.
        /// </summary>
        private BackupDataAccess _backupDB = new BackupDataAccess();
        /// <summary>
        /// Loads the full details of one backup set: its core fields, inclusions, exclusions and
        /// schedule.
        /// </summary>
        private IBackupConfigurationDataAccess _backupConfigDataAccess = new BackupConfigurationDataAccess();
        IAuthorizationManager _authorizationManager;
        IAgentManager _agentManager;

        /// <summary>
        /// Only the authorization manager is injected; every other collaborator is created here or
        /// in the field initializers.
        /// </summary>
        public ConfigurationManager( IAuthorizationManager authorizationManager )
        {
            // The agent manager gets its own authorization manager over a new data-access object,
            // so it does not share the one passed in. GetConfigurationFile checks access through
            // the injected one.
            _agentManager = new AgentManager( new MachineAgentDataAccess( ), new Authorization.AuthorizationManager( new Dorrevio.Net.DataAccess.Security.Authorization.AuthorizationDataAccess( ) ) );
            _authorizationManager = authorizationManager;
        }
        
        /// <summary>
        /// Writes the given level straight through to the configuration store; nothing here checks
        /// access.
        /// </summary>
        public void SetLoggingLevel(AgentLoggingLevel all)
        {
            _configurationDB.SetAgentLoggingLevel(all);
        }

        /// <summary>
        /// Returns the stored level for one agent key. GetSystemPreferences reads the same value
        /// but keeps only its level name.
        /// </summary>
        public AgentLoggingLevel GetLoggingLevel( string agentKey )
        {
            using ( ScopeLog scopeLog = new ScopeLog( ) )
            {
                return _configurationDB.GetAgentLoggingLevel( agentKey );
            }
        }

        /// <summary>
        /// The tag is the salted SHA256 hash of the object's JSON form. Two objects with the same
        /// serialized fields and the same configured salt give the same tag, and any changed field
        /// gives a different one. Any failure is wrapped in a
        /// DorrevioDirectObjectReferenceException, including a missing salt setting, which makes
        /// Encoding.ASCII.GetBytes throw on null.
        /// </summary>
        public string ComputeETag( ConfigurationFile config )
        { 
            using ( ScopeLog scopeLog = new ScopeLog( ) )
            {
                string checksum = string.Empty;
                // The salt comes from site settings, so changing that setting changes every tag,
                // even for configurations that did not change.
                var salt = AppSetting.Settings[ WEBSITE_SETTING.CONFIG_SECURITY_SALT.ToString( ) ];
                try
                {
                    byte[ ] saltBytes = Encoding.ASCII.GetBytes( salt );
                    // Newtonsoft's default settings are used, so the hash input follows the model
                    // classes' properties; adding or renaming a property changes every tag.
                    var jsonConfig = Newtonsoft.Json.JsonConvert.SerializeObject( config );
                    checksum = Hashing.ComputeHash( jsonConfig, "SHA256", saltBytes );
                }
                catch ( System.Exception ex )
                {
                    throw new DataAccessException.DorrevioDirectObjectReferenceException( "Cannot compute the E-Tag for the Configuration File", ex );
                }
                return checksum;
            }
        }

        /// <summary>
        /// Looks the agent up by key and defers to the overload. If the lookup gives null, the
        /// overload treats that as no access.
        /// </summary>
        public ConfigurationFile GetConfigurationFile( string agentKey )
        {
            using ( ScopeLog scopeLog = new ScopeLog( ) )
            {              
                MachineAgent agent = _agentManager.GetMachineAgent( agentKey , false , false, false );  
                return GetConfigurationFile( agent );
            }
        }

        /// <summary>
        /// Access is checked as DISPLAY on the agent entity. A null agent counts as no access, so
        /// both cases end in the logged security exception rather than a null result.
        /// </summary>
        public ConfigurationFile GetConfigurationFile( MachineAgent agent )
        {                    
            bool hasAccess = false;
            if( agent != null )
            {
                hasAccess = _authorizationManager.HasEntityAccess( ENTITY.SM_AGENT , agent.ID , ENTITY_ACCESS_TYPE.DISPLAY );
            }
            if( hasAccess )
            {
                ConfigurationFile retVal = new ConfigurationFile( );

                retVal.UserPreferences = GetUserPreferences( );
                retVal.SystemPreferences = GetSystemPreferences( agent , agent.AgentKey );

                        // The Cloud Files base URL comes from the YAML settings, not from the
                        // login ticket that GetVolumes reads. It can only be set after
                        // GetSystemPreferences, because that method creates the Environment
                        // object.
                        string cloudFilesUrl = YamlConfManager.GetScalarValue( "appSetting" , "CloudFileBaseURL" );

                retVal.SystemPreferences.Environment.CloudFiles = cloudFilesUrl;

                // Without a vault there are no volumes. Backup sets are still listed, but their
                // volume URIs stay unset and Volumes is left unassigned.
                if ( string.IsNullOrEmpty( agent.VaultGuid ) )
                {
                    retVal.BackupConfigurations = GetBackupConfigurations( agent.AgentKey , null );
                }
                else
                {          
                    // GetVolumes returns one entry when it succeeds, so only the first entry is
                    // used. If the list were empty, BackupConfigurations would stay unset.
                    retVal.Volumes = GetVolumes( agent );
                    if ( retVal.Volumes.Count > 0 )
                    {
                        retVal.BackupConfigurations = GetBackupConfigurations( agent.AgentKey , retVal.Volumes[ 0 ] );
                    }
                }

                        return retVal;
            }
            else
            {
                throw DorrevioException.LogException( "Unauthorized attempt to access an agent configuration file." , ERROR_CODE.DATA_ACCESS_SECURITY_VIOLATION , ERROR_SEVERITY.Warn , new DataAccessException.DorrevioDirectObjectReferenceException( ) );
            }
        }

        /// <summary>
        /// Returns false and does nothing when the agent already has a vault id. Otherwise it
        /// returns true only after the volume is verified and the agent record is saved, and it
        /// throws on a missing volume or an unknown region.
        /// </summary>
        public bool CreateVaultIfDoesntExist( MachineAgent agent )
        { 
            using ( ScopeLog scopeLog = new ScopeLog( ) )
            {
                bool retVal = false;
                if( string.IsNullOrEmpty( agent.VaultGuid ))
                { 
                    _agentManager.UpdateBackupDatabase( agent );
                    string storageLocationString = agent.StorageLocation.HasValue ? agent.StorageLocation.Value.ToString(): agent.Datacenter;

                    DorrevioVolumeManager dorrevioVolumeMgr = new DorrevioVolumeManager( storageLocationString ); 
                    // The vault id is read from a fresh copy loaded by ID after
                    // UpdateBackupDatabase, not from the passed object, whose VaultGuid was empty
                    // and is not changed here. Every later update is made to this copy and saved
                    // from it.
                    MachineAgent agentCopy = _agentManager.GetMachineAgent(agent.ID);
                    // A null volume detail is treated as a failed creation, so no provider or
                    // region is recorded for a vault that cannot be seen.
                    var containerMetaData = dorrevioVolumeMgr.GetVolumeDetails(agentCopy.VaultGuid);
                    if (containerMetaData == null)
                    {
                        throw new Exception("Volume creation could not be verified.  Volume creation failed.");
                    }

                    var accountMetaData = dorrevioVolumeMgr.GetCFAccountDetails();

                    agentCopy.StorageProvider = StorageProvider.OPENSTACK;

                    StorageLocation loc;

                    // The account region must parse as a StorageLocation name. If the parsed
                    // region differs from the agent's datacenter, ignoring case, service net is
                    // switched off so GetVolumes builds public-host URIs; a region and datacenter
                    // with the same name keep UseServiceNet as it was.
                    if (Enum.TryParse(accountMetaData.Region, out loc))
                    {
                        agentCopy.StorageLocation = loc;
                        if (!agentCopy.StorageLocation.ToString().Equals(agentCopy.Datacenter, StringComparison.CurrentCultureIgnoreCase))
                        {
                            agentCopy.UseServiceNet = false;
                        }
                    }
                    else
                    {
                        throw new Exception("Couldn't determine region from Cloud Files.");
                    }

                    // The endpoint is saved together with the provider and region in a single
                    // UpdateMachineAgent call.
                    agentCopy.StorageLocationBaseUrl = accountMetaData.EndpointUrl;
                
                    _agentManager.UpdateMachineAgent( agentCopy );

                    retVal = true;
                }

                return retVal;
            }
        }       

        /// <summary>
        /// Fixed defaults for every agent: no cache directory and no bandwidth throttling.
        /// </summary>
        private UserPreferences GetUserPreferences( )
        { 
            UserPreferences userPreferences = new UserPreferences( );
            userPreferences.CacheDirectory = string.Empty;
            userPreferences.ThrottleBandwidth = false;

            return userPreferences;
        }

        /// <summary>
        /// The key drives every per-agent setting read below, while the agent object supplies the
        /// datacenter and the host-server id.
        /// </summary>
        private SystemPreferences GetSystemPreferences( MachineAgent ma , string agentKey )
        {
            SystemPreferences sysPrefs = new SystemPreferences( );

            var serversClient = new OpenStackServers( LoginTicketDataAccess.GetCurrent( ).GetOpenStackServersBaseUrl( ma.Datacenter ).PublicURL );

            // Rate limits are set only when HostServerId is present; otherwise RateLimit stays
            // null.
            if( !string.IsNullOrEmpty( ma.HostServerId ) )
            {
                int interfaceSpeedGbpsRX = 1;
                sysPrefs.RateLimit = new RateLimit( );
                int bandwidthThrottle = 85;
                int MbConversion = 1024 * 1024;
                int interfaceThroughputBandwidthPercentage = 20;
                // All values are ints, so each division truncates: 1 * 1048576 * 85 / 100 =
                // 891289, then 20 * 891289 = 17825780, and / 1024 = 17407 for both RX and TX. The
                // product is formed before dividing, so a speed of 25 would overflow int (25 *
                // 89128960 exceeds int.MaxValue), while 24 still fits.
                sysPrefs.RateLimit.RX = ( interfaceThroughputBandwidthPercentage * ( interfaceSpeedGbpsRX * MbConversion * bandwidthThrottle / 100 ) ) / 1024;
                sysPrefs.RateLimit.TX = sysPrefs.RateLimit.RX;
            }

            sysPrefs.AutoUpdate = new AutoUpdate( );
            sysPrefs.AutoUpdate.Enabled = false;
            sysPrefs.AutoUpdate.LatestVersion = "v1.0";

            sysPrefs.Environment = new EnvironmentSettings( );
            // Minimum disk space and logging level are read per agent key; the level is sent as
            // its enum name.
            sysPrefs.Environment.MinimumDiskSpaceMb = _configurationDB.GetAgentMinimumDiskSpace(agentKey);

            sysPrefs.Logging = new Logging( );
            sysPrefs.Logging.Level = _configurationDB.GetAgentLoggingLevel( agentKey ).TheLoggingLevel.ToString( );

            // The channel is built as "/scope/channel" from the agent's RSE scope, so scope a with
            // channel b gives "/a/b".
            RSEScope scope = RSEDataAccess.GetScope( agentKey );

            sysPrefs.Rse = new Rse( );
            sysPrefs.Rse.HostName = scope.Host;
            sysPrefs.Rse.Channel = string.Format( "/{0}/{1}" , scope.Scope , scope.Channel );

            // The four timing groups are global settings, read fresh on each call rather than per
            // agent.
            PollingInterval pi = _configurationDB.GetPollingIntervalSettings( );
            PollingTimeout pt = _configurationDB.GetPollingTimeoutSettings( );
            HeartbeatInterval hi = _configurationDB.GetHeartbeatIntervalSettings( );
            HeartbeatTimeout ht = _configurationDB.GetHeartbeatTimeoutSettings( );

            //Validate the race condition -- stob# 7782
            if( ht.Active < pt.Active )
            {
                // The swap keeps the heartbeat timeout's Active value at least as large as the
                // polling timeout's. With polling 60 and heartbeat 30, polling becomes 30 and
                // heartbeat 60. Only Active is compared and swapped; Idle and Realtime are sent as
                // stored.
                int temp = pt.Active;
                pt.Active = ht.Active;
                ht.Active = temp;
            }

            // Each timing group copies its three values one to one: Idle, Active and Realtime into
            // Idle, Active and RealTime.
            sysPrefs.Rse.Polling = new EventPolling( );
            sysPrefs.Rse.Polling.Interval = new Interval( );
            sysPrefs.Rse.Polling.Interval.Idle = pi.Idle;
            sysPrefs.Rse.Polling.Interval.Active = pi.Active;
            sysPrefs.Rse.Polling.Interval.RealTime = pi.Realtime;

            sysPrefs.Rse.Polling.Timeout = new TimeOut( );
            sysPrefs.Rse.Polling.Timeout.Idle = pt.Idle;
            sysPrefs.Rse.Polling.Timeout.Active = pt.Active;
            sysPrefs.Rse.Polling.Timeout.RealTime = pt.Realtime;

            sysPrefs.Rse.Heartbeat = new Heartbeat( );
            sysPrefs.Rse.Heartbeat.Interval = new Interval( );
            sysPrefs.Rse.Heartbeat.Interval.Idle = hi.Idle;
            sysPrefs.Rse.Heartbeat.Interval.Active = hi.Active;
            sysPrefs.Rse.Heartbeat.Interval.RealTime = hi.Realtime;

            sysPrefs.Rse.Heartbeat.Timeout = new TimeOut( );
            sysPrefs.Rse.Heartbeat.Timeout.Idle = ht.Idle;
            sysPrefs.Rse.Heartbeat.Timeout.Active = ht.Active;
            sysPrefs.Rse.Heartbeat.Timeout.RealTime = ht.Realtime;

            sysPrefs.BackupControls = new BackupControls( );
            // The VSS setting is converted to an integer for the file, whatever type DorrevioUtil
            // returns.
            sysPrefs.BackupControls.DisableVss = Convert.ToInt32( DorrevioUtil.GetVssSetting( ) );

            return sysPrefs;
        }

        /// <summary>
        /// Static, so it can be called without an instance. It combines the datacenter with the
        /// data-service base URL setting through DorrevioUtil.SplitUri.
        /// </summary>
        public static Uri GetDataServicesDomainUri( string datacenter )
        {
            return DorrevioUtil.SplitUri( datacenter, AppSetting.Settings[ WEBSITE_SETTING.CLOUD_FILE_DATA_SERVICE_BASE_URL.ToString( ) ] );
        }

        /// <summary>
        /// Passes the agent's own service-net and failover flags.
        /// </summary>
        internal List<VolumeConfiguration> GetVolumes( MachineAgent agent )
        {             
            return GetVolumes( agent , agent.UseServiceNet , agent.UseFailoverUri );
        }

        internal List<VolumeConfiguration> GetVolumes( MachineAgent agent , bool useServiceNet , bool useFailoverUri )
        {
            string storageLocationString = agent.StorageLocation.HasValue ? agent.StorageLocation.Value.ToString( ) : agent.Datacenter;

            List<VolumeConfiguration> retVal = new List<VolumeConfiguration>( );
            string protocol = "dorrevio";
            string ciosnetPrefix = "snet-";
            string failoverUri = string.Empty;

            // The storage URL is read before the try, so a failure here is not turned into the
            // security exception below.
            string storageUrl = LoginTicketManager.GetActiveLoginTicket( ).GetCloudFilesStorageUrl( storageLocationString ).PublicURL;
            
            try
            {              
                string dataServiceUrl = GetDataServicesDomainUri( storageLocationString ).ToString( );
                // A stored container name takes precedence; otherwise AgentManager derives the
                // name from the vault GUID.
                string containerName = string.IsNullOrEmpty( agent.ContainerName ) ? AgentManager.GetCFVolumeName( agent.VaultGuid ) : agent.ContainerName;
            
                Uri storageUri = new Uri( storageUrl );
                string hostname = storageUri.GetComponents( UriComponents.Host , UriFormat.UriEscaped );
                // GetComponents with UriComponents.Path returns the path without its leading
                // slash, which is why the format string adds one.
                string account  = storageUri.GetComponents( UriComponents.Path , UriFormat.UriEscaped );
                
                if( useServiceNet == true )
                {                   
                    if( useFailoverUri )
                    {
                        // The failover URI is built before the host is prefixed, so it keeps the
                        // public host.
                        failoverUri = string.Format( "{0}://{1}/{2}/{3}" , protocol , hostname , account , containerName );    
                    }

                    hostname = ciosnetPrefix + hostname;
                    dataServiceUrl = string.Empty;
                }

                string volumeUri = string.Format( "{0}://{1}/{2}/{3}" , protocol , hostname , account , containerName );    
                
                VolumeConfiguration vConfig = new VolumeConfiguration( );
                vConfig.DataServicesDomain = dataServiceUrl;
                vConfig.Uri = volumeUri;
                vConfig.EncryptionEnabled = agent.IsEncrypted;
                // Password and network drives are sent empty; the encryption flag and vault id
                // come from the agent.
                vConfig.Password = string.Empty;
                vConfig.NetworkDrives = string.Empty;
                vConfig.BackupVaultId = agent.VaultGuid;
                vConfig.FailoverUri = failoverUri;
                
                retVal.Add( vConfig );
            }
            catch ( DorrevioException )
            {
                // Only DorrevioException is mapped to the logged security violation. Other
                // exceptions, such as a UriFormatException from a malformed storage URL, pass
                // through unchanged.
                throw DorrevioException.LogException( "Unauthorized attempt to access Cloud Files." , ERROR_CODE.DATA_ACCESS_SECURITY_VIOLATION , ERROR_SEVERITY.Warn , new DataAccessException.DorrevioDirectObjectReferenceException( ) );
            }
         
            return retVal;
        }
               
        /// <summary>
        /// Builds one block per backup-set id stored for the agent key, in the order the ids are
        /// returned. When volume is null, the volume URIs stay unset.
        /// </summary>
        private List<BackupConfigurationBlock> GetBackupConfigurations( string agentKey , VolumeConfiguration volume )
        {
            List<BackupConfigurationBlock> backupBlocksConfigFile = new List<BackupConfigurationBlock>( );

            List<int> backupConfigIds = _backupDB.GetBackupConfigurationIdsForConfigFile( agentKey );

            foreach ( int bcId in backupConfigIds )
            {
                BackupConfigurationDetails backupConfig = _backupConfigDataAccess.GetBackupConfiguration( bcId );

                BackupConfigurationBlock bcBlock = new BackupConfigurationBlock( );

                bcBlock.Id = backupConfig.Config.ID;

                if( volume != null )
                {
                    bcBlock.VolumeUri = volume.Uri;
                    bcBlock.VolumeFailoverUri = volume.FailoverUri;
                }

                bcBlock.Name = backupConfig.Config.BackupConfigurationName;
                bcBlock.IsEnabled = backupConfig.Config.IsActive;
                bcBlock.DaysToKeepOldFileVersions = backupConfig.Config.NumVersionRetenDays;
                // Zero retention days means old versions are kept indefinitely; the day count is
                // still sent as 0.
                bcBlock.KeepOldFileVersionsIndefinitely = backupConfig.Config.NumVersionRetenDays == 0;
                bcBlock.BackupPrescript = backupConfig.Config.PrescriptFilename;
                bcBlock.BackupPostscript = backupConfig.Config.PostscriptFilename; 

                bcBlock.Inclusions = backupConfig.Inclusions.Select(x => (FileItem)x).ToList();
                bcBlock.Exclusions = backupConfig.Exclusions.Select(x => (FileItem)x).ToList();

                // A set with no inclusions is sent disabled, whatever its active flag says.
                if ( bcBlock.Inclusions.Count == 0 )
                {
                    bcBlock.IsEnabled = false;
                }

                BackupConfigurationScheduleBlock bcsBlock = new BackupConfigurationScheduleBlock( );

                if ( backupConfig.Schedule != null )
                {
                    bcsBlock.Frequency = backupConfig.Schedule.Frequency.ToString( );

                    if ( backupConfig.Schedule.DayOfWeek.HasValue ) bcsBlock.DayOfWeek = backupConfig.Schedule.DayOfWeek.ToString( );
                    if ( !string.IsNullOrEmpty( backupConfig.Schedule.TimeOfDay ) ) bcsBlock.TimeOfDay = backupConfig.Schedule.TimeOfDay;
                    if ( backupConfig.Schedule.HourInterval.HasValue ) bcsBlock.HourlyInterval = Convert.ToInt32( backupConfig.Schedule.HourInterval );

                    bcsBlock.InitialScheduledTime = backupConfig.Schedule.InitialScheduledTime.ToString("yyyy-MM-dd HH:mm");
                    bcsBlock.TimeZoneId           = backupConfig.Schedule.TimeZoneId;
                    bcsBlock.TimeZoneOffset       = TimeZoneInfo.FindSystemTimeZoneById( backupConfig.Schedule.TimeZoneId ).BaseUtcOffset.TotalHours.ToString( );

                    // Schedules are computed from the current UTC time, so the blocks sent change
                    // once a transition passes. A set without a schedule gets no Schedules.
                    bcBlock.Schedules = GetDaylightSchedules( backupConfig.Schedule );
                }

                backupBlocksConfigFile.Add( bcBlock );
            }

            // The agent is fetched again by key after the loop. For a disabled or deleted agent
            // every block is turned off, overriding per-set active flags.
            MachineAgent agent = _agentManager.GetMachineAgent( agentKey , false , false, false );

            if ( agent.IsDisabled || agent.IsDeleted )
            {
                foreach ( BackupConfigurationBlock bcb in backupBlocksConfigFile )
                {
                    bcb.IsEnabled = false;
                }
            }

            return backupBlocksConfigFile;
        }

        /// <summary>
        /// Keeps the adjustment rules whose start and end calendar years include year. With none it
        /// returns null, and with one it copies that rule. With two or more, only the first two
        /// count: the merged rule takes its start date and daylight start from the second, and its
        /// end date, daylight end and both deltas from the first.
        /// </summary>
        private static TimeZoneAdjustmentRule GetAdjustment( TimeZoneInfo.AdjustmentRule[] adjustments , int year )
        {
            List<TimeZoneInfo.AdjustmentRule> rules = new List<TimeZoneInfo.AdjustmentRule>( );
            TimeZoneAdjustmentRule foundRule = new TimeZoneAdjustmentRule( );
            foreach ( TimeZoneInfo.AdjustmentRule adjustment in adjustments )
            {
                if( adjustment.DateStart.Year <= year && adjustment.DateEnd.Year >= year)
                    rules.Add( adjustment );
            }

            switch ( rules.Count( ) )
            {
                case 0:
                    return null;
                case 1:
                    foundRule.DateStart = rules[0].DateStart;
                    foundRule.DateEnd = rules[ 0 ].DateEnd;
                    foundRule.DaylightTransitionStart = rules[ 0 ].DaylightTransitionStart;
                    foundRule.DaylightTransitionEnd = rules[ 0 ].DaylightTransitionEnd;
                    foundRule.DaylightDelta = rules [0].DaylightDelta;
                    foundRule.BaseUtcOffsetDelta = rules [0].BaseUtcOffsetDelta;                    
                    return foundRule;
            }

            TimeZoneInfo.AdjustmentRule adjStart = rules[ 0 ];
            TimeZoneInfo.AdjustmentRule adjStop = rules[ 1 ];
           
            foundRule.DateStart = adjStop.DateStart;
            foundRule.DateEnd = adjStart.DateEnd;
            foundRule.DaylightTransitionStart = adjStop.DaylightTransitionStart;
            foundRule.DaylightTransitionEnd = adjStart.DaylightTransitionEnd;
            foundRule.DaylightDelta = adjStart.DaylightDelta;
            foundRule.BaseUtcOffsetDelta = adjStart.BaseUtcOffsetDelta;  
            return foundRule;
        }

        /// <summary>
        /// Turns a floating rule (week N of the month, plus a weekday) into a local date and time.
        /// week is the first day of the Nth seven-day slot (1, 8, 15, 22 or 29), and the weekday
        /// gap from that day is added. For a month starting on Wednesday (3), Sunday (0) in week 2
        /// gives 8 + (7 - 3 + 0) = 12. Week 5 in a 31-day month starting Wednesday gives 29 + 4 =
        /// 33, over 31, so 26 is used.
        /// </summary>
        private DateTime GetTransitionTime( TimeZoneInfo.TransitionTime transitionTime , int year , TimeZoneInfo timeZoneInfo )
        {
            Transition transition = new Transition( );
            // The weekday of the first of the month comes from the current culture's calendar.
            Calendar calendar = CultureInfo.CurrentCulture.Calendar;
            int week = ( transitionTime.Week * 7 ) - 6;
            int targetDayOfWeek = ( int )calendar.GetDayOfWeek( new DateTime( year , transitionTime.Month , 1 ) );
            int result;
            int requiredDay = ( int )transitionTime.DayOfWeek;
            if ( requiredDay >= targetDayOfWeek )
                result = ( week + ( ( requiredDay ) - targetDayOfWeek ) );
            else
                result = ( week + ( 7 - targetDayOfWeek + requiredDay ) );

            if ( result > calendar.GetDaysInMonth( year , transitionTime.Month ) )
                result = ( result - 7 );

            int adjustSkippableHour = 0;
            DateTime dt = new DateTime( year , transitionTime.Month , result , transitionTime.TimeOfDay.Hour , transitionTime.TimeOfDay.Minute , 0 );
            // When the rule's local time falls in the hour the zone skips, one hour is taken off
            // the returned time, which may fall on the previous day.
            if ( timeZoneInfo.IsInvalidTime( dt ) )
            {
                adjustSkippableHour = -1;
            }
                        
            return dt.AddHours( adjustSkippableHour );
        }

        /// <summary>
        /// Returns null when no adjustment rule covers the year, which means no daylight saving
        /// that year. Otherwise StartDate is the daylight start in year, EndDate is the following
        /// daylight end, and Offset is the daylight delta in hours (1 for a one-hour shift).
        /// Fixed-date rules use the rule's month and day directly; floating rules go through
        /// GetTransitionTime.
        /// </summary>
        private Transition GetTransition( int year , string timeZoneId )
        {
            int baseYear = year;
            DateTimeFormatInfo DTFInfo = CultureInfo.CurrentCulture.DateTimeFormat;
            TimeZoneInfo tzInfo = TimeZoneInfo.FindSystemTimeZoneById( timeZoneId );

            var testRule = tzInfo.GetAdjustmentRules( );

            TimeZoneAdjustmentRule adjustment = GetAdjustment( tzInfo.GetAdjustmentRules( ) , year );
            Transition transition = null;

            if ( adjustment != null )
            {
                transition = new Transition( );
                TimeZoneInfo.TransitionTime transitionTime = adjustment.DaylightTransitionStart;
                transition.StartDate = transitionTime.IsFixedDateRule ? new DateTime( year , transitionTime.Month , transitionTime.Day , transitionTime.TimeOfDay.Hour , transitionTime.TimeOfDay.Minute , 0 ) : GetTransitionTime( transitionTime , year , tzInfo );
                transition.Offset = adjustment.DaylightDelta.TotalHours;
                transition.TimeZoneName = tzInfo.IsDaylightSavingTime( transition.StartDate ) ? tzInfo.DaylightName : tzInfo.StandardName;

                // When the end month comes before the start month, daylight time spans the new
                // year, so the end is taken from the next year. A start in month 10 and an end in
                // month 4 of year Y gives an end in month 4 of Y+1.
                if ( adjustment.DaylightTransitionEnd.Month < transition.StartDate.Month )
                    baseYear = baseYear + 1;

                // The rule for baseYear is looked up again, so the end can come from a different
                // rule than the start.
                TimeZoneInfo.TransitionTime nextTransitionTime = GetAdjustment( tzInfo.GetAdjustmentRules( ) , baseYear ).DaylightTransitionEnd;
                transition.EndDate = nextTransitionTime.IsFixedDateRule ? new DateTime( baseYear , nextTransitionTime.Month , nextTransitionTime.Day , nextTransitionTime.TimeOfDay.Hour , nextTransitionTime.TimeOfDay.Minute , 0 ) : GetTransitionTime( nextTransitionTime , baseYear , tzInfo );
            }
            return transition;
        }

        /// <summary>
        /// Generates a list of daylight savings schedules that fall within 3 years of the current date
        /// </summary>
        public List<BackupConfigurationAgentScheduleBlock> GetDaylightSchedules( BackupConfigurationSchedule backupConfigurationSchedule )
        {
            // The current UTC time is the reference point.
            return GetDaylightSchedules( backupConfigurationSchedule , DateTime.UtcNow );
        }
        
        /// <summary>
        /// Returns the schedule block that is active at the given UTC time, or null if none is
        /// </summary>
        public BackupConfigurationAgentScheduleBlock GetActiveBackupSchedule(BackupConfigurationSchedule backupConfigurationSchedule, DateTime UTCDateTime)
        {
            BackupConfigurationAgentScheduleBlock retVal = null;
            List<BackupConfigurationAgentScheduleBlock> filteredschedules = GetDaylightSchedules(backupConfigurationSchedule, UTCDateTime);

            // Start and End are parsed back with DateTime.Parse under the current culture. Both
            // bounds are inclusive, so at an instant that is one block's End and the next block's
            // Start, the block earlier in the list wins.
            retVal = filteredschedules.FirstOrDefault(p => DateTime.Parse(p.Start) <= UTCDateTime && DateTime.Parse(p.End) >= UTCDateTime);

            return retVal;
        }

        /// <summary>
        /// Generates a list of daylight savings schedules that fall within 3 years of the current date
        /// </summary>
        public List<BackupConfigurationAgentScheduleBlock> GetDaylightSchedules( BackupConfigurationSchedule backupConfigurationSchedule , DateTime CurrentUTCDateTime )
        {
            List<BackupConfigurationAgentScheduleBlock> schedules = new List<BackupConfigurationAgentScheduleBlock>( );
            string timestampFormat = "yyyy-MM-dd HH:mm";
            string timeFormat = "HH:mm";

            // The outer range runs from the first day of the year three years before the reference
            // year to the first day of the year three years after, so year Y gives Y-3 to Y+3. It
            // is used only for continuous schedules and for zones without daylight saving.
            string agentScheduleStartTimestamp = new DateTime(CurrentUTCDateTime.AddYears(-3).Year, 1, 1, 0, 0, 0).ToString(timestampFormat, CultureInfo.InvariantCulture);
            string agentScheduleEndTimestamp = new DateTime(CurrentUTCDateTime.AddYears(3).Year, 1, 1, 0, 0, 0).ToString(timestampFormat, CultureInfo.InvariantCulture);
            TimeZoneInfo schedulerTimezone = TimeZoneInfo.FindSystemTimeZoneById(backupConfigurationSchedule.TimeZoneId);

            // Continuous schedules send no time of day or weekday, so one block at the standard
            // offset covers the whole range.
            if (backupConfigurationSchedule.Frequency == ScheduleFrequency.CONTINUOUS || backupConfigurationSchedule.Frequency == ScheduleFrequency.CONTINUOUS_AUTO_PAUSE)
            {
                schedules.Add(new BackupConfigurationAgentScheduleBlock()
                {
                    Start = agentScheduleStartTimestamp,
                    End = agentScheduleEndTimestamp,
                    InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(timestampFormat),
                    Frequency = backupConfigurationSchedule.Frequency.ToString(),
                    DayOfWeek = null,
                    TimeOfDay = null,
                    HourlyInterval = backupConfigurationSchedule.HourInterval.GetValueOrDefault(),
                    IsDST = false,
                    Offset = schedulerTimezone.BaseUtcOffset.TotalHours 
                });
                return schedules;
            }
            else
            {
                // Only this value's time of day and weekday are used later; DateTime.Parse reads
                // TimeOfDay under the current culture.
                DateTime InitalScheduleDateTime = DateTime.Parse("2012-05-15 " + backupConfigurationSchedule.TimeOfDay); //Arbitrary start date in the past, each schedule increments from here
                
                if(backupConfigurationSchedule.Frequency == ScheduleFrequency.WEEKLY)
                {
                    // For weekly schedules the date moves forward to the configured weekday, so
                    // the shifted times below carry the right weekday.
                    while(backupConfigurationSchedule.DayOfWeek.HasValue && InitalScheduleDateTime.DayOfWeek != backupConfigurationSchedule.DayOfWeek)
                    {
                        InitalScheduleDateTime = InitalScheduleDateTime.AddDays(1);
                    }
                }
                
                // The reference UTC time is converted to the schedule's zone, and the year of that
                // local time chooses which transitions are computed.
                DateTime SchedulerLocalDateTime = TimeZoneInfo.ConvertTimeFromUtc( CurrentUTCDateTime, schedulerTimezone );

                Transition currentTransition     = GetTransition( SchedulerLocalDateTime.Year , schedulerTimezone.Id );
                Transition nextYearTransition    = GetTransition( SchedulerLocalDateTime.Year + 1 , schedulerTimezone.Id );

                // A null transition means the zone has no daylight rule this year; the
                // single-block branch at the end handles that case.
                if ( currentTransition != null )
                {
                    double baseSchedulerTimezoneOffset = schedulerTimezone.BaseUtcOffset.TotalHours;
                    // The daylight offset is the base offset plus the transition delta, for
                    // example -5 + 1 = -4.
                    double adjustedSchedulerTimeZoneOffset = schedulerTimezone.BaseUtcOffset.TotalHours + currentTransition.Offset;

                    DateTime adjustedMorningSchedule;
                    DateTime adjustedEveningSchedule;

                    BackupConfigurationAgentScheduleBlock daylightSchedule = new BackupConfigurationAgentScheduleBlock();
                    BackupConfigurationAgentScheduleBlock standardSchedule = new BackupConfigurationAgentScheduleBlock( );

                    int transitionYear = SchedulerLocalDateTime.Year;
                    
                    //checking the current date to see if it is within the daylight schedule of the calculated transition
                    if ( TimeZoneInfo.ConvertTimeToUtc(currentTransition.EndDate, schedulerTimezone) < CurrentUTCDateTime)
                    {
                        //if not, then checking to see if we are within six months of next transition
                        transitionYear++;
                        // Daylight time for this year has already ended in UTC, so both
                        // transitions move one year forward.
                        currentTransition = GetTransition(transitionYear, schedulerTimezone.Id);
                        nextYearTransition = GetTransition(transitionYear + 1, schedulerTimezone.Id);
                    }
                    else
                    {
                        // When the zone is in daylight time but this year's start is still ahead,
                        // the daylight period began in the previous year, as in zones whose
                        // daylight time spans the new year. Both transitions therefore move one
                        // year back.
                        if (schedulerTimezone.IsDaylightSavingTime(SchedulerLocalDateTime) && TimeZoneInfo.ConvertTimeToUtc(currentTransition.StartDate.AddSeconds(-1), schedulerTimezone) > CurrentUTCDateTime)
                        {
                            transitionYear--;
                            currentTransition = GetTransition(transitionYear, schedulerTimezone.Id);
                            nextYearTransition = GetTransition(transitionYear + 1, schedulerTimezone.Id);
                        }
                    }

                    // Two versions of the configured time are made, Offset hours apart, depending
                    // on whether InitialScheduledTime fell in daylight time. With 02:00 and Offset
                    // 1, a standard-time initial schedule gives morning 02:00 and evening 01:00; a
                    // daylight one gives morning 03:00 and evening 02:00.
                    if (schedulerTimezone.IsDaylightSavingTime(backupConfigurationSchedule.InitialScheduledTime))
                    {
                        adjustedMorningSchedule = InitalScheduleDateTime.AddHours(currentTransition.Offset);
                        adjustedEveningSchedule = InitalScheduleDateTime;
                    }
                    else
                    {
                        adjustedMorningSchedule = InitalScheduleDateTime;
                        adjustedEveningSchedule = InitalScheduleDateTime.AddHours(-1 * currentTransition.Offset);
                    }                    

                    //building a schedule for the first daylight savings schedule 
                    if (schedulerTimezone.IsDaylightSavingTime(SchedulerLocalDateTime))
                    {
                        //now; currently in daylight
                        daylightSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(currentTransition.StartDate.AddSeconds(-1), schedulerTimezone).AddSeconds(1).ToString(timestampFormat, CultureInfo.InvariantCulture);//Mar 11
                        // Now in daylight time: the first block runs from this daylight start to
                        // its end, with IsDST true and the evening time. The second runs from that
                        // end to next year's daylight start, with the morning time. Weekdays come
                        // from the shifted times, so a weekly Monday 00:30 moved back an hour
                        // becomes Sunday 23:30.
                        daylightSchedule.End = TimeZoneInfo.ConvertTimeToUtc(currentTransition.EndDate, schedulerTimezone).ToString(timestampFormat, CultureInfo.InvariantCulture);//Nov 4
                        standardSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(currentTransition.EndDate, schedulerTimezone).ToString(timestampFormat, CultureInfo.InvariantCulture); //Nov 4
                        // The start is converted one second early and the second is added back,
                        // which keeps the conversion on the standard side of the boundary;
                        // ConvertTimeToUtc rejects a local time inside the skipped hour.
                        standardSchedule.End = TimeZoneInfo.ConvertTimeToUtc(nextYearTransition.StartDate.AddSeconds(-1), schedulerTimezone).AddSeconds (1).ToString(timestampFormat, CultureInfo.InvariantCulture); //Mar 11 next year

                        // Daily schedules send no weekday.
                        daylightSchedule.DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : adjustedEveningSchedule.ToString("dddd", CultureInfo.InvariantCulture);
                        standardSchedule.DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : adjustedMorningSchedule.ToString("dddd", CultureInfo.InvariantCulture);
                        
                        daylightSchedule.TimeOfDay = adjustedEveningSchedule.ToString(timeFormat);
                        standardSchedule.TimeOfDay = adjustedMorningSchedule.ToString(timeFormat);

                        daylightSchedule.IsDST = true;
                        standardSchedule.IsDST = false;

                        daylightSchedule.Offset = adjustedSchedulerTimeZoneOffset;
                        standardSchedule.Offset = baseSchedulerTimezoneOffset;
                    }
                    //build a schedule for the first standard savings schedule
                    else if (currentTransition.EndDate < SchedulerLocalDateTime)
                    {
                        //Now; currenctly standard
                        daylightSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(currentTransition.EndDate, schedulerTimezone).ToString(timestampFormat, CultureInfo.InvariantCulture);//Nov 4
                        // Standard time after this year's daylight period: the block held in
                        // daylightSchedule covers now until next year's daylight start, with IsDST
                        // false and the morning time. standardSchedule covers next year's daylight
                        // period, with IsDST true and the evening time.
                        daylightSchedule.End = TimeZoneInfo.ConvertTimeToUtc(nextYearTransition.StartDate.AddSeconds(-1), schedulerTimezone).AddSeconds(1).ToString(timestampFormat, CultureInfo.InvariantCulture); //Mar 11 next year
                        standardSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(nextYearTransition.StartDate.AddSeconds(-1), schedulerTimezone).AddSeconds(1).ToString(timestampFormat, CultureInfo.InvariantCulture); //Mar 11 next year
                        standardSchedule.End = TimeZoneInfo.ConvertTimeToUtc(nextYearTransition.EndDate, schedulerTimezone).ToString(timestampFormat, CultureInfo.InvariantCulture); //Nov 3 next year

                        daylightSchedule.DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : adjustedMorningSchedule.ToString("dddd", CultureInfo.InvariantCulture);
                        standardSchedule.DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : adjustedEveningSchedule.ToString("dddd", CultureInfo.InvariantCulture);
                        
                        daylightSchedule.TimeOfDay = adjustedMorningSchedule.ToString(timeFormat);
                        standardSchedule.TimeOfDay = adjustedEveningSchedule.ToString(timeFormat);

                        daylightSchedule.IsDST = false;
                        standardSchedule.IsDST = true;

                        daylightSchedule.Offset = baseSchedulerTimezoneOffset;
                        standardSchedule.Offset = adjustedSchedulerTimeZoneOffset;
                    }
                    else//Now; before the transition, currently standard
                    {
                        // Standard time before this year's daylight start: the first block runs
                        // from last year's daylight end to this year's start, and the second
                        // covers this year's daylight period. This case needs a third lookup, for
                        // the previous year.
                        Transition prevYearTransition = GetTransition(transitionYear - 1, schedulerTimezone.Id);

                        daylightSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(prevYearTransition.EndDate, schedulerTimezone).ToString(timestampFormat, CultureInfo.InvariantCulture); //Nov 6; 2012 (last years transition)
                        daylightSchedule.End = TimeZoneInfo.ConvertTimeToUtc(currentTransition.StartDate.AddSeconds(-1), schedulerTimezone).AddSeconds(1).ToString(timestampFormat, CultureInfo.InvariantCulture);//Mar 11 2013 this years spring start
                        standardSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(currentTransition.StartDate.AddSeconds(-1), schedulerTimezone).AddSeconds(1).ToString(timestampFormat, CultureInfo.InvariantCulture);//Mar 11 2013 this years spring start
                        standardSchedule.End = TimeZoneInfo.ConvertTimeToUtc(currentTransition.EndDate, schedulerTimezone).ToString(timestampFormat, CultureInfo.InvariantCulture);//Nov 6 2013 this years fall end
                        
                        daylightSchedule.DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : adjustedMorningSchedule.ToString("dddd", CultureInfo.InvariantCulture);
                        standardSchedule.DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : adjustedEveningSchedule.ToString("dddd", CultureInfo.InvariantCulture);
                        
                        daylightSchedule.TimeOfDay = adjustedMorningSchedule.ToString(timeFormat);
                        standardSchedule.TimeOfDay = adjustedEveningSchedule.ToString(timeFormat);

                        daylightSchedule.IsDST = false;
                        standardSchedule.IsDST = true;

                        daylightSchedule.Offset = baseSchedulerTimezoneOffset;
                        standardSchedule.Offset = adjustedSchedulerTimeZoneOffset;
                    }

                    // Interval, frequency and initial time are the same on both blocks; a missing
                    // hour interval is sent as 0.
                    daylightSchedule.HourlyInterval = backupConfigurationSchedule.HourInterval.GetValueOrDefault( );
                    standardSchedule.HourlyInterval = daylightSchedule.HourlyInterval;

                    daylightSchedule.Frequency = backupConfigurationSchedule.Frequency.ToString();
                    standardSchedule.Frequency = daylightSchedule.Frequency;
                    
                    daylightSchedule.InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(timestampFormat, CultureInfo.InvariantCulture);
                    standardSchedule.InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(timestampFormat, CultureInfo.InvariantCulture);

                    // In each branch the first block added is the period meant to contain the
                    // reference time, and the second is the period after it.
                    schedules.Add( daylightSchedule );
                    schedules.Add( standardSchedule );       
                }
                else
                {                       
                    // A zone without daylight saving gets one block over the whole six-year range
                    // at its base offset. TimeOfDay is normalized to HH:mm, and the weekday comes
                    // from the weekday-aligned anchor value.
                    schedules.Add(new BackupConfigurationAgentScheduleBlock()
                    {
                        Start = agentScheduleStartTimestamp,
                        End = agentScheduleEndTimestamp,
                        InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(timestampFormat, CultureInfo.InvariantCulture),
                        Frequency = backupConfigurationSchedule.Frequency.ToString(),
                        DayOfWeek = backupConfigurationSchedule.Frequency == ScheduleFrequency.DAILY ? null : InitalScheduleDateTime.ToString("dddd", CultureInfo.InvariantCulture),
                        TimeOfDay = InitalScheduleDateTime.ToString("HH:mm"),
                        HourlyInterval = backupConfigurationSchedule.HourInterval.GetValueOrDefault(),
                        IsDST = false,
                        Offset = schedulerTimezone.BaseUtcOffset.TotalHours
                    });
                }
            }
            return schedules;
        }
    }
}

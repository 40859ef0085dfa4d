using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccessException;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Core.Security.LoginTicket;
using System.Threading;

namespace Dorrevio.Net.Managers.Configuration
{
    public class ConfigurationManager
    {
        #region members...
        //data access
        ConfigurationDataAccess _configurationDB = new ConfigurationDataAccess();
        BackupDataAccess _backupDB = new BackupDataAccess();

        IBackupConfigurationDataAccess _backupConfigDataAccess = new BackupConfigurationDataAccess();

        //managers
        readonly IAuthorizationManager _authorizationManager;
        readonly IAgentManager _agentManager;

        #endregion

        #region constructors...
        public ConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _agentManager = new AgentManager(new MachineAgentDataAccess(), new AuthorizationManager(new AuthorizationDataAccess()));
            _authorizationManager = authorizationManager;
        }
        #endregion

        #region methods...

        #region SetLoggingLevel
        public void SetLoggingLevel(AgentLoggingLevel all)
        {
            _configurationDB.SetAgentLoggingLevel(all);
        }
        #endregion


        #region GetLoggingLevel
        public AgentLoggingLevel GetLoggingLevel(string agentKey)
        {
            using (var scope = new ScopeLog())
            {
                return _configurationDB.GetAgentLoggingLevel(agentKey);
            }
        }
        #endregion

        #region ComputeETag
        /// <summary>
        /// The ETag is a keyed SHA256 over the JSON serialization of the whole file. Any change to
        /// property order or serialization settings changes every ETag. A missing hash key setting
        /// makes GetBytes throw, which is wrapped here.
        /// </summary>
        public string ComputeETag(ConfigurationFile config)
        {
            using (var scope = new ScopeLog())
            {
                string _eTag = string.Empty;
                string key = AppSetting.Settings[WEBSITE_SETTING.HASH_KEY.ToString()];

                try
                {
                    byte[] _key = Encoding.ASCII.GetBytes(key);
                    // will be 64 characters long (SHA256)
                    _eTag = Hashing.ComputeHash(JsonConvert.SerializeObject(config), "SHA256", _key);
                }
                catch (Exception ex)
                {
                    // Provide exception details to the specified event handler.
                    throw new DorrevioDirectObjectReferenceException("Cannot compute the E-Tag for the Configuration File", ex);
                }

                return _eTag;
            }
        }
        #endregion

        #region GetConfigurationFile
        /// <summary>
        /// Returns the configuration information for the agent
        /// </summary>
        /// <param name="agentKey">The Agent key (PK) in the DB</param>
        /// <returns></returns>
        public ConfigurationFile GetConfigurationFile(string agentKey)
        {
            using (var scope = new ScopeLog())
            {

                MachineAgent _agent = this._agentManager.GetMachineAgent(agentKey, false, false, false);

                return this.GetConfigurationFile(_agent);
            }
        }

        /// <summary>
        /// Returns the configuration information for the agent
        /// </summary>
        /// <param name="agent">The Agent key (PK) in the DB</param>
        /// <returns></returns>
        public ConfigurationFile GetConfigurationFile(MachineAgent agent)
        {
            bool isAgentAuthorized = false;

            if (agent != null)
            {
                //Currently use the same means as the rest api to access an agent
                isAgentAuthorized = _authorizationManager.HasEntityAccess(
                ENTITY.MACHINE_AGENT, agent.ID, ENTITY_ACCESS_TYPE.DELETE);
            }

            if (isAgentAuthorized)
            {
                ConfigurationFile _conf = new ConfigurationFile();

                //#1 user prefs is a "no-op" since the destination is the cloud, not a local disk
                _conf.UserPreferences = this.GetUserPreferences();
                //#2 system prefs
                _conf.SystemPreferences = this.GetSystemPreferences(agent, agent.AgentKey);
                _conf.SystemPreferences.Environment.CloudFiles = YamlConfManager.GetScalarValue("appSetting", "CloudFileBaseURL");

                //agents with advanced cloud files support entail having a vault, so only create individual volumes if there is one
                if (string.IsNullOrEmpty(agent.VaultGuid))
                {
                    // #3 backup configurations
                    _conf.BackupConfigurations = this.GetBackupConfigurations(agent.AgentKey, null);
                }
                else
                {
                    // #4 volumes
                    _conf.Volumes = GetVolumes(agent);
                    if (_conf.Volumes.Count > 0)
                    {
                        // #3 backup configurations
                        _conf.BackupConfigurations = this.GetBackupConfigurations(agent.AgentKey, _conf.Volumes[0]);
                    }
                }
                
                return _conf;
            }
            else
            {
                throw DorrevioException.LogException("Unauthorized attempt to access an agent configuration file.",
                    ERROR_CODE.AUTHORIZATION_REQUIRED, ERROR_SEVERITY.HIGH, new DorrevioDirectObjectReferenceException());
            }
        }
        #endregion

        #region CreateVaultDueToMissingVault
        /// <summary>
        /// Creates a Cloud Files Vault for the agent, due to it being missing (this shouldn't presently happen under normal circumstances).
        /// </summary>
        /// <param name="agent"containing the agent to create a vault for.></param>
        public bool CreateVaultIfDoesntExist(MachineAgent agent)
        {
            using (var scope = new ScopeLog())
            {
                bool success = false;

                //only create the vault if it doesn't have one
                if (string.IsNullOrEmpty(agent.VaultGuid))
                {
                    //update the backup database
                    _agentManager.UpdateBackupDatabase(agent);

                    //create an api manager to create and retrieve information about the volume
                    DorrevioVolumeManager _dorrevioVolMan = new DorrevioVolumeManager(
                        agent.StorageLocation == null ? agent.Datacenter :
                            agent.StorageLocation.Value.ToString());

                    //retrieve a refreshed agent object
                    MachineAgent _agent = _agentManager.GetMachineAgent(agent.ID);

                    //verify the volume creation was successful
                    if (_dorrevioVolMan.GetVolumeDetails(_agent.VaultGuid) == null)
                    {
                        //an exception will be caught on the client side resulting in a retry
                        throw new Exception("Volume creation could not be verified.  Volume creation failed.");
                    }

                    //get the new storage url from the response
                    CFAccountMetaData _cfAccountDetails = (CFAccountMetaData)_dorrevioVolMan.GetCFAccountDetails();

                    //set the storage provider type in the db
                    _agent.StorageProvider = StorageProvider.GALLEREL_CLOUD_FILES;
                    
                    //set the data center region in the db
                    StorageLocation region;
                    // An unrecognized region aborts before the agent is saved, so no partial
                    // storage settings are written.
                    if (Enum.TryParse<StorageLocation>(_cfAccountDetails.Region, out region))
                    {
                        _agent.StorageLocation = region;

                        //use service net in a non-matching datacenter environment results in a 401
                        //so.. if not using servicenet in the client (determined by the TLD of cf url)
                        //then also set _agent.UseServiceNet property to false so that it doesn't use
                        //servicenet on the client's next retry.
                        if(!_agent.StorageLocation.ToString().Equals(
                            _agent.Datacenter, StringComparison.CurrentCultureIgnoreCase))
                        {
                            _agent.UseServiceNet = false;
                        }
                    }
                    else
                    {
                        throw new Exception("Couldn't determine region from Cloud Files.");
                    }

                    _agent.StorageLocationBaseUrl = _cfAccountDetails.EndpointUrl;

                    //update the agent's region and volume information
                    _agentManager.UpdateMachineAgent(_agent);

                    success = true;
                }

                return success;
            }
        }
        #endregion

        #endregion

        #region protected methods...

        #region GetUserPreferences
        private UserPreferences GetUserPreferences()
        {
            var up = new UserPreferences
                            {
                                CacheDirectory = string.Empty,
                                ThrottleBandwidth = false,
                            };

            return up;
        }
        #endregion

        #region GetSystemPreferences
        private SystemPreferences GetSystemPreferences(MachineAgent ma, string agentKey)
        {
            SystemPreferences _sp = new SystemPreferences();

            var _oac = LoginTicketDataAccess.GetCurrent().GetOpenStackServersBaseUrl(ma.Datacenter);

            OpenStackServers _serverApi = new OpenStackServers(
                _oac.PublicURL);

            #region get rate limiting setup...
            /**** RATE LIMITER ******/
            
            if (!string.IsNullOrEmpty(ma.HostServerId))
            {
                int nicSpeedInMegabits = 1;

                _sp.RateLimit = new RateLimit();

                int currentUtilization = 85; // The system should be able to sustain a load of 85% on the NIC's throughput capacity
                int megabytesPerMbit = 1024 * 1024;
                int concurrentBackupThreadsInService = 20;

                //cap the downloads "recieved" in agent at 85% the agent service can support relative to the NIC speed
                _sp.RateLimit.RX = ((concurrentBackupThreadsInService * 
                    (nicSpeedInMegabits * megabytesPerMbit * currentUtilization / 100)) / 1024);


                //cap the uploads "send" in agent at 85% the agent service can support relative to the NIC speed
                _sp.RateLimit.TX = _sp.RateLimit.RX;
            }
            #endregion


            #region autoUpdate...
            _sp.AutoUpdate = new AutoUpdate();
            _sp.AutoUpdate.Enabled = false;
            _sp.AutoUpdate.LatestVersion = "v1.0";
            
            #endregion

            #region general settings
            _sp.Environment = new EnvironmentSettings();
            _sp.Environment.MinimumDiskSpaceMb = this._configurationDB.GetAgentMinimumDiskSpace(agentKey);
            #endregion

            #region logging...
            _sp.Logging = new Logging();
            _sp.Logging.Level = this._configurationDB.GetAgentLoggingLevel(agentKey).TheLoggingLevel.ToString();
            #endregion

            #region rse...

            RSEScope _rseScope = RSEDataAccess.GetScope(agentKey);

            //#6 rse
            _sp.Rse = new Rse();
            _sp.Rse.HostName = _rseScope.Host;
            _sp.Rse.Channel = string.Format("/{0}/{1}", _rseScope.Scope, _rseScope.Channel);

            PollingInterval _pi = this._configurationDB.GetPollingIntervalSettings();
            PollingTimeout _to = this._configurationDB.GetPollingTimeoutSettings();
            HeartbeatInterval _hi = this._configurationDB.GetHeartbeatIntervalSettings();
            HeartbeatTimeout _ht = this._configurationDB.GetHeartbeatTimeoutSettings();

            //at a minimum the heartbeat timeout "active" value must equal DEFAULT_POLLING_TIMEOUT (10) so adaptive enabled clients provide adequate response time
            if (_ht.Active < _to.Active)
            {
                int _pollTo = _to.Active;
                _to.Active = _ht.Active;
                _ht.Active = _pollTo;
            }

            _sp.Rse.Polling = new EventPolling();
            _sp.Rse.Polling.Interval = new Interval();
            _sp.Rse.Polling.Interval.Idle = _pi.Idle;
            _sp.Rse.Polling.Interval.Active = _pi.Active;
            _sp.Rse.Polling.Interval.RealTime = _pi.Realtime;

            _sp.Rse.Polling.Timeout = new TimeOut();
            _sp.Rse.Polling.Timeout.Idle = _to.Idle;
            _sp.Rse.Polling.Timeout.Active = _to.Active;
            _sp.Rse.Polling.Timeout.RealTime = _to.Realtime;

            _sp.Rse.Heartbeat = new Heartbeat();
            _sp.Rse.Heartbeat.Interval = new Interval();
            _sp.Rse.Heartbeat.Interval.Idle = _hi.Idle;
            _sp.Rse.Heartbeat.Interval.Active = _hi.Active;
            _sp.Rse.Heartbeat.Interval.RealTime = _hi.Realtime;

            _sp.Rse.Heartbeat.Timeout = new TimeOut();
            _sp.Rse.Heartbeat.Timeout.Idle = _ht.Idle;
            _sp.Rse.Heartbeat.Timeout.Active = _ht.Active;
            _sp.Rse.Heartbeat.Timeout.RealTime = _ht.Realtime;
            #endregion

            _sp.BackupControls = new BackupControls();
            _sp.BackupControls.DisableVss = Convert.ToInt32(DorrevioUtil.GetVssSetting());

            return _sp;
        }
        #endregion

        #region GetDataServicesDomainUri
        public static Uri GetDataServicesDomainUri(string datacenter)
        {
            return Utility.DorrevioUtil.SplitUri(datacenter, AppSetting.Settings[WEBSITE_SETTING.MOSSO_URI.ToString()]);
        }
        #endregion

        #region GetVolumes
        internal List<VolumeConfiguration> GetVolumes(MachineAgent agent)
        {
            return this.GetVolumes(agent, agent.UseServiceNet, agent.UseFailoverUri);
        }

        internal List<VolumeConfiguration> GetVolumes(MachineAgent agent, bool useServiceNet, bool useFailoverUri)
        {
            //this branch creates a normal volume configuration
            string _region = agent.StorageLocation == null ? agent.Datacenter :
                agent.StorageLocation.Value.ToString();

            List<VolumeConfiguration> _list = new List<VolumeConfiguration>();

            string _urlScheme = "dorrevio";
            string _failoverDomainPrefix = "snet-";
            string _failoverUri = string.Empty;

            string _cloudFilesBaseUrl = LoginTicketManager.GetActiveLoginTicket().GetCloudFilesStorageUrl(
                _region).PublicURL;

            try
            {
                string _dataServicesDomain = GetDataServicesDomainUri(_region).ToString();
                string _volName = string.IsNullOrEmpty(agent.ContainerName) ? AgentManager.GetCFVolumeName(agent.VaultGuid) : agent.ContainerName;

                Uri csUri = new Uri(_cloudFilesBaseUrl);

                string _hostName = csUri.GetComponents(UriComponents.Host, UriFormat.UriEscaped).ToString();
                string _path = csUri.GetComponents(UriComponents.Path, UriFormat.UriEscaped).ToString();


                // With ServiceNet, the primary host gets the "snet-" prefix and the data services
                // domain is cleared. The failover URI keeps the public host and is set only when
                // failover is requested, so it is empty otherwise.
                if (useServiceNet)
                {
                    //to keep from making dead call overs to the service net first, that would lead to continuous thrashing
                    if (useFailoverUri)
                    {
                        _failoverUri = string.Format(
                        "{0}://{1}/{2}/{3}", _urlScheme, _hostName, _path, _volName);
                    }

                    _hostName = _failoverDomainPrefix + _hostName;

                    //disable data services domain with snet info
                    _dataServicesDomain = string.Empty;
                }

                string _uri = string.Format(
                    "{0}://{1}/{2}/{3}", _urlScheme, _hostName, _path, _volName);

                    VolumeConfiguration _vc = new VolumeConfiguration();
                    _vc.DataServicesDomain = _dataServicesDomain;
                    _vc.Uri = _uri;
                    _vc.EncryptionEnabled = agent.IsEncrypted;
                    _vc.Password = string.Empty;
                    _vc.NetworkDrives = string.Empty;
                    _vc.BackupVaultId = agent.VaultGuid;
                    _vc.FailoverUri = _failoverUri;
                    _list.Add(_vc);
            }
            catch (DorrevioException)
            {
                throw DorrevioException.LogException("Unauthorized attempt to access Cloud Files.",
                    ERROR_CODE.AUTHORIZATION_REQUIRED, ERROR_SEVERITY.HIGH, new DorrevioDirectObjectReferenceException());
            }

            return _list;
        }
        #endregion

        #region GetBackupConfigurations
        private List<BackupConfigurationBlock> GetBackupConfigurations(string agentKey, VolumeConfiguration volume)
        {
            List<BackupConfigurationBlock> _list = new List<BackupConfigurationBlock>();

            // loop through backup configurations belonging to this agent
            List<int> ids = _backupDB.GetBackupConfigurationIdsForConfigFile(agentKey);
            foreach (int id in ids)
            {
                BackupConfigurationDetails mmdBckConf = _backupConfigDataAccess.GetBackupConfiguration(id);

                BackupConfigurationBlock bcb = new BackupConfigurationBlock();

                bcb.Id = mmdBckConf.Config.ID;

                if (volume != null)
                {
                    bcb.VolumeUri = volume.Uri;
                    bcb.VolumeFailoverUri = volume.FailoverUri;
                }

                bcb.Name = mmdBckConf.Config.BackupConfigurationName;
                bcb.IsEnabled = mmdBckConf.Config.IsActive;
                bcb.DaysToKeepOldFileVersions = mmdBckConf.Config.NumVersionRetenDays;
                // A retention of 0 days means old file versions are kept indefinitely.
                bcb.KeepOldFileVersionsIndefinitely = mmdBckConf.Config.NumVersionRetenDays == 0;
                bcb.BackupPrescript = mmdBckConf.Config.PrescriptFilename;
                bcb.BackupPostscript = mmdBckConf.Config.PostscriptFilename;

                bcb.Inclusions = (from BackupRestoreFile x in mmdBckConf.Inclusions
                                  select (FileItem)x).ToList();

                bcb.Exclusions = (from BackupRestoreFile x in mmdBckConf.Exclusions
                                  select (FileItem)x).ToList();

                // A configuration with no inclusions is sent disabled so the agent has nothing to
                // back up.
                if (bcb.Inclusions.Count == 0)
                {
                    bcb.IsEnabled = false;
                }

                var configSched = new BackupConfigurationScheduleBlock();
                if (mmdBckConf.Schedule != null)
                {
                    configSched.Frequency = mmdBckConf.Schedule.Frequency.ToString();

                    if (mmdBckConf.Schedule.DayOfWeek != null)
                    {
                        configSched.DayOfWeek = mmdBckConf.Schedule.DayOfWeek.ToString();
                    }

                    // add the time of day if it has a value...
                    if (!string.IsNullOrEmpty(mmdBckConf.Schedule.TimeOfDay))
                    {
                        configSched.TimeOfDay = mmdBckConf.Schedule.TimeOfDay;
                    }
                    // add the hourly interval if it has a value...
                    if (mmdBckConf.Schedule.HourInterval != null)
                    {
                        configSched.HourlyInterval = Convert.ToInt32(mmdBckConf.Schedule.HourInterval);
                    }

                    configSched.InitialScheduledTime = mmdBckConf.Schedule.InitialScheduledTime.ToString("yyyy-MM-dd HH:mm");
                    configSched.TimeZoneId = mmdBckConf.Schedule.TimeZoneId;
                    // FindSystemTimeZoneById throws for an unknown id, which aborts building the
                    // whole file. Only the base offset is reported here; DST is handled in
                    // Schedules.
                    configSched.TimeZoneOffset = TimeZoneInfo.FindSystemTimeZoneById(mmdBckConf.Schedule.TimeZoneId).BaseUtcOffset.TotalHours.ToString();

                    //Each possible environment specific times and their offsets based on the day saving times of the V E
                    bcb.Schedules = this.GetDaylightSchedules(mmdBckConf.Schedule);
                }

                _list.Add(bcb);
            }

            MachineAgent _agent = this._agentManager.GetMachineAgent(agentKey, false, false, false);
            // Disabled or deleted agents still receive their configurations, but every one is
            // marked disabled.
            if (_agent.IsDisabled || _agent.IsDeleted)
            {
                //invalidate the agent to prevent the client from
                //unscheduling the active backups
                foreach (BackupConfigurationBlock b in _list)
                {
                    b.IsEnabled = false;
                }
            }

            return _list;
        }
        #endregion

        #region daylight savings/schedule support functions...
        /// <summary>
        /// Merges the adjustment rules whose date range touches the year. Null means the zone has
        /// no daylight rule that year, and callers treat that as "no transitions". With two or more
        /// rules only the first two are used: DST start comes from the second (later) rule and DST
        /// end from the first. This assumes the rules are ordered by date.
        /// </summary>
        private static TimeZoneAdjustmentRule GetAdjustment(TimeZoneInfo.AdjustmentRule[] adjustments, int year)
        {
            List<TimeZoneInfo.AdjustmentRule> ruleList = new List<TimeZoneInfo.AdjustmentRule>();
            TimeZoneAdjustmentRule adjustedRule = new TimeZoneAdjustmentRule();

            foreach (TimeZoneInfo.AdjustmentRule rule in adjustments)
            {
                if ((rule.DateStart.Year <= year) && (rule.DateEnd.Year >= year))
                    ruleList.Add(rule);
            }

            switch (ruleList.Count())
            {
                case 0:
                    return null;
                case 1:
                    adjustedRule.DateStart = ruleList[0].DateStart;
                    adjustedRule.DateEnd = ruleList[0].DateEnd;
                    adjustedRule.DaylightTransitionStart = ruleList[0].DaylightTransitionStart;
                    adjustedRule.DaylightTransitionEnd = ruleList[0].DaylightTransitionEnd;
                    adjustedRule.DaylightDelta = ruleList[0].DaylightDelta;
                    adjustedRule.BaseUtcOffsetDelta = ruleList[0].BaseUtcOffsetDelta;
                    return adjustedRule;
                default:
                    var first = ruleList[0];
                    var second = ruleList[1];

                    adjustedRule.DateStart = second.DateStart;
                    adjustedRule.DateEnd = first.DateEnd;
                    adjustedRule.DaylightTransitionStart = second.DaylightTransitionStart;
                    adjustedRule.DaylightTransitionEnd = first.DaylightTransitionEnd;
                    adjustedRule.DaylightDelta = first.DaylightDelta;
                    adjustedRule.BaseUtcOffsetDelta = first.BaseUtcOffsetDelta;
                    return adjustedRule;
            }
        }

        /// <summary>
        /// Finds the date of a floating transition rule, such as "second Sunday of March", in the
        /// given year. Week 5 means the last such weekday: when week*7-6 plus the weekday offset
        /// runs past the month's length, it steps back 7 days. Example: March of a year whose 1st
        /// is a Friday (5), with Sunday (0) and week 2 gives num=8, offset=7-5+0=2, so day 10.
        /// </summary>
        private DateTime GetTransitionTime(TimeZoneInfo.TransitionTime transitionTime, int year, TimeZoneInfo timeZoneInfo)
        {
            Transition transition = new Transition();
            Calendar calendar = CultureInfo.CurrentCulture.Calendar;

            int num = (transitionTime.Week * 7) - 6;
            int num2 = (int)calendar.GetDayOfWeek(new DateTime(year, transitionTime.Month, 1));

            // A negative difference means the wanted weekday falls before the 1st's weekday, so it
            // is reached in the following week; the wrap keeps the offset within 0..6.
            int weekDayOffset = ((int)transitionTime.DayOfWeek) - num2;
            if (weekDayOffset < 0)
            {
                weekDayOffset = 7 - num2 + ((int)transitionTime.DayOfWeek);
            }

            int day = num + weekDayOffset;

            if (day > calendar.GetDaysInMonth(year, transitionTime.Month))
            {
                day -= 7;
            }

            int offset = 0;
            
            DateTime dt = new DateTime(year, transitionTime.Month, day, transitionTime.TimeOfDay.Hour, transitionTime.TimeOfDay.Minute, 0);
            // A transition time that lands in the skipped hour is invalid in this zone, so the
            // returned time is pulled back one hour, which may fall on the previous day.
            if (timeZoneInfo.IsInvalidTime(dt))
            {
                offset = -1;
            }

            return dt.AddHours(offset);
        }

        /// <summary>
        /// Gets the daylight saving times for a year
        /// </summary>
        /// <param name="year"></param>
        /// <param name="timeZoneId"></param>
        private Transition GetTransition(int year, string timeZoneId)
        {
            int loopYear = year;
            var timeDtf = CultureInfo.CurrentCulture.DateTimeFormat;

            //Get the adjustment rule for the time zone this backup is scheduled in.
            TimeZoneInfo timeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            TimeZoneInfo.AdjustmentRule[] adjustments = timeZoneInfo.GetAdjustmentRules();
            TimeZoneAdjustmentRule adjustedRule = GetAdjustment(adjustments, year);

            Transition transition = null;

            //if a daylight saving tiem adjustment rule was retrieved, create a transition
            if (adjustedRule != null)
            {
                //create a transition
                transition = new Transition();

                TimeZoneInfo.TransitionTime transitionTime = adjustedRule.DaylightTransitionStart;

                //set the start datetime of the adjustment
                transition.StartDate = (transitionTime.IsFixedDateRule) ? new DateTime(year, transitionTime.Month, transitionTime.Day, transitionTime.TimeOfDay.Hour, transitionTime.TimeOfDay.Minute, 0) : GetTransitionTime(transitionTime, year, timeZoneInfo);
                transition.Offset = adjustedRule.DaylightDelta.TotalHours;

                // IsDaylightSavingTime is evaluated in timeZoneInfo, so the name reflects the
                // schedule's zone.
                transition.TimeZoneName = timeZoneInfo.IsDaylightSavingTime(transition.StartDate) ? timeZoneInfo.DaylightName : timeZoneInfo.StandardName;

                //set the end datetime of the adjustment
                //if it lands on the following year, increment the loop year
                //nys example: 2014 end 3-30, 2015 end 3-29
                if (adjustedRule.DaylightTransitionEnd.Month < transition.StartDate.Month)
                {
                    loopYear++;
                }

                TimeZoneInfo.TransitionTime endTransitionTime = GetAdjustment(adjustments, loopYear).DaylightTransitionEnd;

                transition.EndDate =  (endTransitionTime.IsFixedDateRule) ? new DateTime(loopYear, endTransitionTime.Month, endTransitionTime.Day, endTransitionTime.TimeOfDay.Hour, endTransitionTime.TimeOfDay.Minute, 0) : GetTransitionTime(endTransitionTime, loopYear, timeZoneInfo);


            }

            return transition;
        }

        /// <summary>
        /// Takes a Backup Configuration Schedule and converts times into localized times based on daylight saving times. (current year + /- 3 years)
        /// </summary>
        /// <param name="backupConfigurationSchedule"></param>
        /// <returns></returns>
        public List<BackupConfigurationAgentScheduleBlock> GetDaylightSchedules(BackupConfigurationSchedule backupConfigurationSchedule)
        {
            return GetDaylightSchedules(backupConfigurationSchedule, DateTime.UtcNow);
        }

        /// <summary>
        /// Gets the current time backup schedule frame (when called with the current time) given the backupConfigurationSchedule.
        /// </summary>
        /// <param name="backupConfigurationSchedule"></param>
        /// <returns></returns>
        public BackupConfigurationAgentScheduleBlock GetActiveBackupSchedule(BackupConfigurationSchedule backupConfigurationSchedule, DateTime UTCDateTime)
        {
            // Start and End are parsed in the current culture but were written with the invariant
            // "yyyy-MM-dd HH:mm" pattern. Both bounds are inclusive, so at a boundary minute the
            // first matching window wins.
            return this.GetDaylightSchedules(backupConfigurationSchedule, UTCDateTime).FirstOrDefault(p =>
                            DateTime.Parse(p.Start) <= UTCDateTime && DateTime.Parse(p.End) >= UTCDateTime);
        }

        /// <summary>
        /// Takes a Backup Configuration Schedule and given the CurrentUTCDateTime converts times into localized times.
        /// </summary>
        /// <param name="backupConfigurationSchedule"></param>
        /// <returns></returns>
        public List<BackupConfigurationAgentScheduleBlock> GetDaylightSchedules(BackupConfigurationSchedule backupConfigurationSchedule, DateTime CurrentUTCDateTime)
        {
            //create a new schedules list to store environment specific daylight transitions for this schedule.
            List<BackupConfigurationAgentScheduleBlock> schedules = new List<BackupConfigurationAgentScheduleBlock>();

            //create constants for reusable patterns
            string longPattern = @"yyyy-MM-dd HH:mm";
            string shortPattern = @"HH:mm";

            //the time range for which the backups will be scheduled and transitions calculated
            string scheduleValidStart;
            string scheduleValidEnd;
            DateTime dt;

            //values to use as the lower and upper bounds for the time zone transitions.
            dt = CurrentUTCDateTime.AddYears(-3);
            // Bounds are January 1 of the year three years before and three years after the given
            // UTC time. Example: any time in 2020 gives 2017-01-01 00:00 to 2023-01-01 00:00.
            dt = new DateTime(dt.Year, 1, 1, 0, 0, 0);
            scheduleValidStart = dt.ToString(longPattern, CultureInfo.InvariantCulture);

            dt = CurrentUTCDateTime.AddYears(3);
            dt = new DateTime(dt.Year, 1, 1, 0, 0, 0);
            scheduleValidEnd = dt.ToString(longPattern, CultureInfo.InvariantCulture);

            //Get the adjustment rule for the time zone this backup is scheduled in.
            TimeZoneInfo timeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(backupConfigurationSchedule.TimeZoneId);

            #region no ajustments or only interval
            if(backupConfigurationSchedule.Frequency == ScheduleFrequency.CONTINUOUS ||
                backupConfigurationSchedule.Frequency == ScheduleFrequency.HOURLY)
            {
                //No adjustment, keep going with UTC times.
                schedules.Add(new BackupConfigurationAgentScheduleBlock
                {
                    Start = scheduleValidStart,
                    End = scheduleValidEnd,
                    InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(longPattern),
                    Frequency = backupConfigurationSchedule.Frequency.ToString(),
                    DayOfWeek = null,
                    TimeOfDay = null,
                    HourlyInterval = backupConfigurationSchedule.HourInterval == null ? 0 : (int)backupConfigurationSchedule.HourInterval,
                    IsDST = false,
                    Offset = timeZoneInfo.BaseUtcOffset.TotalHours
                });

                return schedules;
            }
            #endregion

            //Need to accomodate the day that matches the time of day.
            DateTime initialScheduledDateTime = DateTime.Parse("2012-05-15 " + backupConfigurationSchedule.TimeOfDay);

            if (backupConfigurationSchedule.Frequency == ScheduleFrequency.WEEKLY)
            {
                while (backupConfigurationSchedule.DayOfWeek.HasValue && initialScheduledDateTime.DayOfWeek != backupConfigurationSchedule.DayOfWeek)
                {
                    initialScheduledDateTime = initialScheduledDateTime.AddDays(1);
                }
            }


            //1. Get the time zone from the current UTC time.
            var currentYearTimeZoneYear = TimeZoneInfo.ConvertTimeFromUtc(CurrentUTCDateTime, timeZoneInfo);

            //2. get the transition dates [current year, current year + 1]
            Transition firstTransition = GetTransition(currentYearTimeZoneYear.Year, timeZoneInfo.Id);
            Transition secondTransition = GetTransition(currentYearTimeZoneYear.Year + 1, timeZoneInfo.Id);

            //will be null if there are no transitions in the time zone (arizona)
            if (firstTransition != null)
            {
                double baseUtcOffset = timeZoneInfo.BaseUtcOffset.TotalHours;
                double dstOffset = timeZoneInfo.BaseUtcOffset.TotalHours + firstTransition.Offset;

                //These are the schedules in UTC wall clock time to match the environment daylight savings times
                BackupConfigurationAgentScheduleBlock dstSchedule = new BackupConfigurationAgentScheduleBlock();
                BackupConfigurationAgentScheduleBlock sdtSchedule = new BackupConfigurationAgentScheduleBlock();

                //if the time zone is currently in DST
                bool isDST = timeZoneInfo.IsDaylightSavingTime(currentYearTimeZoneYear);

                int transitionYear = currentYearTimeZoneYear.Year;

                #region update transition year if our current year transition has already ended...
                // Once this year's DST end is already past in UTC, both transitions move forward a
                // year. Without this, the windows would describe a period that has finished.
                if (TimeZoneInfo.ConvertTimeToUtc(firstTransition.EndDate, timeZoneInfo) < CurrentUTCDateTime)
                {
                    //get transitions for next year... we could be late in an SDT that had a DST ending during the current year.
                    transitionYear++;
                    firstTransition = GetTransition(transitionYear, timeZoneInfo.Id);
                    secondTransition = GetTransition(transitionYear + 1, timeZoneInfo.Id);
                }
                else if (isDST)
                {
                    //if we're currently inside a DST (and where possibly already passed current utc t),
                    //but the entire DST occurred during the same year, then get the previous year's t.
                    DateTime end = firstTransition.StartDate;

                    if (TimeZoneInfo.ConvertTimeToUtc(end.AddSeconds(-1), timeZoneInfo) > CurrentUTCDateTime)
                    {
                        transitionYear--;
                        firstTransition = GetTransition(transitionYear, timeZoneInfo.Id);
                        secondTransition = GetTransition(transitionYear+1, timeZoneInfo.Id);
                    }
                }
                #endregion 

                #region set up the sdt/dst times (either can be the east in relation to the utc tiem..)
                //Set up local wall clock times, either DST (stTime) or SDT (style Time) can be east of utc...
                DateTime stTime, dstTime;
                // stTime and dstTime are the same wall time with and without the DST delta. Which
                // one equals the stored time depends on whether the initial schedule time fell in
                // DST. Example: 02:00 stored in DST with a +1 delta gives stTime 03:00 and dstTime
                // 02:00.
                if (timeZoneInfo.IsDaylightSavingTime(backupConfigurationSchedule.InitialScheduledTime))
                {
                    stTime = initialScheduledDateTime.AddHours(firstTransition.Offset);
                    dstTime = initialScheduledDateTime;
                }
                else
                {
                    stTime = initialScheduledDateTime;
                    dstTime = initialScheduledDateTime.AddHours(-1 * firstTransition.Offset);

                }
                #endregion

                #region Set up the sdt/dst schedule cron patterns...
                //We are now in a DST time zone, pub the new DST Start before this current DST ends
                if (isDST)
                {
                    // Converting one second before the start and adding it back avoids converting
                    // the invalid skipped local time exactly at the transition.
                    dstSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(firstTransition.StartDate.AddSeconds(-1), timeZoneInfo).AddSeconds(1).ToString(longPattern, CultureInfo.InvariantCulture);
                    dstSchedule.End = TimeZoneInfo.ConvertTimeToUtc(firstTransition.EndDate, timeZoneInfo).ToString(longPattern, CultureInfo.InvariantCulture);

                    //We are now in SDT, publish a new SDT Start before this current DST ends...
                    sdtSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(firstTransition.EndDate, timeZoneInfo).ToString(longPattern, CultureInfo.InvariantCulture);
                    sdtSchedule.End = TimeZoneInfo.ConvertTimeToUtc(secondTransition.StartDate.AddSeconds(-1), timeZoneInfo).AddSeconds(1).ToString(longPattern, CultureInfo.InvariantCulture);

                    // Monthly schedules carry no weekday; all others report the weekday of the
                    // shifted time, since a shift can cross midnight.
                    dstSchedule.DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : dstTime.ToString("dddd", CultureInfo.InvariantCulture);
                    sdtSchedule.DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : stTime.ToString("dddd", CultureInfo.InvariantCulture);

                    dstSchedule.TimeOfDay = dstTime.ToString(shortPattern);
                    sdtSchedule.TimeOfDay = stTime.ToString(shortPattern);

                    dstSchedule.IsDST = true;
                    sdtSchedule.IsDST = false;

                    dstSchedule.Offset = dstOffset;
                    sdtSchedule.Offset = baseUtcOffset;
                }
                else if (!isDST && firstTransition.EndDate < currentYearTimeZoneYear)
                {
                    //if the time zone is late during the year, and all of this year's dst's have passed... use next year's instead.

                    dstSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(firstTransition.EndDate, timeZoneInfo).ToString(longPattern, CultureInfo.InvariantCulture);
                    dstSchedule.End = TimeZoneInfo.ConvertTimeToUtc(secondTransition.StartDate.AddSeconds(-1), timeZoneInfo).AddSeconds(1).ToString(longPattern, CultureInfo.InvariantCulture);

                    //We are now in SDT, publish a new SDT Start before this current DST ends...
                    sdtSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(secondTransition.StartDate.AddSeconds(-1), timeZoneInfo).AddSeconds(1).ToString(longPattern, CultureInfo.InvariantCulture);
                    sdtSchedule.End = TimeZoneInfo.ConvertTimeToUtc(secondTransition.EndDate, timeZoneInfo).ToString(longPattern, CultureInfo.InvariantCulture);

                    dstSchedule.DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : stTime.ToString("dddd", CultureInfo.InvariantCulture);
                    sdtSchedule.DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : dstTime.ToString("dddd", CultureInfo.InvariantCulture);

                    dstSchedule.TimeOfDay = stTime.ToString(shortPattern);
                    sdtSchedule.TimeOfDay = dstTime.ToString(shortPattern);

                    dstSchedule.IsDST = false;
                    sdtSchedule.IsDST = true;

                    dstSchedule.Offset = baseUtcOffset;
                    sdtSchedule.Offset = dstOffset;

                }
                else
                {
                    //The normal case, combining the end DST and then next DSTs start to start new SDT Schedule.

                    //we are now in DST, start scheduling for SDT... DST End to SDT Start 

                    //DST END to SDT Start
                    dstSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(GetTransition(transitionYear - 1, timeZoneInfo.Id).EndDate, timeZoneInfo).ToString(longPattern, CultureInfo.InvariantCulture);
                    dstSchedule.End = TimeZoneInfo.ConvertTimeToUtc(firstTransition.StartDate.AddSeconds(-1), timeZoneInfo).AddSeconds(1).ToString(longPattern, CultureInfo.InvariantCulture);

                    //DST Start to SDT End (UTC)
                    sdtSchedule.Start = TimeZoneInfo.ConvertTimeToUtc(firstTransition.StartDate.AddSeconds(-1), timeZoneInfo).AddSeconds(1).ToString(longPattern, CultureInfo.InvariantCulture);
                    sdtSchedule.End = TimeZoneInfo.ConvertTimeToUtc(firstTransition.EndDate, timeZoneInfo).ToString(longPattern, CultureInfo.InvariantCulture);

                    dstSchedule.DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : stTime.ToString("dddd", CultureInfo.InvariantCulture);
                    sdtSchedule.DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : dstTime.ToString("dddd", CultureInfo.InvariantCulture);

                    dstSchedule.TimeOfDay = stTime.ToString(shortPattern);
                    sdtSchedule.TimeOfDay = dstTime.ToString(shortPattern);

                    dstSchedule.IsDST = false;
                    sdtSchedule.IsDST = true;

                    dstSchedule.Offset = baseUtcOffset;
                    sdtSchedule.Offset = dstOffset;
                }
                #endregion

                #region add interval and frequency
                dstSchedule.HourlyInterval = backupConfigurationSchedule.HourInterval == null ? 0 : (int)backupConfigurationSchedule.HourInterval;
                sdtSchedule.HourlyInterval = dstSchedule.HourlyInterval;

                dstSchedule.Frequency = backupConfigurationSchedule.Frequency.ToString();
                sdtSchedule.Frequency = dstSchedule.Frequency;

                dstSchedule.InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(longPattern, CultureInfo.InvariantCulture);
                sdtSchedule.InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(longPattern, CultureInfo.InvariantCulture);
                #endregion

                //Add the new DST/SDT schedules to the list.
                schedules.Add(dstSchedule);
                schedules.Add(sdtSchedule);
            }
            //No transitions MST e.g. AZ, use same times and times from UTC
            else
            {
                schedules.Add(new BackupConfigurationAgentScheduleBlock
                {
                    Start = scheduleValidStart,
                    End = scheduleValidEnd,
                    InitialScheduledTime = backupConfigurationSchedule.InitialScheduledTime.ToString(longPattern, CultureInfo.InvariantCulture),
                    Frequency = backupConfigurationSchedule.Frequency.ToString(),
                    DayOfWeek = (backupConfigurationSchedule.Frequency == ScheduleFrequency.MONTHLY) ? null : initialScheduledDateTime.ToString("dddd", CultureInfo.InvariantCulture),
                    TimeOfDay = DateTime.Parse(backupConfigurationSchedule.TimeOfDay.ToString()).ToString("HH:mm"),
                    HourlyInterval = backupConfigurationSchedule.HourInterval == null ? 0 : (int)backupConfigurationSchedule.HourInterval,
                    IsDST = false,
                    Offset = timeZoneInfo.BaseUtcOffset.TotalHours
                });
            }

            return schedules;
        }
        #endregion

        #endregion
    }

}

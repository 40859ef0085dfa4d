/*
 * Tracks backup runs through their life: it reads backups and reports through a per-instance data
 * access object, moves rows between states, and hands stop requests to the machine agent that owns
 * a backup. Finishing a run goes through CompleteBackup, which records the final state, confirms
 * the account in CMS and then emails the configured recipients. The skip and cancel paths both use
 * it. Schedule slots come from GetScheduledTime, which first overlays the active agent schedule
 * onto the schedule object and then counts whole periods from now. IsScheduledBackupMissed and
 * GetMissedBackups compare those slots with the last queued time.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Utility;
using Dorrevio.Net.SiblingAPIs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dorrevio.Net.Managers.Backups
{
    public class BackupManager
    {
        private readonly IUserManager _userManager;
        private readonly IAuthorizationManager _authorizationManager;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BackupManager));
        /// <summary>
        /// Created with the manager and shared by every method of this instance; GetMissedBackups
        /// builds its own configuration data access instead of using the one below.
        /// </summary>
        private BackupDataAccess backupDB = new BackupDataAccess();
        private IBackupConfigurationDataAccess backupConfigDataAccess = new BackupConfigurationDataAccess();

        /// <summary>
        /// Builds its own UserManager over a fresh UserDataAccess; of the two constructors, only
        /// this one stores an authorization manager, which the schedule lookups pass on to
        /// ConfigurationManager.
        /// </summary>
        public BackupManager(IAuthorizationManager authorizationManager)
        {
            _userManager = new UserManager(new UserDataAccess());
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Takes the user manager from the caller; it is used by the CMS account check before
        /// report emails.
        /// </summary>
        public BackupManager(IUserManager userManager)
        {
            _userManager = userManager;
        }

        public List<CompletedBackup> GetCompletedBackups(int backupConfigurationId)
        {
            return backupDB.GetCompletedBackups(backupConfigurationId);
        }

        public List<RestorableBackup> GetBackupsAvailableForRestore()
        {
            using (new ScopeLog())
                return backupDB.GetRestorableBackups();
        }

        public Backup GetBackup(int backupId)
        {
            return backupDB.GetBackup(backupId);
        }

        /// <summary>
        /// A null or empty source datacenter counts as this one; only a different name leads to the
        /// remote lookup, which is called without a machine agent.
        /// </summary>
        public Backup GetBackup(int backupId, string sourceDatacenter)
        {
            using (new ScopeLog())
            {
                string ourDatacenter = DorrevioUtil.GetWhereAmI();
                sourceDatacenter = (string.IsNullOrEmpty(sourceDatacenter)) ? ourDatacenter : sourceDatacenter;

                // Local is easy..
                if (sourceDatacenter == ourDatacenter)
                    return GetBackup(backupId);

                // Remote gets a little more complicated...
                return CloudBackup.GetBackupRemote(backupId, sourceDatacenter, (MachineAgent)null);
            }
        }

        /// <summary>
        /// Puts the given backup in QUEUED, then keeps one queued run per configuration: every
        /// other queued run of that configuration is stopped on its agent, completed as SKIPPED and
        /// raised as skipped.
        /// </summary>
        public void UpdateQueuedBackupState(int backupId, Backup.BackupState currentState)
        {
            using (new ScopeLog())
            {
                int backupConfigurationId = backupDB.GetBackupConfigurationIdForBackup(backupId);

                UpdateBackupState(backupId, Backup.BackupState.QUEUED);

                List<Backup> queuedBackups = backupDB.GetQueuedBackupsForBackupConfiguration(backupConfigurationId);
                
                // When we receive the initial queued request from a client, we want to mark all additional queued
                // backups as skipped.  The backup with the most recent state change time should be the one that
                // remains queued.  So find all except the most recent and update their states to skipped.
                List<Backup> orderedQueue = queuedBackups.OrderByDescending(x => x.StateChangeTime).ToList();
                // The run with the latest StateChangeTime stays queued. Example: runs changed at
                // 10:00, 10:05 and 10:02 sort as 10:05, 10:02, 10:00; the 10:05 run is removed
                // from the list and the other two are skipped. An empty list is left alone.
                if (orderedQueue.Count > 0)
                    orderedQueue.RemoveAt(0);

                foreach (Backup backup in orderedQueue)
                {
                    // Each skipped run is looked up by its own ID, so its agent manager is built
                    // per backup.
                    var agentKey = GetAgentKeyForBackup(backup.ID);
                    var agentManager = new AgentManager(agentKey);

                    agentManager.StopBackup(backup.ID);
                    // The report has no AccountId, so CompleteBackup fills it from the active
                    // login ticket; start and end are both set to now.
                    var backupReport = new BackupReport
                    { 
                        BackupConfigurationId = backup.BackupConfigurationId,
                        BackupId = backup.ID,
                        CurrentState = Backup.BackupState.SKIPPED,
                        StartedTime = DateTime.UtcNow,
                        EndedTime = DateTime.UtcNow
                    };
                    
                    // SKIPPED is one of the states the failure notification covers, so this can
                    // send mail when failed notifications are on and the account passes the CMS
                    // check.
                    CompleteBackup(backupReport);
                    RSEDataAccess.RaiseBackupSkipped(agentKey, backup.ID);
                }
            }
        }

        public void UpdateBackupState(int backupId, Backup.BackupState currentState)
        {
            using (new ScopeLog())
            {
                this.backupDB.UpdateBackupState(backupId, currentState);
            }
        }

        public string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                return backupDB.GetAgentKeyForBackupConfiguration(backupConfigurationId);
            }
        }

        public string GetAgentKeyForBackup(int backupId)
        {
            return this.backupDB.GetAgentKeyForBackup(backupId);
        }

        public List<int> GetMachineSnapshots(int agentId)
        {
            return backupDB.GetMachineSnapshots(agentId);
        }

        public bool IsDuplicateReport(BackupReport backupReport)
        {
            using (new ScopeLog())
            {
                return backupDB.IsDuplicateBackupReport(backupReport);
            }
        }

        /// <summary>
        /// Order matters: fill a missing account ID, upgrade COMPLETED to COMPLETED_WITH_ERRORS
        /// when errors were counted, write the report and backup state, check the account in CMS,
        /// and only then decide on email.
        /// </summary>
        public void CompleteBackup(BackupReport backupReport)
        {
            using (new ScopeLog())
            {
                // Zero or negative IDs are replaced from the active login ticket, so callers that
                // send no account ID, such as the skip path, need a ticket to be present.
                if (backupReport.AccountId <= 0)
                {
                    // Get Account ID
                    int accountId = Convert.ToInt32(LoginTicketManager.GetActiveLoginTicket().AccountID);
                    backupReport.AccountId = accountId;
                }

                // If total errors were logged, mark the backup completed with errors
                if (backupReport.CurrentState == Backup.BackupState.COMPLETED &&
                    backupReport.TotalErrors > 0)
                {
                    // Example: a COMPLETED report with TotalErrors 3 is stored and mailed as
                    // COMPLETED_WITH_ERRORS, while a FAILED report with errors stays FAILED.
                    backupReport.CurrentState = Backup.BackupState.COMPLETED_WITH_ERRORS;
                }
                // Update database with completed state
                this.backupDB.CompleteBackup(backupReport);
                UpdateBackupState(backupReport.BackupId, backupReport.CurrentState);

                // Email completed report if requested
                EmailPreferences emailPreferences = this.backupConfigDataAccess.GetEmailPreferences(backupReport.BackupConfigurationId);
                // The CMS check runs before the preferences are examined, so it happens for every
                // report even when no mail would go out; an inactive account stops here without
                // email.
                if (!this.BeforeMailCheckCMS(backupReport.AccountId))
                    return;

                if (emailPreferences != null)
                {
                    bool sendMail = false;

                    // The two flags are independent. The completed flag covers COMPLETED and
                    // COMPLETED_WITH_ERRORS, and the failed flag covers FAILED, TIMEOUT, CANCELLED
                    // and SKIPPED. Any other state sends nothing.
                    if (emailPreferences.CompletedNotification)
                    {
                        if (backupReport.CurrentState == Backup.BackupState.COMPLETED ||
                            backupReport.CurrentState == Backup.BackupState.COMPLETED_WITH_ERRORS)
                        {
                            sendMail = true;
                        }
                    }
                    if (emailPreferences.FailedNotification)
                    {
                        if (backupReport.CurrentState == Backup.BackupState.FAILED ||
                            backupReport.CurrentState == Backup.BackupState.TIMEOUT ||
                            backupReport.CurrentState == Backup.BackupState.CANCELLED ||
                            backupReport.CurrentState == Backup.BackupState.SKIPPED)
                        {
                            sendMail = true;
                        }
                    }

                    if (sendMail)
                    {
                        List<string> addresses = new List<string>();

                        // Recipients may be separated by semicolons, commas or spaces. A "; "
                        // separator leaves an empty entry between two names, which the whitespace
                        // check below drops.
                        string[] tempAddresses = emailPreferences.EmailAddress.Split(new char[] { ';', ',', ' ' });
                        foreach (string address in tempAddresses)
                        {
                            if (!string.IsNullOrWhiteSpace(address))
                            {
                                addresses.Add(address.Trim());
                            }
                        }

                        NotificationManager.NotifyBackupReport(addresses, backupReport, NotificationChannel.Email);
                    }
                }
            }
        }
        /// <summary>
        /// Negative IDs return false at once. Otherwise the answer comes from CMS when an admin
        /// token is available. Without a token it stays true and only an error is logged.
        /// </summary>
        private bool BeforeMailCheckCMS(int accountId)
        {
            using (new ScopeLog())
            {
                bool accountActive = true;

                if (accountId < 0)
                {
                    log.Info("invalid account ID." + accountId.ToString());
                    accountActive = false;
                    return accountActive;
                }

                // Get Admin token
                String adminToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
                if (!string.IsNullOrEmpty(adminToken))
                {
                    // Check CMS on mapped account id.

                    log.Info($"Checking CMS status for account {accountId}");
                    // A false answer also deactivates the cloud account below, so this check
                    // changes stored data as well as gating the email.
                    accountActive = _userManager.GetAccountStatusInCms(accountId, adminToken, " EmailFromApi-Watchdog ");

                    // The setting is read in seconds and converted to milliseconds. The thread
                    // blocks for that long after every CMS request, so each completion and each
                    // skipped run in UpdateQueuedBackupState waits this long.
                    int CMSSleepTime = Convert.ToInt32(YamlConfManager.GetScalarValue("appSetting", "CMSRequestSleepTime")) * 1000;

                    System.Threading.Thread.Sleep(CMSSleepTime);

                    if (!accountActive)
                    {
                        log.Info("Proceeding to update domainusername table.");
                        // Update db to mark account closed in CMS.
                        _userManager.DeactivateCloudAccount(accountId, false);
                        log.Info("Updated domainusername table.");
                        log.Info("Key:CMS-ClosedAccount:  AccountId: " + accountId.ToString()); // Use keyword for datadog.
                    }
                }
                else
                {
                    log.Error($"Can't check CMS for account {accountId} (admin token empty)");
                }
                return accountActive;
            }
        }
        /// <summary>
        /// The backup is stored as CANCELLED, and possibly mailed, before the agent is told to
        /// stop, so the recorded state is already written when the agent call runs.
        /// </summary>
        public void StopBackup(BackupReport backupReport)
        {
            using (new ScopeLog())
            {
                backupReport.CurrentState = Backup.BackupState.CANCELLED;
                CompleteBackup(backupReport);

                string agentKey = this.GetAgentKeyForBackup(backupReport.BackupId);
                var agentManager = new AgentManager(agentKey);

                agentManager.StopBackup(backupReport.BackupId);
                RSEDataAccess.RaiseBackupStopped(agentKey, backupReport.BackupId);
            }
        }

        public int InsertBackup(int backupConfigurationId, Backup.BackupState currentState)
        {
            using (new ScopeLog())
            {
                return backupDB.InsertBackup(backupConfigurationId, currentState);
            }
        }

        /// <summary>
        /// Back tests the previous slot and BackToBasic tests the slot two periods back; both need
        /// the clock to be more than five minutes past the current slot. Example for Back, hourly
        /// every hour from 00:00, at 10:07: current is 10:00 and previous is 09:00. A last queued
        /// time of 08:00 is before 09:00, so the result is true with 09:00 missed, while 09:00
        /// gives false. Any other action returns false with no time.
        /// </summary>
        public bool IsScheduledBackupMissed(BackupConfigurationSchedule backupSchedule, out DateTime? missedSchedule)
        {
            DateTime currentScheduledTime = GetCurrentlyScheduledTime(backupSchedule);
            DateTime? lastQueued = backupSchedule.LastQueuedTime;
            DateTime backupConfigScheduleTime = backupSchedule.InitialScheduledTime;

            if (backupSchedule.MissedBackupAction == ScheduleMissedBackupAction.Back)
            {
                DateTime lastScheduledTime = GetPreviouslyScheduledTime(backupSchedule);

                if (DateTime.UtcNow > currentScheduledTime.AddMinutes(5) &&
                    (!lastQueued.HasValue || lastQueued.Value < lastScheduledTime) &&
                   lastScheduledTime >= backupConfigScheduleTime)
                {
                        missedSchedule = lastScheduledTime;
                        return true;
                }
            }
            else if (backupSchedule.MissedBackupAction == ScheduleMissedBackupAction.BackToBasic)
            {
                // A miss is reported only when this two-back slot is on or after the initial
                // scheduled time, so nothing is reported until two periods after the first
                // scheduled run.
                DateTime scheduledTimeBeforeLastScheduledTime = GetOneBeforePreviouslyScheduledTime(backupSchedule);

                if (DateTime.UtcNow > currentScheduledTime.AddMinutes(5) &&
                    (!lastQueued.HasValue || lastQueued.Value < scheduledTimeBeforeLastScheduledTime) &&
                   scheduledTimeBeforeLastScheduledTime >= backupConfigScheduleTime)
                {
                    missedSchedule = scheduledTimeBeforeLastScheduledTime;
                    return true;
                }
            }
            
            missedSchedule = null;
            return false;
        }

        /// <summary>
        /// This function modifies backupschedule based on active values found in the cache,
        /// so backupschedule object is modified, but the manager need return it back also, 
        /// because the function is used in other places directly without any modification.
        /// </summary>
        public BackupConfigurationSchedule GetActiveBackupConfigurationScheduleTime(BackupConfigurationSchedule backupSchedule, DateTime utcTime)
        {
            using (new ScopeLog())
            {
                if (backupSchedule != null)
                {
                    //get time from cms if Schedule is daily or Schedule is weekly.
                    if (backupSchedule.Frequency == ScheduleFrequency.Daily || backupSchedule.Frequency == ScheduleFrequency.Weekly)
                    {
                        // The active block is looked up for the given UTC time. When one exists,
                        // its time of day replaces the schedule's, and for weekly schedules that
                        // already have a day set, its day name is parsed into DayOfWeek. A null
                        // block leaves the schedule unchanged.
                        ConfigurationManager cManager = new ConfigurationManager(_authorizationManager);
                        BackupConfigurationAgentScheduleBlock agentSchedule = cManager.GetActiveBackupSchedule(backupSchedule, utcTime);

                        if (agentSchedule != null)
                        {
                            backupSchedule.TimeOfDay = agentSchedule.TimeOfDay;

                            if (backupSchedule.Frequency == ScheduleFrequency.Weekly && backupSchedule.DayOfWeek.HasValue && agentSchedule.DayOfWeek != null)
                            {
                                backupSchedule.DayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), agentSchedule.DayOfWeek);
                            }
                        }
                    }
                }

                return backupSchedule;
            }
        }

        private DateTime GetOneBeforePreviouslyScheduledTime(BackupConfigurationSchedule backupSchedule)
        {
            return GetScheduledTime(backupSchedule, -2);
        }

        private DateTime GetPreviouslyScheduledTime(BackupConfigurationSchedule backupSchedule)
        {
            return GetScheduledTime(backupSchedule, -1);
        }

        private DateTime GetCurrentlyScheduledTime(BackupConfigurationSchedule backupSchedule)
        {
            return GetScheduledTime(backupSchedule, 0);
        }

        internal DateTime GetNextScheduledTime(BackupConfigurationSchedule backupSchedule)
        {
            return GetScheduledTime(backupSchedule, 1);
        }

        /// <summary>
        /// Returns the slot relativePeriod periods away from the latest slot at or before now: 0 is
        /// current, -1 previous, 1 next. The schedule argument is overlaid with the active agent
        /// schedule first, so the caller's object is changed.
        /// </summary>
        public DateTime GetScheduledTime(BackupConfigurationSchedule backupSchedule, int relativePeriod)
        {
            DateTime scheduledTime = DateTime.MinValue;
            DateTime utcTime = DateTime.UtcNow;
            
            backupSchedule = GetActiveBackupConfigurationScheduleTime(backupSchedule, utcTime);
            
            switch (backupSchedule.Frequency)
            {
                case ScheduleFrequency.Hourly: // HourInterval
                    scheduledTime = backupSchedule.InitialScheduledTime.ToUniversalTime();
                    TimeSpan timePassed = utcTime.Subtract(scheduledTime);
                    // Example: initial 00:00, every 6 hours, now 14:30. That is 14.5 hours passed,
                    // and floor(14.5 / 6) = 2, so period 0 gives 12:00 and -1 gives 06:00. Before
                    // the initial time the floor is negative and the slot falls earlier.
                    int numHourIntervals = (int)(Math.Floor(timePassed.TotalHours/backupSchedule.HourInterval.Value)) + relativePeriod;
                    scheduledTime = scheduledTime.AddHours(numHourIntervals*backupSchedule.HourInterval.Value);
                    break;
                case ScheduleFrequency.Daily: // TimeOfDay
                    scheduledTime = new DateTime(utcTime.Year, utcTime.Month, utcTime.Day, 0, 0, 0, DateTimeKind.Utc);
                    if (backupSchedule.TimeOfDay != null)
                    {
                        scheduledTime = scheduledTime.AddHours(DateTime.Parse(backupSchedule.TimeOfDay).Hour);
                        scheduledTime = scheduledTime.AddMinutes(DateTime.Parse(backupSchedule.TimeOfDay).Minute);
                        // A time still ahead today moves back a day, so period 0 is never in the
                        // future. Example: 22:00 at 10:00 gives yesterday 22:00, and -1 gives the
                        // day before. Without a time of day the result stays at today's midnight.
                        if (scheduledTime > DateTime.UtcNow)
                            scheduledTime = scheduledTime.AddDays(-1);
                        scheduledTime = scheduledTime.AddDays(relativePeriod);
                    }
                    break;
                case ScheduleFrequency.Weekly: // DayOfWeek
                    scheduledTime = new DateTime(utcTime.Year, utcTime.Month, utcTime.Day, 0, 0, 0, DateTimeKind.Utc);
                    if (backupSchedule.TimeOfDay != null)
                    {
                        scheduledTime = scheduledTime.AddHours(DateTime.Parse(backupSchedule.TimeOfDay).Hour);
                        scheduledTime = scheduledTime.AddMinutes(DateTime.Parse(backupSchedule.TimeOfDay).Minute);

                        // Walks forward from today's slot to the scheduled weekday, then steps
                        // back a week if that lands after now. Example: Monday 02:00 at Wednesday
                        // 09:00 reaches next Monday, which is in the future, so period 0 is this
                        // week's Monday 02:00.
                        while (backupSchedule.DayOfWeek.HasValue && scheduledTime.DayOfWeek != backupSchedule.DayOfWeek)
                        {
                            scheduledTime = scheduledTime.AddDays(1);
                        }
                        if (scheduledTime > DateTime.UtcNow)
                            scheduledTime = scheduledTime.AddDays(-7);
                        scheduledTime = scheduledTime.AddDays(7*relativePeriod);
                    }
                    break;
                // Manual schedules have no slots, so every relativePeriod gives MinValue.
                case ScheduleFrequency.Manual:
                    scheduledTime = DateTime.MinValue;
                    break;
            }

            return scheduledTime.ToUniversalTime();
        }

        /// <summary>
        /// Returns null when no completed report exists. Unless APIVisibility is "internal" in any
        /// letter case, each error entry's exception code, description and details are cleared
        /// first.
        /// </summary>
        public BackupReport GetCompletedBackupReport(int backupId)
        {
            using (new ScopeLog())
            {
                //get the backup report
                BackupReport backupReport = this.backupDB.GetCompletedBackupReport(backupId);
                if (backupReport == null)
                {
                    return null;
                }

                //hide the error code, exception details for public api
                if (YamlConfManager.GetScalarValue("appSetting", "APIVisibility").ToLowerInvariant() != "internal")
                {
                    if (backupReport.ErrorList != null)
                    {
                        foreach (BackupReportErrorList errorItem in backupReport.ErrorList)
                        {
                            errorItem.ExceptionCode = 0;
                            errorItem.ExceptionDesc = null;
                            errorItem.ExceptionDetails = null;
                        }
                    }
                }
                return backupReport;
            }
        }

        public List<Backup> GetQueuedBackups(int machineAgentId)
        {
            return this.backupDB.GetQueuedBackups(machineAgentId);
        }

        public List<Backup> GetRunningBackups(int machineAgentId)
        {
            return this.backupDB.GetRunningBackups(machineAgentId);
        }

        /// <summary>
        /// Every scheduled backup whose slot was missed becomes a MissedBackup carrying the missed
        /// time and the schedule's account ID.
        /// </summary>
        public List<MissedBackup> GetMissedBackups()
        {
            using (new ScopeLog())
            {
                List<MissedBackup> missedBackups = new List<MissedBackup>();

                IBackupConfigurationDataAccess backupConfigurationDataAccess = new BackupConfigurationDataAccess();
                List<BackupConfigurationSchedule> scheduledBackups = backupConfigurationDataAccess.GetAllScheduledBackups();

                foreach (BackupConfigurationSchedule backupSchedule in scheduledBackups)
                {
                    DateTime? missedSchedule = null;
                    if (IsScheduledBackupMissed(backupSchedule, out missedSchedule))
                    {
                        MissedBackup mBackup = new MissedBackup
                        {
                            BackupConfigurationId = backupSchedule.BackupConfigurationId,
                            ScheduledTime = missedSchedule,
                            AccountId = backupSchedule.AccountId // pass off account ID to know who this failure, decouple from CMS
                        };

                        missedBackups.Add(mBackup);
                    }
                }

                return missedBackups;
            }
        }
    }
}

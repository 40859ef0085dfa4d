using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.SiblingAPIs;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Backups
{
	/// <summary>
	/// Coordinates backup runs for scheduled machine backups: state changes, completion reports and
	/// notification emails, and the schedule arithmetic used to detect missed runs.
	/// </summary>
	public class BackupManager
	{
		private BackupDataAccess backupDB = new BackupDataAccess();
		private IBackupConfigurationDataAccess backupConfigDataAccess = new BackupConfigurationDataAccess();

		private readonly IUserManager _userManager;
		private readonly Authorization.IAuthorizationManager _authorizationManager;

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BackupManager));

		/// <summary>
		/// Only this constructor sets the authorization manager;
		/// GetActiveBackupConfigurationScheduleTime passes it to ConfigurationManager, so objects
		/// built with the other constructor hand it null.
		/// </summary>
		public BackupManager(Authorization.IAuthorizationManager authorizationManager)
		{
			IUserDataAccess userDataAccess = new UserDataAccess();
			_userManager = new UserManager(userDataAccess);
			_authorizationManager = authorizationManager;
		}

		public BackupManager(IUserManager userManager)
		{
			_userManager = userManager;
		}

		public List<CompletedBackup> GetCompletedBackups(int backupConfigurationId)
		{
			List<CompletedBackup> completedBackups = this.backupDB.GetCompletedBackups(backupConfigurationId);
			return completedBackups;
		}

		public List<RestorableBackup> GetBackupsAvailableForRestore()
		{
			using (new ScopeLog())
			{
				return backupDB.GetRestorableBackups();
			}
		}

		public Models.Backups.Backup GetBackup(int backupId)
		{
			Models.Backups.Backup backup = this.backupDB.GetBackup(backupId);
			return backup;
		}

		public Models.Backups.Backup GetBackup(int backupId, string sourceDatacenter)
		{
			using (new ScopeLog())
			{
				string currentDC = DorrevioUtil.GetWhereAmI();
				// An empty or null source datacenter means the backup is looked up locally.
				sourceDatacenter = string.IsNullOrEmpty(sourceDatacenter) ? currentDC : sourceDatacenter;

				if (sourceDatacenter == currentDC)
				{
					return GetBackup(backupId);
				}

				return CloudBackup.GetBackupRemote(backupId, sourceDatacenter, null);
			}
		}

		public void UpdateQueuedBackupState(int backupId, Models.Backups.Backup.BackupState currentState)
		{
			using (new ScopeLog())
			{
				// We know backupId is correct, so simply get its backupConfigurationId.
				int backupConfigurationId = backupDB.GetBackupConfigurationIdForBackup(backupId);

				// Set this queued backup to runningState
				UpdateBackupState(backupId, Models.Backups.Backup.BackupState.Running);

				// Leave only one queued backup and cancel/skip the rest (to reduce unnecessary backups caused by client downtime)
				List<Models.Backups.Backup> queuedBackupsToSkip = backupDB.GetQueuedBackupsForBackupConfiguration(backupConfigurationId).OrderByDescending(x => x.StateChangeTime).ToList();

				// The list is ordered newest first, so index 0 is the most recent queued backup
				// and is kept; every older queued backup is stopped and reported as skipped.
				if (queuedBackupsToSkip.Count > 0)
				{
					// Remove the most recent queued backup from the list of backups we want to cancel, it should be the one we set to running already
					queuedBackupsToSkip.RemoveAt(0);

					foreach (var backup in queuedBackupsToSkip)
					{
						var agentKey = GetAgentKeyForBackup(backup.ID);
						var activeAgentManagerObj = new Agent.AgentManager(agentKey);

						activeAgentManagerObj.StopBackup(backup.ID);

						BackupReport backupReport = new BackupReport();
						backupReport.BackupConfigurationId = backup.BackupConfigurationId;
						backupReport.BackupId = backup.ID;
						backupReport.CurrentState = Models.Backups.Backup.BackupState.Skipped;
						// Skipped runs never ran, so start and end are both stamped with the
						// current time.
						backupReport.StartedTime = DateTime.UtcNow;
						backupReport.EndedTime = DateTime.UtcNow;
						// Each skipped run goes through CompleteBackup, so it may send a failure
						// email if the configuration asks for failure notifications.
						CompleteBackup(backupReport);

						RSEDataAccess.RaiseBackupSkipped(agentKey, backup.ID);
					}
				}
			}
		}

		public void UpdateBackupState(int backupId, Models.Backups.Backup.BackupState currentState)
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
				return this.backupDB.GetAgentKeyForBackupConfiguration(backupConfigurationId);
			}
		}

		public string GetAgentKeyForBackup(int backupId)
		{
			return this.backupDB.GetAgentKeyForBackup(backupId);
		}

		public List<int> GetMachineSnapshots(int agentId)
		{
			var snapshots = this.backupDB.GetMachineSnapshots(agentId);
			return snapshots;
		}

		public bool IsDuplicateReport(BackupReport backupReport)
		{
			using (new ScopeLog())
			{
				return this.backupDB.IsDuplicateBackupReport(backupReport);
			}
		}

		public void CompleteBackup(BackupReport backupReport)
		{
			using (new ScopeLog())
			{
				// A report without an account id takes the account of the active login ticket;
				// this requires a ticket to be present for the current call.
				if (backupReport.AccountId <= 0)
				{
					int accountId = Convert.ToInt32(Dorrevio.Net.Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().AccountID);
					backupReport.AccountId = accountId;
				}

				// A run reported as successful but carrying errors is stored and emailed as
				// CompletedWithErrors.
				if (backupReport.CurrentState == Models.Backups.Backup.BackupState.CompletedSuccessfully && backupReport.TotalErrors > 0)
				{
					backupReport.CurrentState = Models.Backups.Backup.BackupState.CompletedWithErrors;
				}

				this.backupDB.CompleteBackup(backupReport);
				this.UpdateBackupState(backupReport.BackupId, backupReport.CurrentState);

				//Notifications
				EmailPreferences backupEmailPreference = this.backupConfigDataAccess.GetEmailPreferences(backupReport.BackupConfigurationId);
				// The report is already saved and the state updated before this check, so a closed
				// account still gets its backup recorded; only the email is suppressed.
				bool checkPrevirusGlitch = this.BeforeMailCheckCMS(backupReport.AccountId);
				if (!checkPrevirusGlitch)
					return;
				if (backupEmailPreference != null)
				{
					bool shouldNotify = false;
					switch (backupReport.CurrentState)
					{
						case Models.Backups.Backup.BackupState.CompletedSuccessfully:
						case Models.Backups.Backup.BackupState.CompletedWithErrors:
							if (backupEmailPreference.CompletedNotification)
								shouldNotify = true;
							break;
						case Models.Backups.Backup.BackupState.Failed:
						case Models.Backups.Backup.BackupState.TimedOut:
						case Models.Backups.Backup.BackupState.Skipped:
						case Models.Backups.Backup.BackupState.Stopped:
							if (backupEmailPreference.FailedNotification)
								shouldNotify = true;
							break;
						default:
							break;
					}
					if (shouldNotify)
					{
						// Addresses may be separated by semicolons, commas or spaces; empty pieces
						// from repeated separators are dropped and the rest trimmed.
						string[] addresses = backupEmailPreference.EmailAddress.Split(new char[] { ';', ',', ' ' });
						List<string> to = new List<string>();
						foreach (string address in addresses)
						{
							if (!string.IsNullOrWhiteSpace(address))
							{
								to.Add(address.Trim());
							}
						}
						NotificationManager.NotifyBackupReport(to, backupReport, NotificationChannel.Email);
					}
				}
			}
		}

		/// <summary>
		/// Returns false when no email should go out. A negative id returns false without any
		/// outside call; zero is passed through to the account status check.
		/// </summary>
		private bool BeforeMailCheckCMS(int accountId)
		{
			using (new ScopeLog())
			{
				//checking the closed account 
				bool shouldNotify = true;
				if (accountId < 0)
				{
					BackupManager.log.Info("invalid account ID." + accountId.ToString());
					shouldNotify = false;
					return shouldNotify;
				}

				// If no admin token is available the account cannot be checked and notification
				// goes ahead.
				var adminAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
				if (!string.IsNullOrEmpty(adminAuthToken))
				{
					log.Info($"Checking CMS status for account {accountId}");

					shouldNotify = _userManager.GetAccountStatusInCms(accountId, adminAuthToken, " EmailFromApi-Watchdog ");

					//waiting the configured number of seconds after api call
					System.Threading.Thread.Sleep(Convert.ToInt32(YamlConfManager.GetScalarValue("appSetting", "CMSRequestSleepTime")) * 1000);

					if (!shouldNotify)
					{
						//preventing further notification
						BackupManager.log.Info("Proceeding to update domainusername table.");
						// A closed account is deactivated here so later reports are not emailed
						// either.
						this._userManager.DeactivateCloudAccount(accountId, false);
						BackupManager.log.Info("Updated domainusername table.");
						BackupManager.log.Info("Key:CMS-ClosedAccount:  AccountId: " + accountId.ToString());
					}
				}
				else
				{
					log.Error($"Can't check CMS for account {accountId} (admin token empty)");
				}

				return shouldNotify;
			}
		}

		public void StopBackup(BackupReport backupReport)
		{
			using (new ScopeLog())
			{
				// The stopped state is recorded and notified before the agent is told to stop.
				backupReport.CurrentState = Models.Backups.Backup.BackupState.Stopped;
				CompleteBackup(backupReport);

				string agentKey = GetAgentKeyForBackup(backupReport.BackupId);
				var activeAgentManagerObj = new Agent.AgentManager(agentKey);
				activeAgentManagerObj.StopBackup(backupReport.BackupId);

				RSEDataAccess.RaiseBackupStopped(agentKey, backupReport.BackupId);
			}
		}

		public int InsertBackup(int backupConfigurationId, Models.Backups.Backup.BackupState currentState)
		{
			using (new ScopeLog())
			{
				var backupId = this.backupDB.InsertBackup(backupConfigurationId, currentState);
				return backupId;
			}
		}

		/// <summary>
		/// IF the Configuration is configured so a Missed Backup Action will notify/run upon a missed schedule
		/// Returns true where Missed Backup Action is configured and a scheduled Backup is missed.
		/// </summary>
		/// <param name="backupSchedule"></param>
		/// <returns></returns>
		public bool IsScheduledBackupMissed(BackupConfigurationSchedule backupSchedule, out DateTime? missedSchedule)
		{
			var scheduledTime = this.GetCurrentlyScheduledTime(backupSchedule);
			var lastQueuedTime = backupSchedule.LastQueuedTime;
			var initialScheduleTime = backupSchedule.InitialScheduledTime;

			if (backupSchedule.MissedBackupAction == ScheduleMissedBackupAction.RunOnLastKnownGoodSchedule)
			{
				var previouslyScheduledTime = GetPreviouslyScheduledTime(backupSchedule);

				// The five-minute buffer absorbs clock differences between the backup server and
				// the database server, so a run due just now is not flagged as missed.
				if (DateTime.UtcNow > scheduledTime.AddMinutes(5))	//buffer period to account for inherent lag in clocks of backup server and DB service server
				{
					if (!lastQueuedTime.HasValue || lastQueuedTime.Value < previouslyScheduledTime)
					{
						// This mode, like the relative mode below, compares the earlier slot with
						// the initial time.
						if (previouslyScheduledTime >= initialScheduleTime)
						{
							missedSchedule = previouslyScheduledTime;
							return true;
						}
					}
				}
			}
			else if (backupSchedule.MissedBackupAction == ScheduleMissedBackupAction.RunOnRelativeSchedule)
			{
				// Looks two periods back, so with daily 02:00 checked on day 10 at 03:00, the slot
				// tested is day 8 at 02:00.
				var previouslyScheduledTime = GetOneBeforePreviouslyScheduledTime(backupSchedule);

				if (DateTime.UtcNow > scheduledTime.AddMinutes(5))	//buffer period to account for inherent lag in clocks of backup server and DB service server
				{
					if (!lastQueuedTime.HasValue || lastQueuedTime.Value < previouslyScheduledTime)
					{
						if (previouslyScheduledTime >= initialScheduleTime)
						{
							missedSchedule = previouslyScheduledTime;
							return true;
						}
					}
				}
			}

			missedSchedule = null;
			return false;
		}

		/// <summary>
		/// Mutates and returns the same schedule object: TimeOfDay, and for weekly schedules
		/// DayOfWeek, are overwritten with the block active at the given time. Null input returns
		/// null.
		/// </summary>
		public BackupConfigurationSchedule GetActiveBackupConfigurationScheduleTime(BackupConfigurationSchedule backupSchedule,
			DateTime utcTime)
		{
			using (new ScopeLog())
			{
				// Where this configuration schedule has a engage window, fetch the active schedule time
				if (backupSchedule != null)
				{
					if ((backupSchedule.Frequency == ScheduleFrequency.Daily ||
						 backupSchedule.Frequency == ScheduleFrequency.Weekly))
					{
						// Weekly schedule type has same hour blocks as daily, but only set on the applicable day of the week
						var configurationManagerObj = new ConfigurationManager(_authorizationManager);
						var activeScheduleTimeBlock = configurationManagerObj.GetActiveBackupSchedule(backupSchedule,
							utcTime);

						if (activeScheduleTimeBlock != null)
						{
							backupSchedule.TimeOfDay = activeScheduleTimeBlock.TimeOfDay;

							if (backupSchedule.Frequency == ScheduleFrequency.Weekly)
							{
								if (backupSchedule.DayOfWeek != null && activeScheduleTimeBlock.DayOfWeek != null)
								{
									backupSchedule.DayOfWeek =
										(DayOfWeek)Enum.Parse(typeof(DayOfWeek), activeScheduleTimeBlock.DayOfWeek);
								}
							}
						}
					}
				}

				return backupSchedule;
			}
		}


		/// <summary>
		/// Based upon the current schedule frequency calculate the UTC DateTime of when the Relativity Backup Client, Schedule Backup previously ran.
		/// </summary>
		/// <param name="backupSchedule"></param>
		/// <returns></returns>
		private DateTime GetOneBeforePreviouslyScheduledTime(BackupConfigurationSchedule backupSchedule)
		{
			return GetScheduledTime(backupSchedule, relativePeriod: -2);
		}

		/// <summary>
		/// Based upon the current schedule frequency calculate the UTC DateTime of when the Relativity Backup Client, Schedule Backup previously ran.
		/// </summary>
		/// <param name="backupSchedule"></param>
		/// <returns></returns>
		private DateTime GetPreviouslyScheduledTime(BackupConfigurationSchedule backupSchedule)
		{
			return GetScheduledTime(backupSchedule, relativePeriod: -1);
		}

		/// <summary>
		/// Based upon the current schedule frequency calculate the UTC DateTime of when the Relativity Backup Client, Schedule Backup should run.
		/// </summary>
		/// <param name="backupSchedule"></param>
		/// <returns></returns>
		private DateTime GetCurrentlyScheduledTime(BackupConfigurationSchedule backupSchedule)
		{
			return GetScheduledTime(backupSchedule, relativePeriod: 0);
		}

		/// <summary>
		/// Based upon the current schedule frequency calculate the UTC DateTime of the Relativity Backup Client, Schedule Backup will run next.
		/// </summary>
		/// <param name="backupSchedule"></param>
		/// <returns></returns>
		internal DateTime GetNextScheduledTime(BackupConfigurationSchedule backupSchedule)
		{
			return GetScheduledTime(backupSchedule, relativePeriod: 1);
		}

		/// <summary>
		/// Based upon the current schedule frequency calculate the UTC DateTime of the Relativity Backup Client, Schedule Backup whichever is configured for the time given.
		/// </summary>
		/// <param name="backupSchedule"></param>
		/// <returns></returns>
		public DateTime GetScheduledTime(BackupConfigurationSchedule backupSchedule, int relativePeriod)
		{
			// OnDemand schedules and daily or weekly schedules without a TimeOfDay return
			// DateTime.MinValue.
			DateTime nextScheduledDT = DateTime.MinValue;
			var utcDT = DateTime.UtcNow;

			// Where this configuration schedule has a engage window, fetch the active schedule time
			backupSchedule = GetActiveBackupConfigurationScheduleTime(backupSchedule, utcDT);

			switch (backupSchedule.Frequency)
			{
				case ScheduleFrequency.HourInterval:

					// Note backupSchedule.InitialScheduledTime is DateTime UTC
					nextScheduledDT = backupSchedule.InitialScheduledTime.ToUniversalTime();

					// If where this schedule is still slightly in the future, there is no need to recalculate the last scheduled time backup attempt.
					var timeDiff = utcDT.Subtract(nextScheduledDT);

					// Example: initial 00:00, interval 6 hours, now 14:30, period 0 gives
					// floor(14.5/6)=2, so 12:00; period -1 gives 06:00. Floor keeps the result at
					// or before now, including times before the initial time.
					var interval = (int)Math.Floor(timeDiff.TotalHours / backupSchedule.HourInterval.Value) + relativePeriod;

					nextScheduledDT = nextScheduledDT.AddHours((double)(interval * backupSchedule.HourInterval.Value));
					break;
				case ScheduleFrequency.Daily:
					nextScheduledDT = new DateTime(utcDT.Year, utcDT.Month, utcDT.Day, 0, 0, 0, DateTimeKind.Utc);

					if (backupSchedule.TimeOfDay != null)
					{
						nextScheduledDT = nextScheduledDT.AddHours(DateTime.Parse(backupSchedule.TimeOfDay).Hour);
						nextScheduledDT = nextScheduledDT.AddMinutes(DateTime.Parse(backupSchedule.TimeOfDay).Minute);

						// If today's time of day has not come yet, step back a day so period 0 is
						// the latest slot not after now.
						if (nextScheduledDT > DateTime.UtcNow)
						{
							nextScheduledDT = nextScheduledDT.AddDays(-1);
						}

						nextScheduledDT = nextScheduledDT.AddDays(relativePeriod);
					}
					break;
				case ScheduleFrequency.Weekly:
					nextScheduledDT = new DateTime(utcDT.Year, utcDT.Month, utcDT.Day, 0, 0, 0, DateTimeKind.Utc);

					if (backupSchedule.TimeOfDay != null)
					{
						nextScheduledDT = nextScheduledDT.AddHours(DateTime.Parse(backupSchedule.TimeOfDay).Hour);
						nextScheduledDT = nextScheduledDT.AddMinutes(DateTime.Parse(backupSchedule.TimeOfDay).Minute);

						// Moves forward to the configured weekday; the step back below then makes
						// period 0 the latest weekly slot not after now.
						while (backupSchedule.DayOfWeek.HasValue && nextScheduledDT.DayOfWeek != backupSchedule.DayOfWeek)
							nextScheduledDT = nextScheduledDT.AddDays(1);

						if (nextScheduledDT > DateTime.UtcNow)
						{
							nextScheduledDT = nextScheduledDT.AddDays(-7);
						}

						nextScheduledDT = nextScheduledDT.AddDays(7 * relativePeriod);
					}
					break;
				case ScheduleFrequency.OnDemand:
					// N/A
					nextScheduledDT = DateTime.MinValue;
					break;
			}

			return nextScheduledDT.ToUniversalTime();
		}

		public BackupReport GetCompletedBackupReport(int backupId)
		{
			using (new ScopeLog())
			{
				var backupReport = backupDB.GetCompletedBackupReport(backupId);

				if (backupReport == null)
				{
					return null;
				}

				// Any visibility setting other than "internal" strips exception codes and details
				// from the returned report.
				if (YamlConfManager.GetScalarValue("appSetting", "APIVisibility").ToLowerInvariant() != "internal")
				{
					// Hide exception codes & descriptions from external visibility APIs
					if (backupReport.ErrorList != null)
					{
						foreach (var errorListItem in backupReport.ErrorList)
						{
							errorListItem.ExceptionCode = 0;
							errorListItem.ExceptionDesc = null;
							errorListItem.ExceptionDetails = null;
						}
					}
				}

				return backupReport;
			}
		}

		public List<Models.Backups.Backup> GetQueuedBackups(int machineAgentId)
		{
			List<Models.Backups.Backup> getQueuedBackups = this.backupDB.GetQueuedBackups(machineAgentId);
			return getQueuedBackups;
		}
		public List<Models.Backups.Backup> GetRunningBackups(int machineAgentId)
		{
			List<Models.Backups.Backup> getQueuedBackups = this.backupDB.GetRunningBackups(machineAgentId);
			return getQueuedBackups;
		}

		public List<MissedBackup> GetMissedBackups()
		{
			using (new ScopeLog())
			{
				List<MissedBackup> missedBackups = new List<MissedBackup>();

				List<BackupConfiguration> allbackupConfigurations = new List<BackupConfiguration>();

				IBackupConfigurationDataAccess backupConfigurationDataAccess = new BackupConfigurationDataAccess();

				var scheduledBackups = backupConfigurationDataAccess.GetAllScheduledBackups();

				foreach (BackupConfigurationSchedule scheduledBackup in scheduledBackups)
				{
					DateTime? missedSchedule = null;

					// Each schedule's missed time is worked out relative to the current time of
					// this call.
					if (IsScheduledBackupMissed(scheduledBackup, out missedSchedule))
					{
						MissedBackup missedBackup = new MissedBackup();

						missedBackup.BackupConfigurationId = scheduledBackup.BackupConfigurationId;

						missedBackup.ScheduledTime = missedSchedule;
						missedBackup.AccountId = scheduledBackup.AccountId;
						missedBackups.Add(missedBackup);
					}
				}
				return missedBackups;
			}
		}
	}
}

/*
 * Holds the editable settings of one backup job (source machine, name, retention, schedule,
 * notifications and the file inclusion and exclusion lists) and converts them to and from the
 * stored models. Validate enforces the cross-field rules that single-property attributes cannot
 * express: which schedule fields a frequency demands or forbids, a resolvable time zone,
 * notification settings, and consistent inclusion and exclusion paths. Saving goes through the
 * BackupConfigurationDetails conversion. Its schedule part turns the 12-hour local start time into
 * a 24-hour UTC string and shifts DayOfWeekId when that crosses midnight. Loading goes through the
 * reverse operator, which converts the UTC time back into the schedule's zone and undoes the day
 * shift. The schedule conversion parses Frequency, the time and the zone without guarding, so
 * Validate has to pass first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Validation;
using Dorrevio.Net.ViewModels.BackupsAndRestores;

namespace Dorrevio.Net.ViewModels.Backups
{
    /// <summary>
    /// The attributes on the properties below check single fields, while the Validate override
    /// checks how fields combine.
    /// </summary>
    public class BackupConfigurationViewModel : ViewModelBase
    {
        /// <summary>
        /// Files and folders to back up. Validate requires at least one, and the first entry's path
        /// decides the separator used by every nesting check.
        /// </summary>
        public List<BackupRestoreFileViewModel> Inclusions { get; set; }
        /// <summary>
        /// Files and folders to skip. It may be null, which Validate and the outgoing conversion
        /// both treat as no exclusions.
        /// </summary>
        public List<BackupRestoreFileViewModel> Exclusions { get; set; }
		
		public BackupConfigurationViewModel()
		{
			// New instances start with action id 1, including those created by the load conversion
			// before it copies the stored action, so the property holds a value even when no input
			// sets it.
			this.MissedBackupActionId = 1;
		}

		
		/// <summary>
		/// Yields one ValidationResult per broken rule, keyed to the member name the view shows it
		/// under. Results are produced lazily, so nothing runs until the caller enumerates, and a
		/// broken rule does not stop later ones.
		/// </summary>
		public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			// All three flags start true, so a Frequency that matches none of the four names below
			// demands a start time, a day of week and an interval together.
			bool TimeOfDayMustBeIncluded = true;
			bool RequiresDayOfWeek = true;
            bool RequiresHourInterval = true;

            // Based on the schedule frequency, determine what fields need to be validated
            if (this.Frequency == ScheduleFrequency.Daily.ToString())
			{
				TimeOfDayMustBeIncluded = true;
                RequiresDayOfWeek = false;
                RequiresHourInterval = false;
			}
			else if (this.Frequency == ScheduleFrequency.Hourly.ToString())
			{
				TimeOfDayMustBeIncluded = false;
                RequiresDayOfWeek = false;
                RequiresHourInterval = true;                
			}
			else if (this.Frequency == ScheduleFrequency.Weekly.ToString())
			{
				TimeOfDayMustBeIncluded = true;
                RequiresDayOfWeek = true;
                RequiresHourInterval = false;
			}
			else if (this.Frequency == ScheduleFrequency.Manually.ToString())
			{
				TimeOfDayMustBeIncluded = false;
                RequiresDayOfWeek = false;
                RequiresHourInterval = false;
			}

            // Validate a combination of the start time hour, start time minute, and start time AM/PM fields if the schedule frequency
            // is daily or weekly
            if (TimeOfDayMustBeIncluded)
			{
				if (!StartTimeHour.HasValue)
				{
                    yield return new ValidationResult("Start time hour is required.", new List<string>() { "StartTimeHour" });
                }

                if (!StartTimeMinute.HasValue)
				{
                    yield return new ValidationResult("Start time minute is required.", new List<string>() { "StartTimeMinute" });
                }

                if (String.IsNullOrEmpty(StartTimeAmPm))
				{
                    yield return new ValidationResult("Start time AM/PM is required.", new List<string>() { "StartTimeAmPm" });
                }

                // The combined time is checked only when all three parts are present. Example:
                // hour 9, minute 5 and "pm" become "9:5 PM", which TryParse accepts under the
                // current culture; the parsed value itself is discarded.
                if (StartTimeHour.HasValue && StartTimeMinute.HasValue && !String.IsNullOrEmpty(StartTimeAmPm))
				{
                    DateTime startTime = new DateTime();
					// The result is keyed to TimeOfDay rather than to any of the three inputs,
					// because the problem lies in their combination.
					if (!DateTime.TryParse(string.Format("{0}:{1} {2}", StartTimeHour, StartTimeMinute, StartTimeAmPm.ToUpper()), out startTime))
					{
                        yield return new ValidationResult("Start time is not valid.", new List<string>() { "TimeOfDay" });
                    }
                }
			}
			else
			{
				// Hourly and manual schedules must leave the start time empty, so the schedule
				// conversion stores no TimeOfDay for them.
				if (StartTimeHour.HasValue)
				{
                    yield return new ValidationResult("Start time hour should not have a value.", new List<string>() { "StartTimeHour" });
                }

                if (StartTimeMinute.HasValue)
				{
                    yield return new ValidationResult("Start time minute should not have a value.", new List<string>() { "StartTimeMinute" });
                }

                if (!String.IsNullOrEmpty(StartTimeAmPm))
				{
                    yield return new ValidationResult(string.Format("Start time AM/PM should not have a value."), new List<string>() { "StartTimeAmPm" });
                }
            }

            // Validate the day of week field if the schedule frequency is weekly
            if (RequiresDayOfWeek)
			{
				if (!DayOfWeekId.HasValue)
				{
                    yield return new ValidationResult("Day of week is required.", new List<string>() { "DayOfWeekId" });
                }
			}
			else
			{
				// Daily and hourly schedules must leave the day empty, so the UTC day shift in the
				// schedule conversion has no day to move for them.
				if (DayOfWeekId.HasValue)
				{
                    yield return new ValidationResult("Day of week should not have a value.", new List<string>() { "DayOfWeekId" });
                }
			}

            // Validate the interval field if the schedule frequency is hourly
            if (RequiresHourInterval)
			{
				if (!HourInterval.HasValue)
				{
                    yield return new ValidationResult("Interval is required.", new List<string>() { "HourInterval" });
				}
			}
			else
			{
				if (HourInterval.HasValue)
				{
                    yield return new ValidationResult("Interval should not have a value.", new List<string>() { "HourInterval" });
                }
			}

            // Validate the time zone id field
            bool isValidTimezone = false;
			// FindSystemTimeZoneById throws for a null or unknown id. The exception is caught and
			// only a flag is set, because C# does not allow a yield return inside a try block that
			// has a catch clause.
			try
			{
				TimeZoneInfo timezone = TimeZoneInfo.FindSystemTimeZoneById(this.TimeZoneId);
				isValidTimezone = true;
			}
			catch (System.Exception ex)
			{
                DorrevioException.LogException("Please provide a valid Time Zone.", ERROR_CODE.InvalidAttribute, ERROR_SEVERITY.Severe, ex);
                isValidTimezone = false;
			}

			if (!isValidTimezone)
			{
                yield return new ValidationResult("Please provide a valid Time Zone.", new List<string>() { "TimeZoneId" });
            }

			// Validate the notify failure checkbox
			if (!this.NotifyFailure)
			{
                // Failure notifications are mandatory: turning them off is itself an error,
                // reported against the email field. As a result, the email check below runs
                // whenever validation passes.
                yield return new ValidationResult("Please turn on failure notifications.", new List<string>() { "EmailAddress" });
            }

            // Validate the notify email address if notify success or notify failure is turn on
			if (this.NotifySuccess || this.NotifyFailure)
			{
				EmailFormat emailFormat = new EmailFormat();
				// NotifyRecipients is checked by EmailFormat as one string. An empty value and a
				// malformed value get different messages.
				if(string.IsNullOrEmpty(this.NotifyRecipients))
				{
                    yield return new ValidationResult("Please enter a notification email address.", new List<string>() { "EmailAddress" });
                }
				else if (!emailFormat.IsValid(this.NotifyRecipients))
				{
                    yield return new ValidationResult("Please enter a valid formatted email address.", new List<string>() { "EmailAddress" });
                }
            }

			// A null or empty list skips every path check, since all later rules compare against
			// the inclusions.
			if (this.Inclusions == null || (this.Inclusions != null && this.Inclusions.Count == 0))
			{
                yield return new ValidationResult("Please include at least one file or folder.", new List<string>() { "Inclusions" });
            }
			else
			{
                // Construct a file separator based on the windows or linux paths.
               char fileSeparator = '/';
                // Only the first inclusion decides the separator. Example: "C:\Data" does not
                // start with '/', so '\\' is used for all paths, while "/home/user" keeps '/'. A
                // blank first path also keeps '/'.
                if (this.Inclusions != null && this.Inclusions.Count > 0 && !string.IsNullOrWhiteSpace(this.Inclusions.First().FilePath) && this.Inclusions.First().FilePath[0] != fileSeparator)
                {
                    fileSeparator = '\\';
                }

				foreach (BackupRestoreFileViewModel bcFile in this.Inclusions)
				{
					// Two entries with identical paths produce this result twice, once while
					// visiting each of them.
					if (this.Inclusions.Any(i => i != bcFile && i.FilePath == bcFile.FilePath))
                    {
                        yield return new ValidationResult("Please only specify one inclusion per file path.", new List<string>() { "Inclusions" });
                    }

                    // A path listed in both lists is reported once for each inclusion that carries
                    // it.
                    if (this.Exclusions != null && this.Exclusions.Any(e => e.FilePath == bcFile.FilePath))
                    {
                        yield return new ValidationResult("Please only specify one inclusion or exclusion rule per file path.", new List<string>() { "Inclusions", "Exclusions" });
                    }

					// An entry counts as inside an included folder when its path starts with the
					// folder path and that path ends in the separator, or when it starts with the
					// folder path plus the separator. Example with '/': folder "/home" covers
					// "/home/a" but not "/homework", and folder "/home/" covers "/home/a".
					if (this.Inclusions.Any(i => i != bcFile && i.FileItemType == FileItemType.Folder.ToString() && (bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString()) || bcFile.FilePath.StartsWith(i.FilePath + fileSeparator.ToString()))))
					{
                        yield return new ValidationResult("Please do not explicitly include any files already included under a folder.", new List<string>() { "Inclusions" });
                    }

                    // This test is a plain prefix match on the excluded folder's path, without the
                    // separator rule used above. Example: excluded folder "/tmp" matches the
                    // inclusion "/tmp/a".
                    if (this.Exclusions != null && this.Exclusions.Any(e => e.FileItemType == FileItemType.Folder.ToString() && (bcFile.FilePath.StartsWith(e.FilePath))))
					{
                        yield return new ValidationResult("Please do not include any files or folders within an excluded folder.", new List<string>() { "Inclusions" });
                    }
				}

                // Inclusions is non-null and non-empty in this branch, so the Any calls on it
                // below always have a list to scan.
                if (this.Exclusions != null)
				{
					foreach (BackupRestoreFileViewModel bcFile in this.Exclusions)
					{
						if (this.Exclusions.Any(e => e != bcFile && e.FilePath == bcFile.FilePath))
                        {
                            yield return new ValidationResult("Please only specify one exclusion per file path.", new List<string>() { "Exclusions" });
                        }


                        // The same folder-boundary rule as for inclusions, applied among the
                        // exclusions themselves.
                        if (this.Exclusions.Any(e => e != bcFile && e.FileItemType == FileItemType.Folder.ToString() && ((bcFile.FilePath.StartsWith(e.FilePath) && e.FilePath.EndsWith(fileSeparator.ToString())) || bcFile.FilePath.StartsWith(e.FilePath + fileSeparator.ToString()))))
						{
                            yield return new ValidationResult("Please do not explicitly exclude any files already excluded under a folder.", new List<string>() { "Exclusions" });
                        }

                        // Every exclusion needs an included folder above it, under the same
                        // boundary rule. An exclusion with a blank path, or one that sits only
                        // under included files, fails. Example: included folder "/data" lets
                        // "/data/cache" pass, while "/logs/x" fails.
                        if (!this.Inclusions.Any(i => i.FileItemType == FileItemType.Folder.ToString() && !string.IsNullOrWhiteSpace(bcFile.FilePath) && (bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString()) || bcFile.FilePath.StartsWith(i.FilePath + fileSeparator.ToString()))))
						{
                            yield return new ValidationResult("Each exclusion must be under an included folder.", new List<string>() { "Exclusions" });
                        }
                    }
				}
			}
		}

        #region Properties
		[Required]
        public int BackupConfigurationId { get; set; }

		[Required(ErrorMessageResourceName = "BackupConfigurationComputerRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int MachineAgentId { get; set; }
        /// <summary>
        /// These machine details, like the run times and status below, are set by the load
        /// conversion. The BackupConfiguration, schedule and EmailPreferences conversions do not
        /// copy them.
        /// </summary>
        public string MachineName { get; set; }
        public string Datacenter { get; set; }
        public string Flavor { get; set; }

        public bool IsEncrypted { get; set; }
        public RSAPublicKeyPair EncryptionKey { get; set; }

        // Backup configuration fields

        [Required(ErrorMessageResourceName = "BackupConfigurationNameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [BackupConfigurationNameLength(ErrorMessageResourceName = "BackupConfigurationNameLength", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string BackupConfigurationName { get; set; }

        [Required]
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// RegularExpressionAttribute tests the number's string form and needs the whole string to
        /// match, so 30 passes and 300 fails.
        /// </summary>
        [Required(ErrorMessageResourceName = "BackupConfigurationVersionRetentionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [System.ComponentModel.DataAnnotations.RegularExpression(@"(0|30|60)", ErrorMessage = "Version Retention must be 0 (indefinite), 30, or 60 days.")]
        public int VersionRetention { get; set; }

        // Backup schedule fields

        public int BackupConfigurationScheduleId { get; set; }

        [Required(ErrorMessageResourceName = "BackupConfigurationMissedBackupRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int MissedBackupActionId { get; set; }

        /// <summary>
        /// Validate compares Frequency to the enum names with case-sensitive equality, and the
        /// schedule conversion's Enum.Parse is case-sensitive as well.
        /// </summary>
        [Required(ErrorMessageResourceName = "BackupConfigurationFrequencyRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [System.ComponentModel.DataAnnotations.RegularExpression("^(Manually|Hourly|Daily|Weekly)*$", ErrorMessage = "Frequency must be Manually, Hourly, Daily, or Weekly")]
        public string Frequency { get; set; }

        /// <summary>
        /// Uses a 12-hour clock: the hour runs 1 to 12, and StartTimeAmPm supplies the half of the
        /// day.
        /// </summary>
        [Range(1, 12, ErrorMessageResourceName = "StartTimeHourRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? StartTimeHour { get; set; }

        [Range(0, 59, ErrorMessageResourceName = "StartTimeMinuteRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? StartTimeMinute { get; set; }

        [AMPMFormat(ErrorMessageResourceName = "AMPMFormat", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string StartTimeAmPm { get; set; }

        /// <summary>
        /// Cast directly to System.DayOfWeek, so 0 is Sunday and 6 is Saturday. The schedule
        /// conversion may change this value in place.
        /// </summary>
        [Range(0, 6, ErrorMessageResourceName = "DayOfWeekRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? DayOfWeekId { get; set; }

        [Range(1, 23, ErrorMessageResourceName = "HourIntervalRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? HourInterval { get; set; }

        /// <summary>
        /// Must be an id that TimeZoneInfo.FindSystemTimeZoneById accepts. Validate checks it, and
        /// both time conversions look it up.
        /// </summary>
        [Required(ErrorMessageResourceName = "TimeZoneRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string TimeZoneId { get; set; }
        public DateTime? NextScheduledRunTime { get; set; }
        public DateTime? LastRunTime { get; set; }
        public int? LastRunBackupReportId { get; set; }

        // Notification

        public string NotifyRecipients { get; set; }
        public bool NotifySuccess { get; set; }
        public bool NotifyFailure { get; set; }

        public string BackupPrescript { get; set; }
        public string BackupPostscript { get; set; }

        public string LastBackupStatus { get; set; }
        #endregion

        /// <summary>
        /// Builds the configuration record. The source machine is created with the LinuxSemiManaged
        /// flavor, and only its ID is taken from MachineAgentId. Flavor, IsDeleted and the run
        /// fields are not copied.
        /// </summary>
        public static implicit operator BackupConfiguration(BackupConfigurationViewModel viewModel)
        {
            BackupConfiguration model = new BackupConfiguration()
            {
                SourceMachine = MachineAgent.Create(Dorrevio.Net.Models.Flavor.LinuxSemiManaged)
            };

            model.SourceMachine.ID = viewModel.MachineAgentId;
            model.ID = viewModel.BackupConfigurationId;
            model.BackupConfigurationName = viewModel.BackupConfigurationName;
            model.IsActive = viewModel.IsActive;
            model.NumVersionRetenDays = viewModel.VersionRetention;
            model.PrescriptFilename = viewModel.BackupPrescript;
            model.PostscriptFilename = viewModel.BackupPostscript;

            return model;
        }

        /// <summary>
        /// The schedule is cast explicitly because its operator is declared explicit. Each
        /// inclusion and exclusion goes through its own cast to BackupRestoreFile.
        /// </summary>
        public static implicit operator BackupConfigurationDetails(BackupConfigurationViewModel viewModel)
        {
            // Inclusions must be non-null here, because ConvertAll is called on it; null
            // Exclusions become an empty list. The schedule cast applies the UTC shift and may
            // change DayOfWeekId on this instance.
            return new BackupConfigurationDetails(
                viewModel,
                (BackupConfigurationSchedule)viewModel,
                viewModel,
                viewModel.Inclusions.ConvertAll((i) => (BackupRestoreFile)i),
                viewModel.Exclusions == null ? new List<BackupRestoreFile>() : viewModel.Exclusions.ConvertAll((e) => (BackupRestoreFile)e)
            );
        }

        /// <summary>
        /// Enum.Parse throws for a null or unknown Frequency, DateTime.Parse throws for a time that
        /// TryParse would reject, and FindSystemTimeZoneById throws for a bad zone, so this cast
        /// relies on a passed Validate.
        /// </summary>
        public static explicit operator BackupConfigurationSchedule(BackupConfigurationViewModel vm)
        {
            BackupConfigurationSchedule newSchedule = new BackupConfigurationSchedule()
            {
                ID = vm.BackupConfigurationScheduleId,
                BackupConfigurationId = vm.BackupConfigurationId,
                Frequency = (ScheduleFrequency)Enum.Parse(typeof(ScheduleFrequency), vm.Frequency),
                HourInterval = vm.HourInterval,
                DayOfWeek = vm.DayOfWeekId.HasValue ? (DayOfWeek?)vm.DayOfWeekId.Value : null,
                MissedBackupAction = (ScheduleMissedBackupAction)vm.MissedBackupActionId,
                TimeZoneId = vm.TimeZoneId
            };

            // This is to adjust the schedule interval to the localized values the customer.
            string utcTime = null;
            // Without all three time parts, as for hourly and manual schedules, TimeOfDay stays
            // null and DayOfWeekId is left unchanged.
            if (vm.StartTimeHour.HasValue && vm.StartTimeMinute.HasValue && !string.IsNullOrEmpty(vm.StartTimeAmPm))
            {
                // localize the selected backup time based to the customer local timezone
                DateTime localTime = DateTime.Parse(string.Format("{0}:{1} {2}", vm.StartTimeHour, vm.StartTimeMinute, vm.StartTimeAmPm.ToUpper()));
                var timezone = TimeZoneInfo.FindSystemTimeZoneById(vm.TimeZoneId);

                // detect if date settings needs to be adjusted to incorporate the timezone difference
                DateTime currentLocalTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timezone);
                // The offset is taken for the current moment, not for the scheduled time, so
                // daylight saving follows today's rule. Example: a zone at UTC-5 gives -5.
                double timeOffsetInHour = timezone.GetUtcOffset(currentLocalTime).TotalHours;
                // Gives the start time as a decimal hour moved to UTC. Example: 9:30 PM at UTC-5
                // is 21.5 + 5 = 26.5, past midnight, and 1:00 AM at UTC+3 is 1 - 3 = -2, before
                // it.
                double fixedHour = localTime.Hour + ((double)localTime.Minute / 60) - timeOffsetInHour;
                // Past midnight, the UTC run falls on the next weekday; before midnight, on the
                // previous one. A null DayOfWeekId stays null through the lifted arithmetic.
                if (fixedHour >= 24)
                {
                    vm.DayOfWeekId = vm.DayOfWeekId + 1;
                }
                else if (fixedHour < 0)
                {
                    vm.DayOfWeekId = vm.DayOfWeekId - 1;
                }

                // Wraps the shifted day: Sunday minus one (-1) becomes Saturday (6), and Saturday
                // plus one (7) becomes Sunday (0). Comparisons with a null day are false, so null
                // passes through.
                if(vm.DayOfWeekId < 0)
					vm.DayOfWeekId = 6;

				if(vm.DayOfWeekId > 6)
					vm.DayOfWeekId = 0;

                // The time is stored as a 24-hour "HH:mm" string in UTC. It is converted back to
                // the schedule's time zone when the view model is loaded.
                utcTime = TimeZoneInfo.ConvertTimeToUtc(localTime, timezone).ToString("HH:mm");
            }

			// This is to fixup the model sent to the database.
			BackupConfigurationSchedule schedule = new BackupConfigurationSchedule()
            {
                ID = vm.BackupConfigurationScheduleId,
                BackupConfigurationId = vm.BackupConfigurationId,
                MissedBackupAction = (ScheduleMissedBackupAction)vm.MissedBackupActionId,
                Frequency = (ScheduleFrequency)Enum.Parse(typeof(ScheduleFrequency), vm.Frequency),
                TimeOfDay = utcTime,
                DayOfWeek = vm.DayOfWeekId.HasValue ? (DayOfWeek?)vm.DayOfWeekId.Value : null,
                HourInterval = vm.HourInterval,
                TimeZoneId = vm.TimeZoneId
            };

            // The returned schedule carries the UTC TimeOfDay and the DayOfWeekId as shifted
            // above.
            return schedule;
        }

        /// <summary>
        /// A null or empty NotifyRecipients is stored as an empty string.
        /// </summary>
        public static implicit operator EmailPreferences(BackupConfigurationViewModel viewModel)
        {
            return new EmailPreferences()
            {
                BackupConfigurationId = viewModel.BackupConfigurationId,
                CompletedNotification = viewModel.NotifySuccess,
                FailedNotification = viewModel.NotifyFailure,
                EmailAddress = string.IsNullOrEmpty(viewModel.NotifyRecipients) ? string.Empty : viewModel.NotifyRecipients
            };
        }

        /// <summary>
        /// Config, its SourceMachine, Schedule and NotificationPreferences must be non-null, and so
        /// must both file lists, which Select rejects when null.
        /// </summary>
        public static implicit operator BackupConfigurationViewModel(BackupConfigurationDetails model)
        {
            // The start time set in this initializer is the stored UTC value read with a 12-hour
            // pattern. The block below replaces it with local time whenever TimeOfDay is present.
            // Example: "14:05" first gives hour 2, minute 5 and "PM" under an English culture.
            BackupConfigurationViewModel viewModel = new BackupConfigurationViewModel()
            {
                BackupConfigurationId = model.Config.ID,
                BackupConfigurationName = model.Config.BackupConfigurationName,
                IsActive = model.Config.IsActive,
                IsDeleted = model.Config.IsDeleted,
                VersionRetention = model.Config.NumVersionRetenDays,
                MachineAgentId = model.Config.SourceMachine.ID,
                MachineName = model.Config.SourceMachine.FriendlyName,
                Datacenter = model.Config.SourceMachine.Datacenter,
                Flavor = model.Config.SourceMachine.Flavor.ToString(),
                IsEncrypted = model.Config.SourceMachine.IsEncrypted,
                EncryptionKey = (RSAPublicKeyPair)model.Config.SourceMachine.PublicKey,
                BackupConfigurationScheduleId = model.Schedule.ID,
                MissedBackupActionId = (int)model.Schedule.MissedBackupAction,
                Frequency = model.Schedule.Frequency.ToString(),
                StartTimeHour = string.IsNullOrEmpty(model.Schedule.TimeOfDay) ? (int?)null : Convert.ToInt32(DateTime.Parse(model.Schedule.TimeOfDay).ToString("hh")),
                StartTimeMinute = string.IsNullOrEmpty(model.Schedule.TimeOfDay) ? (int?)null : DateTime.Parse(model.Schedule.TimeOfDay).Minute,
                StartTimeAmPm = string.IsNullOrEmpty(model.Schedule.TimeOfDay) ? string.Empty : DateTime.Parse(model.Schedule.TimeOfDay).ToString("tt"),
                DayOfWeekId = model.Schedule.DayOfWeek.HasValue ? (int?)model.Schedule.DayOfWeek : null,
                HourInterval = model.Schedule.HourInterval,
                TimeZoneId = model.Schedule.TimeZoneId,
                NextScheduledRunTime = model.Schedule.NextScheduledRun,
                LastRunTime = model.Config.LastRun,
                LastRunBackupReportId = model.Config.LastRunBackupReportId,
                NotifyRecipients = model.NotificationPreferences.EmailAddress,
                NotifySuccess = model.NotificationPreferences.CompletedNotification,
                NotifyFailure = model.NotificationPreferences.FailedNotification,
                BackupPrescript = model.Config.PrescriptFilename,
                BackupPostscript = model.Config.PostscriptFilename,
                Inclusions  = model.Inclusions.Select(x => (BackupRestoreFileViewModel)x).ToList(),
                Exclusions = model.Exclusions.Select(x => (BackupRestoreFileViewModel)x).ToList(),
                LastBackupStatus = model.Config.LastBackupStatus
            };

            // Show the stored UTC start time in the schedule's time zone and undo the day shift.
            if (!string.IsNullOrEmpty(model.Schedule.TimeOfDay))
            {
                // The stored "HH:mm" is placed on today's UTC date, so the conversion uses today's
                // offset, as the save side does.
                DateTime utcStart = DateTime.SpecifyKind(DateTime.UtcNow.Date + DateTime.Parse(model.Schedule.TimeOfDay).TimeOfDay, DateTimeKind.Utc);
                DateTime localStart = TimeZoneInfo.ConvertTimeFromUtc(utcStart, TimeZoneInfo.FindSystemTimeZoneById(model.Schedule.TimeZoneId));
                // Example: "02:30" in a UTC-5 zone becomes 21:30 on the previous day, which gives
                // hour 9, minute 30 and "PM".
                viewModel.StartTimeHour = Convert.ToInt32(localStart.ToString("hh"));
                viewModel.StartTimeMinute = localStart.Minute;
                viewModel.StartTimeAmPm = localStart.ToString("tt");
                // The date difference is -1, 0 or +1 and reverses the shift made on save; adding 7
                // keeps the sum non-negative before the modulo. Example: stored day 1 with a
                // difference of -1 gives (1 - 1 + 7) % 7 = 0, Sunday.
                if (viewModel.DayOfWeekId.HasValue)
                    viewModel.DayOfWeekId = (viewModel.DayOfWeekId.Value + (localStart.Date - utcStart.Date).Days + 7) % 7;
            }
            return viewModel;
        }
    }
}

/*
 * Backs a form that edits one machine's scheduled file backup and maps it to and from the stored
 * records. Validate checks the schedule fields against the chosen frequency, plus the time zone,
 * notifications and include/exclude paths. The conversion operators split the form into
 * configuration, schedule and e-mail preference records, and rebuild the form from a
 * BackupConfigurationDetails. Converting to a schedule turns the local 12-hour start time into a
 * UTC "HH:mm" string and writes a shifted day of week back into this instance, so run validation
 * before converting.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Validation;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupConfigurationViewModel : ViewModelBase
    {
        public List<BackupRestoreFileViewModel> Inclusions { get; set; }
        public List<BackupRestoreFileViewModel> Exclusions { get; set; }

        public BackupConfigurationViewModel()
        {
            // Default for new forms; the number is later cast straight to
            // ScheduleMissedBackupAction.
            this.MissedBackupActionId = 1;
        }

        // Configuration
        [Required]
        public int BackupConfigurationId { get; set; }

        [Required(ErrorMessageResourceName = "BackupConfigurationComputerRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public string Datacenter { get; set; }
        public string Flavor { get; set; }
        public bool IsEncrypted { get; set; }
        public RSAPublicKeyPair EncryptionKey { get; set; }

        [Required(ErrorMessageResourceName = "BackupConfigurationNameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [BackupConfigurationNameLength(ErrorMessageResourceName = "BackupConfigurationNameLength", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string BackupConfigurationName { get; set; }

        [Required]
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }

        [Required(ErrorMessageResourceName = "BackupConfigurationVersionRetentionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [RegularExpression("(0|30|60)", ErrorMessage = "Version Retention must be 0 (indefinite), 30, or 60 days.")]
        public int VersionRetention { get; set; }

        public int BackupConfigurationScheduleId { get; set; }

        [Required(ErrorMessageResourceName = "BackupConfigurationMissedBackupRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int MissedBackupActionId { get; set; }

        [Required(ErrorMessageResourceName = "BackupConfigurationFrequencyRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [RegularExpression("^(Manually|Hourly|Daily|Weekly)*$", ErrorMessage = "Frequency must be Manually, Hourly, Daily, or Weekly")]
        public string Frequency { get; set; }

        /// <summary>
        /// Hour on a 12-hour clock; it is read together with StartTimeMinute and StartTimeAmPm.
        /// </summary>
        [Range(1, 12, ErrorMessageResourceName = "StartTimeHourRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? StartTimeHour { get; set; }

        [Range(0, 59, ErrorMessageResourceName = "StartTimeMinuteRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? StartTimeMinute { get; set; }

        [AMPMFormat(ErrorMessageResourceName = "AMPMFormat", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string StartTimeAmPm { get; set; }

        /// <summary>
        /// Cast later to System.DayOfWeek, where 0 is Sunday and 6 is Saturday.
        /// </summary>
        [Range(0, 6, ErrorMessageResourceName = "DayOfWeekRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? DayOfWeekId { get; set; }

        [Range(1, 23, ErrorMessageResourceName = "HourIntervalRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int? HourInterval { get; set; }

        [Required(ErrorMessageResourceName = "TimeZoneRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string TimeZoneId { get; set; }

        public DateTime? NextScheduledRunTime { get; set; }

        public DateTime? LastRunTime { get; set; }
        public int? LastRunBackupReportId { get; set; }

        public string NotifyRecipients { get; set; }
        public bool NotifySuccess { get; set; }
        public bool NotifyFailure { get; set; }
        public string BackupPrescript { get; set; }
        public string BackupPostscript { get; set; }
        public string LastBackupStatus { get; set; }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Schedule
            bool RequiresStartTime = true;
            bool RequiresDayOfWeek = true;
            bool RequiresHourInterval = true;

            if (Frequency == ScheduleFrequency.Daily.ToString())
            {
                RequiresStartTime = true;
                RequiresDayOfWeek = false;
                RequiresHourInterval = false;
            }
            else if (Frequency == ScheduleFrequency.Hourly.ToString())
            {
                RequiresStartTime = false;
                RequiresDayOfWeek = false;
                RequiresHourInterval = true;
            }
            else if (Frequency == ScheduleFrequency.Weekly.ToString())
            {
                RequiresStartTime = true;
                RequiresDayOfWeek = true;
                RequiresHourInterval = false;
            }
            else if (Frequency == ScheduleFrequency.Manually.ToString())
            {
                RequiresStartTime = false;
                RequiresDayOfWeek = false;
                RequiresHourInterval = false;
            }

            // The start time is required for Daily and Weekly and must be empty for Hourly and
            // Manually. Each missing or extra part gets its own result, so an Hourly form with an
            // hour and minute set yields two.
            if (RequiresStartTime)
            {
                if (this.StartTimeHour == null) { yield return new ValidationResult("Start time hour is required.", new[] { "StartTimeHour" }); }
                if (this.StartTimeMinute == null) { yield return new ValidationResult("Start time minute is required.", new[] { "StartTimeMinute" }); }
                if (string.IsNullOrEmpty(this.StartTimeAmPm)) { yield return new ValidationResult("Start time AM/PM is required.", new[] { "StartTimeAmPm" }); }

                // Only checked once all three parts exist. For example 9, 5 and "pm" become "9:5
                // PM", parsed with the current culture.
                if (this.StartTimeHour.HasValue && this.StartTimeMinute.HasValue && !string.IsNullOrEmpty(this.StartTimeAmPm))
                {
                    DateTime tempDateTime = new DateTime();
                    if (!DateTime.TryParse(string.Format("{0}:{1} {2}", this.StartTimeHour, this.StartTimeMinute, this.StartTimeAmPm.ToUpper()), out tempDateTime))
                    {
                        yield return new ValidationResult("Start time is not valid.", new[] { "TimeOfDay" });
                    }
                }
            }
            else
            {
                if (this.StartTimeHour != null) { yield return new ValidationResult("Start time hour should not have a value.", new[] { "StartTimeHour" }); }
                if (this.StartTimeMinute != null) { yield return new ValidationResult("Start time minute should not have a value.", new[] { "StartTimeMinute" }); }
                if (!string.IsNullOrEmpty(this.StartTimeAmPm)) { yield return new ValidationResult(string.Format("Start time AM/PM should not have a value."), new[] { "StartTimeAmPm" }); }
            }

            // Only Weekly takes a day of week. Daily and Weekly keep the start time, and Hourly
            // alone takes an interval.
            if (RequiresDayOfWeek)
            {
                if (this.DayOfWeekId == null) { yield return new ValidationResult("Day of week is required.", new[] { "DayOfWeekId" }); }
            }
            else
            {
                if (this.DayOfWeekId != null) { yield return new ValidationResult("Day of week should not have a value.", new[] { "DayOfWeekId" }); }
            }

            if (RequiresHourInterval)
            {
                if (this.HourInterval == null) { yield return new ValidationResult("Interval is required.", new[] { "HourInterval" }); }
            }
            else
            {
                if (this.HourInterval != null) { yield return new ValidationResult("Interval should not have a value.", new[] { "HourInterval" }); }
            }

            bool validTimeZone = false;

            // FindSystemTimeZoneById throws on a null or unknown id. The exception is logged and
            // turned into a validation result rather than escaping the enumeration.
            try
            {
                TimeZoneInfo tziFromId = TimeZoneInfo.FindSystemTimeZoneById(this.TimeZoneId);
                validTimeZone = true;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Please provide a valid Time Zone.", ERROR_CODE.UNKNOWN_WEBAPP, ERROR_SEVERITY.ERROR, ex);
                validTimeZone = false;
            }

            if (!validTimeZone) { yield return new ValidationResult("Please provide a valid Time Zone.", new[] { "TimeZoneId" }); }

            // Notifications
            if (!this.NotifyFailure)
            {
                yield return new ValidationResult("Please turn on failure notifications.", new[] { "EmailAddress" });
            }

            if (this.NotifySuccess || this.NotifyFailure)
            {
                // The whole NotifyRecipients string is checked as one value by EmailFormat.
                var emailFormat = new EmailFormat();

                if (string.IsNullOrEmpty(this.NotifyRecipients))
                {
                    yield return new ValidationResult("Please enter a notification email address.", new[] { "EmailAddress" });
                }
                else
                {
                    if (!emailFormat.IsValid(this.NotifyRecipients))
                    {
                        yield return new ValidationResult("Please enter a valid formatted email address.", new[] { "EmailAddress" });
                    }
                }
            }

            // Everything after this relies on Inclusions being non-empty. The path rules run only
            // when there is at least one inclusion.
            if (Inclusions == null || (Inclusions != null && Inclusions.Count == 0))
            {
                yield return new ValidationResult("Please include at least one file or folder.", new[] { "Inclusions" });
            }
            else
            {
                // The separator is guessed from the first inclusion alone. "/home/a" keeps '/',
                // "C:\Data" switches to '\\', and a blank first path leaves '/'.
                char fileSeparator = '/';

                if (Inclusions != null && Inclusions.Count > 0 && !string.IsNullOrWhiteSpace(Inclusions.First().FilePath) && Inclusions.First().FilePath[0] != '/')
                {
                    fileSeparator = '\\';
                }

                foreach (var bcFile in Inclusions)
                {
                    // Both members of a duplicate pair are flagged, so two equal paths produce two
                    // identical messages.
                    if (Inclusions.Any(i => i != bcFile && i.FilePath == bcFile.FilePath))
                    {
                        yield return new ValidationResult("Please only specify one inclusion per file path.", new[] { "Inclusions" });
                    }

                    // A path that appears as both an inclusion and an exclusion is reported once
                    // for each matching inclusion.
                    if (Exclusions != null && Exclusions.Any(e => e.FilePath == bcFile.FilePath))
                    {
                        yield return new ValidationResult("Please only specify one inclusion or exclusion rule per file path.", new[] { "Inclusions", "Exclusions" });
                    }

                    // A folder covers a path when the folder already ends in the separator and is
                    // a prefix, or when folder plus separator is a prefix. With folder "C:\Data",
                    // "C:\Data\a.txt" is covered but "C:\Database" is not.
                    if (Inclusions.Any(i => i != bcFile && i.FileItemType == FileItemType.Folder.ToString() && ((bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString())) || bcFile.FilePath.StartsWith(i.FilePath + fileSeparator.ToString()))))
                    {
                        yield return new ValidationResult("Please do not explicitly include any files already included under a folder.", new[] { "Inclusions" });
                    }

                    // This is a plain prefix test with no separator added. Any inclusion whose
                    // text begins with an excluded folder's path is flagged, including the
                    // excluded folder's own path.
                    if (Exclusions != null && Exclusions.Any(e => e.FileItemType == FileItemType.Folder.ToString() && bcFile.FilePath.StartsWith(e.FilePath)))
                    {
                        yield return new ValidationResult("Please do not include any files or folders within an excluded folder.", new[] { "Inclusions" });
                    }
                }

                if (Exclusions != null)
                {
                    foreach (var bcFile in Exclusions)
                    {
                        if (Exclusions.Any(e => e != bcFile && e.FilePath == bcFile.FilePath))
                        {
                            yield return new ValidationResult("Please only specify one exclusion per file path.", new[] { "Exclusions" });
                        }

                        // Only folder plus separator counts here. An exclusion at "C:\Data\Old"
                        // under an excluded "C:\Data" is flagged, but one at "C:\Data2" is not.
                        if (Exclusions.Any(e => e != bcFile && e.FileItemType == FileItemType.Folder.ToString() && ((bcFile.FilePath.StartsWith(e.FilePath) && e.FilePath.EndsWith(fileSeparator.ToString())) || bcFile.FilePath.StartsWith(e.FilePath + fileSeparator.ToString()))))
                        {
                            yield return new ValidationResult("Please do not explicitly exclude any files already excluded under a folder.", new[] { "Exclusions" });
                        }

                        // Every exclusion must sit under some included folder by the same coverage
                        // rule as above. A blank exclusion path never qualifies and is always
                        // reported.
                        if (!Inclusions.Any(i => i.FileItemType == FileItemType.Folder.ToString() && !string.IsNullOrWhiteSpace(bcFile.FilePath) && ((bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString())) || bcFile.FilePath.StartsWith(i.FilePath + fileSeparator.ToString()))))
                        {
                            yield return new ValidationResult("Each exclusion must be under an included folder.", new[] { "Exclusions" });
                        }
                    }
                }
            }
        }

        //Friendly Conversion methods.
        public static implicit operator BackupConfiguration(BackupConfigurationViewModel viewModel)
        {
            // Only the machine id is copied into the new agent. The other machine fields shown on
            // the form are not carried back.
            BackupConfiguration configuration = new BackupConfiguration()
            {
                SourceMachine = MachineAgent.Create(Dorrevio.Net.Models.Flavor.None)
            };
            configuration.SourceMachine.ID = viewModel.MachineAgentId;
            configuration.ID = viewModel.BackupConfigurationId;
            configuration.BackupConfigurationName = viewModel.BackupConfigurationName;
            configuration.IsActive = viewModel.IsActive;
            configuration.NumVersionRetenDays = viewModel.VersionRetention;
            configuration.PrescriptFilename = viewModel.BackupPrescript;
            configuration.PostscriptFilename = viewModel.BackupPostscript;
            return configuration;
        }

        public static implicit operator BackupConfigurationDetails(BackupConfigurationViewModel viewModel)
        {
            // The form is passed three times and resolved by the target parameter types: the
            // configuration and e-mail preferences through the implicit operators, and the
            // schedule through the explicit cast. Each path list is converted element by element.
            return new BackupConfigurationDetails(
                viewModel,
                (BackupConfigurationSchedule)viewModel,
                viewModel,
                viewModel.Inclusions.ConvertAll(i => (BackupRestoreFile)i),
                viewModel.Exclusions == null ? new List<BackupRestoreFile>() : viewModel.Exclusions.ConvertAll(e => (BackupRestoreFile)e)
            );
        }

        public static explicit operator BackupConfigurationSchedule(BackupConfigurationViewModel vm)
        {
            // Stays null when any start-time part is missing, so Hourly and Manually schedules
            // store no time of day.
            string timeOfDay = null;

            if (vm.StartTimeHour.HasValue && vm.StartTimeMinute.HasValue && !string.IsNullOrEmpty(vm.StartTimeAmPm))
            {
                // Parsed without a date, so the result carries today's date. That date decides
                // which offset ConvertTimeToUtc applies below.
                DateTime localStartTime = DateTime.Parse(string.Format("{0}:{1} {2}", vm.StartTimeHour, vm.StartTimeMinute, vm.StartTimeAmPm.ToUpper()));
                TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(vm.TimeZoneId);
                DateTime currentLocalTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                // The offset is the zone's offset at the current moment, including any daylight
                // saving in force now.
                double utcOffsetHours = timeZone.GetUtcOffset(currentLocalTime).TotalHours;
                // The local start time in hours, minus the offset. For example, 11:30 PM in a zone
                // at -5 gives 23.5 + 5 = 28.5, and 8:00 AM at +10 gives 8 - 10 = -2.
                double utcStartHours = localStartTime.Hour + localStartTime.Minute / 60d - utcOffsetHours;

                // The start time in UTC may fall on the next or previous day.
                if (utcStartHours >= 24d)
                {
                    // This changes the form itself, so a second conversion of the same instance
                    // shifts the day again. For Daily the id is null, and null + 1 stays null.
                    vm.DayOfWeekId = vm.DayOfWeekId + 1;
                }
                else if (utcStartHours < 0d)
                {
                    vm.DayOfWeekId = vm.DayOfWeekId - 1;
                }

                // Wraps the week. Saturday 6 pushed forward becomes 7 and then 0 (Sunday); Sunday
                // 0 pulled back becomes -1 and then 6.
                if (vm.DayOfWeekId < 0) { vm.DayOfWeekId = 6; }
                if (vm.DayOfWeekId > 6) { vm.DayOfWeekId = 0; }

                // Stored as a 24-hour UTC string. The 11:30 PM, -5 example becomes "04:30" with
                // the day moved forward one.
                timeOfDay = TimeZoneInfo.ConvertTimeToUtc(localStartTime, timeZone).ToString("HH:mm");
            }

            return new BackupConfigurationSchedule
            {
                ID = vm.BackupConfigurationScheduleId,
                BackupConfigurationId = vm.BackupConfigurationId,
                MissedBackupAction = (ScheduleMissedBackupAction)vm.MissedBackupActionId,
                Frequency = (ScheduleFrequency)Enum.Parse(typeof(ScheduleFrequency), vm.Frequency),
                TimeOfDay = timeOfDay,
                DayOfWeek = (DayOfWeek?)vm.DayOfWeekId,
                HourInterval = vm.HourInterval,
                TimeZoneId = vm.TimeZoneId
            };
        }

        public static implicit operator EmailPreferences(BackupConfigurationViewModel viewModel)
        {
            // Missing recipients are stored as an empty string rather than null.
            return new EmailPreferences()
            {
                BackupConfigurationId = viewModel.BackupConfigurationId,
                CompletedNotification = viewModel.NotifySuccess,
                FailedNotification = viewModel.NotifyFailure,
                EmailAddress = string.IsNullOrEmpty(viewModel.NotifyRecipients) ? string.Empty : viewModel.NotifyRecipients
            };
        }

        public static implicit operator BackupConfigurationViewModel(BackupConfigurationDetails model)
        {
            // Rebuilds the form from the stored records. The machine name, data center, encryption
            // details and last-run data are filled here only for display and are not sent back by
            // the operators above.
            return new BackupConfigurationViewModel()
            {
                // Configuration
                BackupConfigurationId = model.Config.ID,
                BackupConfigurationName = model.Config.BackupConfigurationName,
                IsActive = model.Config.IsActive,
                IsDeleted = model.Config.IsDeleted,
                VersionRetention = model.Config.NumVersionRetenDays,
                MachineAgentId = model.Config.SourceMachine.ID,
                MachineName = model.Config.SourceMachine.FriendlyName,
                Datacenter = model.Config.SourceMachine.Datacenter,
                IsEncrypted = model.Config.SourceMachine.IsEncrypted,
                EncryptionKey = (RSAPublicKeyPair)model.Config.SourceMachine.PublicKey,
                Flavor = model.Config.SourceMachine.Flavor.ToString(),

                // Schedule
                BackupConfigurationScheduleId = model.Schedule.ID,
                MissedBackupActionId = (int)model.Schedule.MissedBackupAction,
                Frequency = model.Schedule.Frequency.ToString(),
                StartTimeHour = string.IsNullOrEmpty(model.Schedule.TimeOfDay) ? (int?)null : Convert.ToInt32(LocalStartTime(model.Schedule).ToString("hh")),
                StartTimeMinute = string.IsNullOrEmpty(model.Schedule.TimeOfDay) ? (int?)null : LocalStartTime(model.Schedule).Minute,
                StartTimeAmPm = string.IsNullOrEmpty(model.Schedule.TimeOfDay) ? string.Empty : LocalStartTime(model.Schedule).ToString("tt"),
                DayOfWeekId = LocalDayOfWeekId(model.Schedule),
                HourInterval = model.Schedule.HourInterval,
                TimeZoneId = model.Schedule.TimeZoneId,
                NextScheduledRunTime = model.Schedule.NextScheduledRun,
                LastRunTime = model.Config.LastRun,
                LastRunBackupReportId = model.Config.LastRunBackupReportId,

                // Notifications
                NotifyRecipients = model.NotificationPreferences.EmailAddress,
                NotifySuccess = model.NotificationPreferences.CompletedNotification,
                NotifyFailure = model.NotificationPreferences.FailedNotification,

                // Scripts
                BackupPrescript = model.Config.PrescriptFilename,
                BackupPostscript = model.Config.PostscriptFilename,

                // Content
                Inclusions = model.Inclusions.Select(x => (BackupRestoreFileViewModel)x).ToList(),
                Exclusions = model.Exclusions.Select(x => (BackupRestoreFileViewModel)x).ToList(),

                LastBackupStatus = model.Config.LastBackupStatus
            };
        }

        private static DateTime LocalStartTime(BackupConfigurationSchedule schedule)
        {
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId);
            DateTime utcStartTime = DateTime.SpecifyKind(DateTime.Parse(schedule.TimeOfDay), DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(utcStartTime, timeZone);
        }

        private static int? LocalDayOfWeekId(BackupConfigurationSchedule schedule)
        {
            int? dayOfWeekId = (int?)schedule.DayOfWeek;
            if (dayOfWeekId == null || string.IsNullOrEmpty(schedule.TimeOfDay)) { return dayOfWeekId; }
            DateTime utcStartTime = DateTime.SpecifyKind(DateTime.Parse(schedule.TimeOfDay), DateTimeKind.Utc);
            int dayShift = (LocalStartTime(schedule).Date - utcStartTime.Date).Days;
            return (dayOfWeekId.Value + dayShift + 7) % 7;
        }
    }
}

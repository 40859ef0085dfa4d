/*
 * Error messages looked up by name through ErrorMessageResourceName / ErrorMessageResourceType.
 * DataAnnotations reads them as public static string properties.
 */
namespace Dorrevio.Net.Validation
{
    /// <summary>
    /// Each member is a static property because the resource lookup finds messages by property
    /// name. Renaming one breaks every attribute whose ErrorMessageResourceName still uses the old
    /// name, and that attribute throws when it validates.
    /// </summary>
    public static class ValidationMessages
    {
        public static string AgentVersionRequired => "Agent version is required.";
        public static string AMPMFormat => "Start time AM/PM must be AM or PM.";
        public static string AuthTokenRequired => "Authentication token is required.";
        public static string BackupConfigurationComputerRequired => "Please select a computer to back up.";
        public static string BackupConfigurationFrequencyRequired => "Backup frequency is required.";
        public static string BackupConfigurationMissedBackupRequired => "Please choose what to do when a backup is missed.";
        public static string BackupConfigurationNameLength => "Backup name must be 50 characters or fewer.";
        public static string BackupConfigurationNameRequired => "Backup name is required.";
        public static string BackupConfigurationVersionRetentionRequired => "Version retention is required.";
        public static string CustomerUsernameRequired => "Customer username is required.";
        /// <summary>
        /// The ranges in these texts only describe the limits. Whatever enforces them sits with the
        /// attributes that use these messages, and both must change together.
        /// </summary>
        public static string DayOfWeekRange => "Day of week must be between 0 (Sunday) and 6 (Saturday).";
        public static string HourIntervalRange => "Hour interval must be between 1 and 23.";
        public static string LoggingLevelRange => "Logging level must be between 1 and 7.";
        public static string MachineArchitectureRequired => "Machine architecture is required.";
        public static string MachineNameRequired => "Machine name is required.";
        public static string MachineOSRequired => "Machine operating system is required.";
        public static string MachineOSVersionRequired => "Machine operating system version is required.";
        public static string PasswordRequired => "Password is required.";
        public static string RsaTokenRequired => "RSA token is required.";
        public static string StartTimeHourRange => "Start time hour must be between 1 and 12.";
        public static string StartTimeMinuteRange => "Start time minute must be between 0 and 59.";
        public static string TimeZoneRequired => "Time zone is required.";
        public static string UsernameRequired => "Username is required.";
        /// <summary>
        /// The 512 here mirrors the {512} quantifier in
        /// ValidationExpressions.VolumePasswordTokenFormatPattern.
        /// </summary>
        public static string VolumePasswordTokenFormat => "The encrypted volume password must be a 512 character hexadecimal value.";
    }

    /// <summary>Regular expressions looked up by name through RegexValidator.</summary>
    public static class ValidationExpressions
    {
        /// <summary>
        /// Anchored at both ends, so the value must be exactly 512 hex digits in either case. It is
        /// a const so it can also be passed as an attribute argument, such as RegexValidator's
        /// pattern constructor.
        /// </summary>
        public const string VolumePasswordTokenFormatPattern = "^[a-fA-F0-9]{512}$";
        /// <summary>
        /// Exposes the same pattern under the name its error message uses, for RegexValidator's
        /// RegularExpressionResourceName lookup.
        /// </summary>
        public static string VolumePasswordTokenFormat => VolumePasswordTokenFormatPattern;
    }
}

/*
 * Configuration shapes for the agent: heartbeat and user preferences, volume connection settings,
 * two schedule forms, file patterns, polling timings and time-zone rules, all as plain properties.
 * The one piece of logic converts a BackupRestoreFile into a FileItem and chooses pattern, type
 * and, for databases, a module and argument string. BackupConfigurationBlock gathers the FileItem
 * inclusion and exclusion lists and the agent schedule blocks for each configuration.
 */
using Dorrevio.Net.Models.BackupsAndRestores;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.Configuration
{
    [Serializable]
    public class Heartbeat
    {
        public Interval Interval { get; set; }
        public TimeOut Timeout { get; set; }
    }

    [Serializable]
    public class UserPreferences
    {
        public string CacheDirectory { get; set; }

        public bool ThrottleBandwidth { get; set; }
    }

    /// <summary>
    /// Connection settings for a storage volume. DataAnnotations validation of [Required] rejects
    /// null, and by default empty strings, on the marked string properties; FailoverUri alone is
    /// unmarked.
    /// </summary>
    [Serializable]
    public class VolumeConfiguration
    {
        [Required]
        public string DataServicesDomain { get; set; }

        [Required]
        public string Uri { get; set; }

        public string FailoverUri { get; set; }

        [Required]
        public bool EncryptionEnabled { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string NetworkDrives { get; set; }

        [Required]
        public string BackupVaultId { get; set; }
    }

    /// <summary>
    /// Schedule with the time zone given as id and offset strings.
    /// BackupConfigurationAgentScheduleBlock is the form held in
    /// BackupConfigurationBlock.Schedules, with Start and End, a DST flag and a numeric Offset.
    /// </summary>
    [Serializable]
    public class BackupConfigurationScheduleBlock
    {
        public string Frequency { get; set; }

        public string DayOfWeek { get; set; }

        public string TimeOfDay { get; set; }

        public int HourlyInterval { get; set; }

        public string InitialScheduledTime { get; set; }

        public string TimeZoneId { get; set; }

        public string TimeZoneOffset { get; set; }
    }

    [Serializable]
    public class BackupConfigurationAgentScheduleBlock
    {
        public string Start { get; set; }

        public string End { get; set; }

        public string InitialScheduledTime { get; set; }

        public string Frequency { get; set; }

        public string TimeOfDay { get; set; }

        public string DayOfWeek { get; set; }

        public int HourlyInterval { get; set; }

        public bool IsDST { get; set; }

        public double Offset { get; set; }
    }

    /// <summary>
    /// Pattern entry for the inclusion and exclusion lists. The setters are private, so values come
    /// from the conversion below.
    /// </summary>
    [Serializable]
    public class FileItem
    {
        public string Pattern { get; private set; }
        public string Type { get; private set; }
        public string Module { get; private set; }
        public string Args { get; private set; }
       /// <summary>
       /// Maps by FileItemType. File and Folder copy the path and use the enum name as Type;
       /// Database sets Type to Stream and Module to dbaas_backup.sh, and builds Args from the
       /// path. A type outside the three cases yields an item with all four properties null, and a
       /// null file throws NullReferenceException.
       /// </summary>
       public static implicit operator FileItem(BackupRestoreFile file)
        {
            
            var fileItem = new FileItem();
            switch (file.FileItemType)
            {
                case FileItemType.File:
                    fileItem.Pattern = file.FilePath;
                    fileItem.Type = file.FileItemType.ToString();
                    break;
                case FileItemType.Folder:
                    fileItem.Pattern = file.FilePath;
                    fileItem.Type = file.FileItemType.ToString();
                    break;
                case FileItemType.Database:
                    fileItem.Pattern = file.FilePath;
                    fileItem.Type = "Stream";
                    fileItem.Module = "dbaas_backup.sh";
                    // Example: the path $instance$ gives Args all, while the path sales gives
                    // database=sales.
                    if(file.FilePath == "$instance$")
                    {
                        fileItem.Args = string.Format("all");
                    }
                   else
                    {
                        fileItem.Args = string.Format("database={0}", file.FilePath);
                    }
                    break;
            }
            return fileItem;      
        }

    }

    /// <summary>
    /// Heartbeat interval for each polling type. The nested Types numbers pick the property, so 2
    /// selects Active.
    /// </summary>
    public class HeartbeatInterval : BaseModel
    {
        /// <summary>polling_type_id values: 1-Idle, 2-Active, 3-Realtime.</summary>
        public enum Types { Idle = 1, Active = 2, Realtime = 3 }

        public int Idle { get; set; }

        public int Active { get; set; }

        public int Realtime { get; set; }
    }

    /// <summary>
    /// Same shape as HeartbeatInterval, holding timeouts.
    /// </summary>
    public class HeartbeatTimeout : BaseModel
    {
        /// <summary>polling_type_id values: 1-Idle, 2-Active, 3-Realtime.</summary>
        public enum Types { Idle = 1, Active = 2, Realtime = 3 }

        public int Idle { get; set; }

        public int Active { get; set; }

        public int Realtime { get; set; }
    }

    /// <summary>
    /// Same shape again, for polling intervals.
    /// </summary>
    public class PollingInterval : BaseModel
    {
        /// <summary>polling_type_id values: 1-Idle, 2-Active, 3-Realtime.</summary>
        public enum Types { Idle = 1, Active = 2, Realtime = 3 }

        public int Idle { get; set; }

        public int Active { get; set; }

        public int Realtime { get; set; }
    }

    /// <summary>
    /// Same shape again, for polling timeouts.
    /// </summary>
    public class PollingTimeout : BaseModel
    {
        /// <summary>polling_type_id values: 1-Idle, 2-Active, 3-Realtime.</summary>
        public enum Types { Idle = 1, Active = 2, Realtime = 3 }

        public int Idle { get; set; }

        public int Active { get; set; }

        public int Realtime { get; set; }
    }

    /// <summary>
    /// Serializable copy of the fields of a TimeZoneInfo.AdjustmentRule: the date range it applies
    /// to, the daylight and base offset deltas, and both transition times.
    /// </summary>
    [Serializable]
    public class TimeZoneAdjustmentRule
    {
        public DateTime DateEnd { get; set; }

        public DateTime DateStart { get; set; }

        public TimeSpan DaylightDelta { get; set; }

        public TimeSpan BaseUtcOffsetDelta { get; set; }

        public TimeZoneInfo.TransitionTime DaylightTransitionEnd { get; set; }

        public TimeZoneInfo.TransitionTime DaylightTransitionStart { get; set; }
    }
}

namespace Dorrevio.Net.Models.Configuration
{
    /// <summary>
    /// One backup configuration as written into the agent's configuration file.
    /// </summary>
    [Serializable]
    public class BackupConfigurationBlock
    {
        public int Id { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public int DaysToKeepOldFileVersions { get; set; }
        public bool KeepOldFileVersionsIndefinitely { get; set; }
        public string BackupPrescript { get; set; }
        public string BackupPostscript { get; set; }
        /// <summary>
        /// Both lists start null until assigned; FileItem values can come from BackupRestoreFile
        /// through the implicit conversion above.
        /// </summary>
        public System.Collections.Generic.List<FileItem> Inclusions { get; set; }
        public System.Collections.Generic.List<FileItem> Exclusions { get; set; }
        public System.Collections.Generic.List<BackupConfigurationAgentScheduleBlock> Schedules { get; set; }
    }
}

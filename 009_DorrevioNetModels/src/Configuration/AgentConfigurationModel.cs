/*
 * Describes the agent configuration file as a tree of serializable classes. ConfigurationFile
 * holds system and user preferences plus lists of volumes and backup configurations.
 * SystemPreferences branches into rate-limit, auto-update, environment, logging, event-channel and
 * backup-control settings. The DataAnnotations attributes take effect only when a validator runs
 * over an object. Required on a value type such as Int32 or bool never fails, because such a value
 * can't be null. Validating a parent object does not descend into its child objects on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models.Configuration
{
    [Serializable()]
    public class ConfigurationFile
    {
        /// <summary>
        /// Starts both lists empty, so callers can add to them without a null check.
        /// SystemPreferences and UserPreferences stay null until they are set.
        /// </summary>
        public ConfigurationFile()
        {
            Volumes = new List<VolumeConfiguration>();
            BackupConfigurations = new List<BackupConfigurationBlock>();
        }

        public SystemPreferences SystemPreferences { get; set; }
        public UserPreferences UserPreferences { get; set; }
        public List<VolumeConfiguration> Volumes { get; set; }
        public List<BackupConfigurationBlock> BackupConfigurations { get; set; }
    }

    [Serializable()]
    public class SystemPreferences
    {
        public RateLimit RateLimit { get; set; }
        public AutoUpdate AutoUpdate { get; set; }
        public EnvironmentSettings Environment { get; set; }
        public Logging Logging { get; set; }
        public Rse Rse { get; set; }
        public BackupControls BackupControls { get; set; }
    }

    [Serializable()]
    public class RateLimit
    {
        [Required]
        public Int32 RX { get; set; }
        [Required]
        public Int32 TX { get; set; }
    }

    [Serializable()]
    public class AutoUpdate
    {
        [Required]
        public bool Enabled { get; set; }
        [Required]
        public string LatestVersion { get; set; }
    }

    [Serializable()]
    public class EnvironmentSettings
    {
        public DiskSpace MinimumDiskSpaceMb {get; set;}

        public string CloudFiles {get;set;}
    }
    [Serializable()]
    public class DiskSpace
    {
        /// <summary>
        /// Range(0, Int32.MaxValue) only rejects negative values, because no Int32 is larger than
        /// the upper bound; the same holds for every Range attribute in this file.
        /// </summary>
        [Range(0, Int32.MaxValue)]
        public Int32 Backup { get; set; }
        [Range(0, Int32.MaxValue)]
        public Int32 Restore { get; set; }
        [Range(0, Int32.MaxValue)]
        public Int32 Cleanup { get; set; }
    }

    [Serializable()]
    public class Logging
    {
        [Required]
        public string Level { get; set; }
    }

    [Serializable()]
    public class Rse
    {
        [Required]
        public string Channel { get; set; }
        public string HostName { get; set; }
        public EventPolling Polling { get; set; }
        public Heartbeat Heartbeat { get; set; }
    }

    [Serializable()]
    public class BackupControls
    {
        /// <summary>
        /// This field has no range attribute, so any Int32, including a negative one, passes
        /// validation.
        /// </summary>
        public Int32 DisableVss { get; set; }
    }

    [Serializable()]
    public class EventPolling
    {
        public Interval Interval { get; set; }
        public TimeOut Timeout { get; set; }
    }

    [Serializable()]
    public class Interval
    {
        /// <summary>
        /// Has the same three fields and bounds as TimeOut. The two are still distinct types, so a
        /// value of one can't be assigned to the other.
        /// </summary>
        [Range(0, Int32.MaxValue)]
        public Int32 Idle { get; set; }
        [Range(0, Int32.MaxValue)]
        public Int32 Active { get; set; }
        [Range(0, Int32.MaxValue)]
        public Int32 RealTime { get; set; }
    }

    [Serializable()]
    public class TimeOut
    {
        [Range(0, Int32.MaxValue)]
        public Int32 Idle { get; set; }
        [Range(0, Int32.MaxValue)]
        public Int32 Active { get; set; }
        [Range(0, Int32.MaxValue)]
        public Int32 RealTime { get; set; }
    }
}

/*
 * Holds a backup configuration's stored settings and bundles it with its schedule, notification
 * preferences and include and exclude file lists. BackupConfiguration carries the source machine,
 * retention days, pre-script and post-script names, active and deleted flags, and the outcome of
 * its last run. BackupConfigurationDetails only stores the five references its constructor
 * receives, without copying them or checking them for null. Both classes inherit the ID and
 * last-update fields from BaseModel.
 */
using System;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Dorrevio.Net.Models
{
    public class BackupConfiguration : BaseModel
    {
        /// <summary>
        /// Each enum in this class starts at 1, so a field of one of these types that is never set
        /// holds 0, which matches no named member.
        /// </summary>
        public enum ItemFilterType
        {
            include = 1,
            exclude
        }

        public enum ItemType
        {
            File = 1,
            Directory
        }

        public enum BackupConfigurationState
        {
            Available = 1,
            InProgress,
        }

        public BackupConfiguration()
        {
            
        }

        public MachineAgent SourceMachine { get; set; }
        public string BackupConfigurationName { get; set; }
        public int UserDomainId { get; set; }

        public int NumVersionRetenDays { get; set; }

        public String PrescriptFilename { get; set; }
        public String PostscriptFilename { get; set; }

        /// <summary>
        /// whether the backup configuration is active or not
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// whether the backup configuration is deleted or not
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Current State
        /// </summary>
        public BackupConfigurationState CurrentState { get; set; }

        /// <summary>
        /// Last Run Time
        /// </summary>
        public DateTime? LastRun { get; set; }

        /// <summary>
        /// Last Run Backup Report Id
        /// </summary>
        public int? LastRunBackupReportId { get; set; }

        /// <summary>
        /// Last Run Errors
        /// </summary>
        public int LastRunErrors { get; set; }

        /// <summary>
        /// Last Run Backup Status
        /// </summary>
        public string LastBackupStatus { get; set; }
    }

    public class BackupConfigurationDetails : BaseModel
    {
        public BackupConfiguration Config;
        public BackupConfigurationSchedule Schedule;
        public EmailPreferences NotificationPreferences;
        public List<BackupRestoreFile> Inclusions;
        public List<BackupRestoreFile> Exclusions;

        /// <summary>
        /// Stores the arguments as given. The lists stay the caller's own instances, so later
        /// changes the caller makes to them show through Inclusions and Exclusions.
        /// </summary>
        public BackupConfigurationDetails(BackupConfiguration c , BackupConfigurationSchedule s , EmailPreferences n , List<BackupRestoreFile> inclusions , List<BackupRestoreFile> exclusions)
        {
            Config = c;
            Schedule = s;
            NotificationPreferences = n;
            Inclusions = inclusions;
            Exclusions = exclusions;
        }
    }
}

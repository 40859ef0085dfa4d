/*
 * Holds when one backup configuration runs: its frequency, time of day, optional weekday and hour
 * interval, initial, last-queued and next run times, a time zone id, and the ids of its
 * configuration and account.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.Models
{
    public class BackupConfigurationSchedule : BaseModel
    {
        public int BackupConfigurationId { get; set; }
        public ScheduleMissedBackupAction MissedBackupAction { get; set; }
        public ScheduleFrequency Frequency { get; set; }
        public string TimeOfDay { get; set; }
        public DayOfWeek? DayOfWeek { get; set; }
        public int? HourInterval { get; set; }
        public DateTime? LastQueuedTime { get; set; }
        public DateTime? NextScheduledRun { get; set; }
        public DateTime InitialScheduledTime { get; set; }
        public string TimeZoneId { get; set; }
        public int AccountId { get; set; }
    }
}

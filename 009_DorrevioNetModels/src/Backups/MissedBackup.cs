/*
 * A configuration's missed backup; ScheduledTime is nullable, so it may be absent.
 */
using System;

namespace Dorrevio.Net.Models.Backups
{
    public class MissedBackup
    {
        public int BackupConfigurationId { get; set; }

        public DateTime? ScheduledTime { get; set; }

        public int AccountId { get; set; }

    }
}

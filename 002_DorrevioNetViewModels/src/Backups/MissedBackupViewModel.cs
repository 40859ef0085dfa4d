/*
 * Carries one missed scheduled backup: its configuration, when it was due, and the account.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Backups
{
    using System;

    public class MissedBackupViewModel
    {
        [Required]
        public int BackupConfigurationId { get; set; }

        [Required]
        public DateTime ScheduledTime { get; set; }

        public int AccountId { get; set; }
    }
}

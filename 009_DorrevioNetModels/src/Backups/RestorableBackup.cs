/*
 * A configuration that can be restored from, with its name, source machine and last successful
 * backup time.
 */
using System;

namespace Dorrevio.Net.Models.Backups
{
    public class RestorableBackup : BaseModel
    {
        public int BackupConfigurationId { get; set; }

        public string BackupConfigurationName { get; set; }

        public DateTime LastSuccessfulBackupTime { get; set; }

        public MachineAgent SourceMachine { get; set; }

    }
}

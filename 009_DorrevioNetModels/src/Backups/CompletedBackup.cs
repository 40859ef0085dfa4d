/*
 * Summary row for a completed backup: run and configuration ids and name, source machine,
 * completion time, bytes searched and error count.
 */
using System;

namespace Dorrevio.Net.Models.Backups
{
    public class CompletedBackup
    {
        public int BackupId { get; set; }

        public int BackupConfigurationId { get; set; }

        public string BackupConfigurationName { get; set; }

        public MachineAgent SourceMachine { get; set; }

        public DateTime CompletedTime { get; set; }

        public long BytesSearched { get; set; }

        public int NumErrors { get; set; }
    }
}

/*
 * Builds the read-only view of a finished backup from the CompletedBackup domain model through an
 * implicit conversion. It flattens the source machine's friendly name, id, agent datacenter and
 * storage location into plain fields.
 */
namespace Dorrevio.Net.ViewModels.Backups
{
    using System;

    using Dorrevio.Net.Models;
    using Dorrevio.Net.Models.Backups;

    public class CompletedBackupViewModel
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public string MachineName { get; set; }
        public int MachineAgentId { get; set; }
        public string Datacenter { get; set; }
        public string BackupDatacenter { get; set; }
        public DateTime CompletedTime { get; set; }
        public long BytesSearched { get; set; }
        public int NumErrors { get; set; }

        /// <summary>
        /// Reads SourceMachine for four fields, so the source machine must be set. A null
        /// StorageLocation yields an empty BackupDatacenter; otherwise its ToString text is used.
        /// </summary>
        public static implicit operator CompletedBackupViewModel(CompletedBackup cb)
        {
            return new CompletedBackupViewModel
            {
                BackupId = cb.BackupId,
                BackupConfigurationId = cb.BackupConfigurationId,
                BackupConfigurationName = cb.BackupConfigurationName,
                MachineName = cb.SourceMachine.FriendlyName,
                MachineAgentId = cb.SourceMachine.ID,
                CompletedTime = cb.CompletedTime,
                BytesSearched = cb.BytesSearched,
                NumErrors = cb.NumErrors,
                Datacenter = cb.SourceMachine.Datacenter, //Machine agent data center
                BackupDatacenter = cb.SourceMachine.StorageLocation == null ? string.Empty : cb.SourceMachine.StorageLocation.ToString() // Where the data resides
            };
        }
    }
}

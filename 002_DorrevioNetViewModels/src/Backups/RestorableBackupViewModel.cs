/*
 * Turns a RestorableBackup domain model into a flat view of one restorable backup configuration,
 * through an explicit cast. The view holds its source machine's identity, encryption state, public
 * key parts, flavor, datacenters and last successful backup time. Only the domain-to-view
 * direction exists.
 */
namespace Dorrevio.Net.ViewModels.Backups
{
    using System;

    using Dorrevio.Net.Models;
    using Dorrevio.Net.Models.Backups;
    using Dorrevio.Net.Models.Security;

    public class RestorableBackupViewModel : ViewModelBase
    {
        public int BackupConfigurationId { get; set; }

        public string BackupConfigurationName { get; set; }

        public string MachineName { get; set; }

        public int MachineAgentId { get; set; }

        public string Datacenter { get; set; }

        public string BackupDatacenter { get; set; }

        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Receives PublicKey.ExponentHex as an int, while PublicKeyMod receives ModulusHex as
        /// text.
        /// </summary>
        public int PublicKeyHex { get; set; }

        public string PublicKeyMod { get; set; }

        public string Flavor { get; set; }

        public DateTime LastSuccessfulBackupTime { get; set; }

        /// <summary>
        /// SourceMachine and its PublicKey must both be set, since the cast reads through them. A
        /// null StorageLocation becomes an empty BackupDatacenter, and Flavor becomes its ToString
        /// text.
        /// </summary>
        public static explicit operator RestorableBackupViewModel(RestorableBackup backup)
        {
            return new RestorableBackupViewModel
            {
                BackupConfigurationId = backup.BackupConfigurationId,
                BackupConfigurationName = backup.BackupConfigurationName,
                MachineName = backup.SourceMachine.FriendlyName,
                MachineAgentId = backup.SourceMachine.ID,
                IsEncrypted = backup.SourceMachine.IsEncrypted,
                PublicKeyHex = backup.SourceMachine.PublicKey.ExponentHex,
                PublicKeyMod = backup.SourceMachine.PublicKey.ModulusHex,
                Flavor = backup.SourceMachine.Flavor.ToString(),
                LastSuccessfulBackupTime = backup.LastSuccessfulBackupTime,
                Datacenter = backup.SourceMachine.Datacenter,
                BackupDatacenter = backup.SourceMachine.StorageLocation == null ? string.Empty : backup.SourceMachine.StorageLocation.ToString()
            };
        }
    }
}

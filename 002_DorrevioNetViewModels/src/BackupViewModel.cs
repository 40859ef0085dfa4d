/*
 * Flattens a Backup domain object into the fields the web interface shows for a single backup.
 * Values from the backup's source machine, such as its ID, friendly name and datacenter, are
 * lifted to the view model's top level, and the enum state and storage location object are turned
 * into strings. Only a model-to-view conversion exists here, and it is explicit, so callers must
 * cast a Backup to get one.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using System;
using System.Linq;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Represents the metadata of a Backup.
    /// </summary>
    public class BackupViewModel : ViewModelBase
    {
        /// <summary>
        ///   Gets or sets the ID.
        /// </summary>
        /// <value>The ID.</value>
        public int BackupId { get; set; }

        /// <summary>
        ///   Gets or sets the backup configuration ID.
        /// </summary>
        /// <value>The backup configuration ID.</value>
        public int BackupConfigurationId { get; set; }

        /// <summary>
        ///   Gets or sets the current state (step of backup process) of the backup.
        /// </summary>
        /// <value>The current state.</value>
        public string CurrentState { get; set; }

        /// <summary>
        ///   Gets or sets the configuration for this backup.
        /// </summary>
        /// <value>The configuration.</value>
        public string BackupConfigurationName { get; set; }

        /// <summary>
        ///   Gets or sets the machine agent id.
        /// </summary>
        /// <value>The machine agent id.</value>
        public int MachineAgentId { get; set; }

        /// <summary>
        ///   Gets or sets the machine's friendly name.
        /// </summary>
        /// <value>The machine's friendly name.</value>
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets the datacenter of agent.
        /// </summary>
        /// <value>The datacenter.</value>
        public string Datacenter { get; set; }

        /// <summary>
        /// Gets or sets the datacenter where backup is located.
        /// </summary>
        /// <value>
        /// The backup datacenter.
        /// </value>
        public string BackupDatacenter { get; set; }

        /// <summary>
        ///   Gets or sets the state change time
        /// </summary>
        /// <value>The state change time.</value>
        public DateTime StateChangeTime { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether the backup is encrypted or not.
        /// </summary>
        /// <value>The is encrypted flag.</value>
        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Gets or sets the encryption key pair.
        /// </summary>
        /// <value>The encryption key pair.</value>
        public RSAPublicKeyPair EncryptionKey { get; set; }

        /// <summary>
        /// Converts a model and translates it into a viewmodel object
        /// </summary>
        /// <param name="model">The backup domain object</param>
        /// <returns>The viewmodel object translated from the Backup object</returns>
        public static explicit operator BackupViewModel(Backup model)
        {
            // model.SourceMachine is dereferenced for four properties, so a backup without a
            // source machine throws NullReferenceException. CurrentState becomes its enum member
            // name; for example, the Completed state is shown as "Completed". BackupDatacenter is
            // the StorageLocation's ToString text, or an empty string when the machine has no
            // storage location, so this property is never null after conversion.
            var backVM = new BackupViewModel
            {
                BackupId = model.ID,
                BackupConfigurationId = model.BackupConfigurationId,
                CurrentState = model.CurrentState.ToString(),
                BackupConfigurationName = model.BackupConfigurationName,
                MachineAgentId = model.SourceMachine.ID,
                MachineName = model.SourceMachine.FriendlyName,
                Datacenter = model.SourceMachine.Datacenter,
                BackupDatacenter = model.SourceMachine.StorageLocation != null ? model.SourceMachine.StorageLocation.ToString() : string.Empty,
                StateChangeTime = model.StateChangeTime,
                IsEncrypted = model.IsEncrypted,
                EncryptionKey = model.EncryptionKey
            };

            return backVM;
        }
    }
}

/*
 * Converts a restore request between this view model and the Restore model. Going to the model,
 * the ids, state, decoded destination path, overwrite flag and datacenter are copied. Going back,
 * the machine names, ids, encryption flag, public key and backup flavor are also filled from the
 * model's source and destination machines.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Restore
{
    /// <summary>
    /// Adds no Validate override, so only the attributes and the base Validate apply.
    /// </summary>
    public class RestoreViewModel : ViewModelBase
    {
        /// <summary>
        /// With the default of 0, conversion produces a model whose ID is 0.
        /// </summary>
        public int RestoreId { get; set; }
        [Required(ErrorMessage = "The Backup Restore Point is required.")]
        public int BackupId { get; set; }
        [Required(ErrorMessage = "The Destination System is required.")]
        public int DestinationMachineId { get; set; }
        [Required(ErrorMessage = "The File Overwrite preference is required.")]
        public bool OverwriteFiles { get; set; }

        public string BackupDatacenter { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public DateTime BackupRestorePoint { get; set; }
        public int BackupMachineId { get; set; }
        public string BackupMachineName { get; set; }
        public string BackupFlavor { get; set; }
        public string DestinationMachineName { get; set; }
        public string DestinationPath { get; set; }
        /// <summary>
        /// Taken from the source machine when converting from the model; not sent back to the
        /// model.
        /// </summary>
        public bool IsEncrypted { get; set; }
        /// <summary>
        /// Never copied by either conversion, so it stays null on a view model built from a model.
        /// </summary>
        public string EncryptedPassword { get; set; }
        public RSAPublicKeyPair PublicKey { get; set; }
        public int RestoreStateId { get; set; }

        /// <summary>
        /// Names, the restore point, the machine ids and the password are not set on the model.
        /// </summary>
        public static explicit operator Models.Restores.Restore(RestoreViewModel viewModel)
        {
            var model = new Models.Restores.Restore();
            model.ID = viewModel.RestoreId;
            model.BackupId = viewModel.BackupId;

            model.BackupConfigurationId = viewModel.BackupConfigurationId;
            // A plain cast, so an unnamed state number passes through unchecked.
            model.RestoreState = (RestoreState)viewModel.RestoreStateId;
            // An empty or null path becomes null; otherwise percent-escapes are decoded.
            model.DestinationPath = string.IsNullOrEmpty(viewModel.DestinationPath) ? null : Uri.UnescapeDataString(viewModel.DestinationPath);

            model.OverwriteFiles = viewModel.OverwriteFiles;

            // Passed through as given, so a null datacenter stays null on the model.
            model.SourceDatacenter = viewModel.BackupDatacenter;

            return model;
        }

        /// <summary>
        /// Dereferences SourceMachine, DestinationMachine and SourceMachine.Flavor, so these must
        /// be loaded on the model.
        /// </summary>
        public static explicit operator RestoreViewModel(Models.Restores.Restore model)
        {
            return new RestoreViewModel
            {
                RestoreId = model.ID,
                BackupId = model.BackupId,
                BackupRestorePoint = model.SnapShotDate,
                BackupConfigurationId = model.BackupConfigurationId,
                BackupConfigurationName = model.BackupConfigurationName,
                BackupMachineId = model.SourceMachine.ID,
                BackupMachineName = model.SourceMachine.FriendlyName,
                BackupDatacenter = model.SourceDatacenter,
                DestinationMachineId = model.DestinationMachine.ID,
                DestinationMachineName = model.DestinationMachine.FriendlyName,
                RestoreStateId = (int)model.RestoreState,
                DestinationPath = model.DestinationPath,
                OverwriteFiles = model.OverwriteFiles,
                IsEncrypted = model.SourceMachine.IsEncrypted,
                PublicKey = (RSAPublicKeyPair)model.DestinationMachine.PublicKey,
                BackupFlavor = model.SourceMachine.Flavor.ToString()
                
            };
        }

    }
}

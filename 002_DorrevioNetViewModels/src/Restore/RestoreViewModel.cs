/*
 * Maps a restore between the domain model and a view model that has no file rules and no Validate
 * override, so only its attributes are checked. Going to the domain, it unescapes the destination
 * path and copies the datacenter as given. Coming back, it flattens the source and destination
 * machines into ids, names and flags.
 */
using Dorrevio.Net.Validation;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class RestoreViewModel: ViewModelBase
    {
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

        public System.DateTime BackupRestorePoint { get; set; }

        public int BackupMachineId { get; set; }
        public string BackupMachineName { get; set; }
        public string BackupFlavor { get; set; }

        public string DestinationMachineName { get; set; }

        public string DestinationPath { get; set; }

        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Neither conversion copies this value, and it carries no format check.
        /// </summary>
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Taken from the destination machine through the explicit conversion to RSAPublicKeyPair.
        /// </summary>
        public RSAPublicKeyPair PublicKey { get; set; }

        public int RestoreStateId { get; set; }

        /// <summary>
        /// RestoreState is cast from the raw id. An empty DestinationPath becomes null and any
        /// other is percent-decoded. Unlike in Restore2ViewModel, a blank BackupDatacenter is
        /// passed through rather than replaced by the local datacenter.
        /// </summary>
        public static explicit operator Dorrevio.Net.Models.Restores.Restore(RestoreViewModel viewModel)
        {
            return new Dorrevio.Net.Models.Restores.Restore()
            {
                ID = viewModel.RestoreId,
                BackupId = viewModel.BackupId,
                BackupConfigurationId = viewModel.BackupConfigurationId,
                RestoreState = (Dorrevio.Net.Models.Restores.RestoreState)viewModel.RestoreStateId,
                DestinationPath = string.IsNullOrEmpty(viewModel.DestinationPath) ? null : System.Uri.UnescapeDataString(viewModel.DestinationPath),
                OverwriteFiles = viewModel.OverwriteFiles,
                SourceDatacenter = viewModel.BackupDatacenter
            };
        }

        /// <summary>
        /// SourceMachine, DestinationMachine and its PublicKey are read directly, so both machines
        /// must be loaded; EncryptedPassword is left null here even when the model has one.
        /// </summary>
        public static explicit operator RestoreViewModel(Dorrevio.Net.Models.Restores.Restore model)
        {

            return new RestoreViewModel()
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
                PublicKey = (Dorrevio.Net.ViewModels.RSAPublicKeyPair)model.DestinationMachine.PublicKey,
                BackupFlavor = model.SourceMachine.Flavor.ToString()
            };
        }
    }
}

/*
 * Holds a restore request, with its inclusion and exclusion file rules, and converts it to and
 * from the Restore model. Validate checks the datacenter name and the backup ids, then checks the
 * rule lists. Each inclusion must be unique, must not repeat an exclusion, and must not sit under
 * an included or excluded folder. Each exclusion must be unique, must not sit under another
 * excluded folder, and must lie under an included folder. The file separator used for folder
 * matching comes from the first inclusion's path.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Dorrevio.Net.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class Restore2ViewModel : ViewModelBase
    {
        /// <summary>
        /// Required by Validate to hold at least one entry; all folder-containment checks compare
        /// against these paths.
        /// </summary>
        public List<BackupRestoreFileViewModel> Inclusions { get; set; }        
        /// <summary>
        /// May be null; Validate then skips every exclusion check.
        /// </summary>
        public List<BackupRestoreFileViewModel> Exclusions { get; set; }
        public int RestoreId { get; set; }
        /// <summary>
        /// An int always has a value, so this attribute cannot catch 0; Validate rejects a BackupId
        /// of 0 or less.
        /// </summary>
        [Required(ErrorMessage = "The Backup Restore Point is required.")]
        public int BackupId { get; set; }
        [Required(ErrorMessage = "The Destination System is required.")]
        public int DestinationMachineId { get; set; }
        [Required(ErrorMessage = "The File Overwrite preference is required.")]
        public bool OverwriteFiles { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public DateTime BackupRestorePoint { get; set; }
        public int BackupMachineId { get; set; }
        public string BackupMachineName { get; set; }
        public string BackupFlavor { get; set; }
        public string DestinationMachineName { get; set; }
        public string DestinationPath { get; set; }
        public bool IsEncrypted { get; set; }
        public string BackupDatacenter { get; set; }
        /// <summary>
        /// Request to retain customer Volume Password that was encrypted using 
        /// the Api servers cert to encrypt
        /// </summary>
        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat", RegularExpressionResourceType = typeof(ValidationExpressions), ErrorMessageResourceName = "VolumePasswordTokenFormat", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string EncryptedPassword { get; set; }
        /// <summary>
        /// Filled only when converting from the model, from the destination machine's key.
        /// </summary>
        public RSAPublicKeyPair PublicKey { get; set; }
        public int RestoreStateId { get; set; }

        /// <summary>
        /// Only ids, password, state, path, overwrite and datacenter are copied; names, the restore
        /// point, the machine ids and the file rules are not set on the model.
        /// </summary>
        public static explicit operator Models.Restores.Restore(Restore2ViewModel viewModel)
        {
            var model = new Models.Restores.Restore();
            model.ID = viewModel.RestoreId;
            model.BackupId = viewModel.BackupId;

            model.BackupConfigurationId = viewModel.BackupConfigurationId;
            model.EncryptedPassword = viewModel.EncryptedPassword;
            // A plain cast, so any integer becomes a RestoreState value, named or not.
            model.RestoreState = (RestoreState)viewModel.RestoreStateId;
            // An empty or null path becomes null; otherwise percent-escapes are decoded, e.g.
            // "C%3A%5Cdata" becomes "C:\data".
            model.DestinationPath = string.IsNullOrEmpty(viewModel.DestinationPath) ? null : Uri.UnescapeDataString(viewModel.DestinationPath);

            model.OverwriteFiles = viewModel.OverwriteFiles;
            // An empty or null datacenter is replaced with the value from
            // DorrevioUtil.GetWhereAmI.
            model.SourceDatacenter = string.IsNullOrEmpty(viewModel.BackupDatacenter) ? DorrevioUtil.GetWhereAmI() : viewModel.BackupDatacenter;
            return model;
        }

        /// <summary>
        /// Dereferences SourceMachine, DestinationMachine and SourceMachine.Flavor, so the model
        /// must have these loaded. Inclusions and Exclusions are left null.
        /// </summary>
        public static explicit operator Restore2ViewModel(Models.Restores.Restore model)
        {
            return new Restore2ViewModel
            {
                RestoreId = model.ID,
                BackupId = model.BackupId,
                BackupRestorePoint = model.SnapShotDate,
                BackupConfigurationId = model.BackupConfigurationId,
                BackupConfigurationName = model.BackupConfigurationName,
                BackupMachineId = model.SourceMachine.ID,
                BackupMachineName = model.SourceMachine.FriendlyName,
                DestinationMachineId = model.DestinationMachine.ID,
                DestinationMachineName = model.DestinationMachine.FriendlyName,
                RestoreStateId = (int)model.RestoreState,
                DestinationPath = model.DestinationPath,
                OverwriteFiles = model.OverwriteFiles,
                EncryptedPassword = model.EncryptedPassword,
                IsEncrypted = model.SourceMachine.IsEncrypted,
                PublicKey = (RSAPublicKeyPair)model.DestinationMachine.PublicKey,
                BackupFlavor = model.SourceMachine.Flavor.ToString(),
                BackupDatacenter = model.SourceDatacenter,
            };
        }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Enum.IsDefined with a string matches member names exactly, including case, so only a
            // datacenter name spelled exactly like a Datacenter member passes.
            if (BackupDatacenter != null && !Enum.IsDefined(typeof(DorrevioUtil.Datacenter), BackupDatacenter))
            {
                yield return new ValidationResult("Backup datacenter is invalid");
            }
            // The results are yielded lazily and every check still runs, so a BackupId of 0 with a
            // BackupConfigurationId of 0 reports both this message and the one below.
            if (BackupId == 0 && BackupConfigurationId == 0)
            {
                yield return new ValidationResult("Backup not found on the targeted datacenter.");
            }

            if (BackupId <= 0)
            {
                yield return new ValidationResult("Backup Id must be greater than 0.");
            }

            // When there are no inclusions, only this message is yielded; the rule checks and the
            // final null in the else branch never run.
            if (Inclusions == null || (Inclusions != null && Inclusions.Count == 0))
            {
                yield return new ValidationResult("Please include at least one file or folder.", new string[] { nameof(Inclusions) });
            }
            else
            {
                // The separator defaults to '/'. A first inclusion whose path starts with any
                // other character switches it to '\', e.g. "C:\Users" gives '\' and "/home" keeps
                // '/'. A blank first path keeps '/'.
                char fileSeparator = '/';
                if (Inclusions != null && Inclusions.Count > 0 && !string.IsNullOrWhiteSpace(Inclusions.First().FilePath) && Inclusions.First().FilePath[0] != '/')
                {
                    fileSeparator = '\\';
                }

                // Each duplicate pair is found once from each side, so two identical paths yield
                // this message twice.
                foreach (BackupRestoreFileViewModel bcFile in Inclusions)
                {
                    // Is this backup file a dup in the inclusions?
                    if (Inclusions.Any(i => i != bcFile && i.FilePath == bcFile.FilePath))
                    {
                        yield return new ValidationResult("Please only specify one inclusion per file path.", new string[] { nameof(Inclusions) });
                    }

                    // Is this backup file a dup in the inclusions/exclusions?
                    if (Exclusions != null && Exclusions.Any(e => e.FilePath == bcFile.FilePath))
                    {
                        yield return new ValidationResult("Please only specify one inclusion or exclusion rule per file path.", new string[] { nameof(Inclusions), nameof(Exclusions) });
                    }

                    // Is this backup file included as a folder and as a file?
                    if (Inclusions.Any(i => i != bcFile && i.FileItemType == FileItemType.Folder.ToString() && ((bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString())) || bcFile.FilePath.StartsWith(i.FilePath + fileSeparator.ToString()))))
                    {
                        yield return new ValidationResult("Please do not explicitly include any files already included under a folder.", new string[] { nameof(Inclusions) });
                    }

                    // Is this backup file already excluded explicitly as a folder?
                    if (Exclusions != null && Exclusions.Any(e => e.FileItemType == FileItemType.Folder.ToString() && bcFile.FilePath.StartsWith(e.FilePath)))
                    {
                        yield return new ValidationResult("Please do not include any files or folders within an excluded folder.", new string[] { nameof(Inclusions) });
                    }
                }

                if (Exclusions != null)
                {
                    // Runs only when Exclusions is non-null. Inclusions is non-empty here because
                    // of the else branch.
                    foreach (BackupRestoreFileViewModel bcFile in Exclusions)
                    {
                        // Is this backup file a dup in exclusions?
                        if (Exclusions.Any(e => e != bcFile && e.FilePath == bcFile.FilePath))
                        {
                            yield return new ValidationResult("Please only specify one exclusion per file path.", new string[] { nameof(Exclusions) });
                        }

                        // Is this backup file already excluded under an excluded folder?
                        if (Exclusions.Any(e => e != bcFile && e.FileItemType == FileItemType.Folder.ToString() && ((bcFile.FilePath.StartsWith(e.FilePath) && e.FilePath.EndsWith(fileSeparator.ToString())) ||
                            bcFile.FilePath.StartsWith(e.FilePath + fileSeparator.ToString()))))
                        {
                            yield return new ValidationResult("Please do not explicitly exclude any files already excluded under a folder.", new string[] { nameof(Exclusions) });
                        }

                        // Is this backup file not under an included folder?
                        if (!Inclusions.Any(i => i.FileItemType == FileItemType.Folder.ToString() && !string.IsNullOrWhiteSpace(bcFile.FilePath) && ((bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString())) || bcFile.FilePath.StartsWith(i.FilePath + fileSeparator.ToString()))))
                        {
                            yield return new ValidationResult("Each exclusion must be under an included folder.", new string[] { nameof(Exclusions) });
                        }
                    }
                }

                // return empty result incase there are no custom managed validations
                yield return null;
            }
        }
    }
}

/*
 * Holds a restore request with its file inclusion and exclusion rules and checks it before it
 * becomes a domain Restore. Going in, Restore2ViewModel unescapes the destination path and
 * defaults the source datacenter to the local one. Coming out, it flattens the source and
 * destination machines into ids, names and flags. Its Validate checks the datacenter name and
 * backup id, then the rule lists, detecting the path separator from the first inclusion.
 * RestoreFileViewModel maps one file rule to a RestoreFile, parsing its filter and item type by
 * enum name.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Restores;
using FileItemType = Dorrevio.Net.Models.Restores.FileItemType;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class Restore2ViewModel: ViewModelBase
    {
        /// <summary>
        /// Lists the files and folders to restore; Validate requires at least one, and neither
        /// conversion carries this list or Exclusions.
        /// </summary>
        public List<ViewModels.BackupsAndRestores.BackupRestoreFileViewModel> Inclusions { get; set; }

        /// <summary>
        /// Optional; when present, each exclusion must sit under an included folder.
        /// </summary>
        public List<ViewModels.BackupsAndRestores.BackupRestoreFileViewModel> Exclusions { get; set; }

        public int RestoreId { get; set; }

        [Required(ErrorMessage = "The Backup Restore Point is required.")]
        public int BackupId { get; set; }

        [Required(ErrorMessage = "The Destination System is required.")]
        public int DestinationMachineId { get; set; }

        [Required(ErrorMessage = "The File Overwrite preference is required.")]
        public bool OverwriteFiles { get; set; }

        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }

        public System.DateTime BackupRestorePoint { get; set; }

        public int BackupMachineId { get; set; }
        public string BackupMachineName { get; set; }
        public string BackupFlavor { get; set; }

        public string DestinationMachineName { get; set; }

        public string DestinationPath { get; set; }

        public bool IsEncrypted { get; set; }

        public string BackupDatacenter { get; set; }

        [RegexValidator(RegularExpressionResourceName = "VolumePasswordTokenFormat", RegularExpressionResourceType = typeof(ValidationExpressions), ErrorMessageResourceName = "VolumePasswordTokenFormat", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string EncryptedPassword { get; set; }

        public RSAPublicKeyPair PublicKey { get; set; }

        public int RestoreStateId { get; set; }

        /// <summary>
        /// RestoreState is cast from the raw id as is. DestinationPath is percent-decoded, so
        /// "C%3A%5CData" becomes "C:\Data", while null or empty becomes null. A blank
        /// BackupDatacenter becomes DorrevioUtil.GetWhereAmI().
        /// </summary>
        public static explicit operator Dorrevio.Net.Models.Restores.Restore(Dorrevio.Net.ViewModels.Restore.Restore2ViewModel viewModel)
        {
            return new Dorrevio.Net.Models.Restores.Restore()
            {
                ID = viewModel.RestoreId,
                BackupId = viewModel.BackupId,
                BackupConfigurationId = viewModel.BackupConfigurationId,
                EncryptedPassword = viewModel.EncryptedPassword,
                RestoreState = (Dorrevio.Net.Models.Restores.RestoreState)viewModel.RestoreStateId,
                DestinationPath = string.IsNullOrEmpty(viewModel.DestinationPath) ? null : System.Uri.UnescapeDataString(viewModel.DestinationPath),
                OverwriteFiles = viewModel.OverwriteFiles,
                SourceDatacenter = string.IsNullOrEmpty(viewModel.BackupDatacenter) ? DorrevioUtil.GetWhereAmI() : viewModel.BackupDatacenter
            };
        }

        /// <summary>
        /// Reads SourceMachine, DestinationMachine and the destination public key, so these must be
        /// loaded on the model; a null machine throws NullReferenceException. DestinationPath is
        /// passed back without re-escaping.
        /// </summary>
        public static explicit operator Dorrevio.Net.ViewModels.Restore.Restore2ViewModel(Dorrevio.Net.Models.Restores.Restore model)
        {

            return new Dorrevio.Net.ViewModels.Restore.Restore2ViewModel()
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
                PublicKey = (Dorrevio.Net.ViewModels.RSAPublicKeyPair)model.DestinationMachine.PublicKey,
                BackupFlavor = model.SourceMachine.Flavor.ToString(),
                BackupDatacenter = model.SourceDatacenter
            };
        }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Null skips this check; otherwise the text must equal a Datacenter member name
            // exactly, so "ORD" passes and "ord" or an empty string fails.
            if (BackupDatacenter != null && !DorrevioUtil.Datacenter.IsDefined(typeof(DorrevioUtil.Datacenter), BackupDatacenter))
                yield return new ValidationResult("Backup datacenter is invalid");

            // With both ids at 0, this message and the next one are both returned.
            if (BackupId == 0 && BackupConfigurationId == 0)
            {
                yield return new ValidationResult("Backup not found on the targeted datacenter.");
            }

            // [Required] on an int passes for 0, so this check is what rejects a missing or
            // non-positive id.
            if (BackupId <= 0)
            {
                yield return new ValidationResult("Backup Id must be greater than 0.");
            }

            // A null or empty list gives one error and skips the else branch, so no exclusion
            // checks run.
            if (Inclusions == null || (Inclusions != null && Inclusions.Count == 0))
            {
                yield return new ValidationResult(
                   "Please include at least one file or folder.",
                   new List<string>() { "Inclusions" });
            }
            else
            {
            	// One separator is used for the whole request. It stays '/' unless the first
            	// inclusion's path is non-blank and starts with another character, so "C:\Users"
            	// switches every check to '\'.
            	char fileSeparator = '/';
	            // Detect right separator
    	        if (Inclusions != null && Inclusions.Count > 0 && !string.IsNullOrWhiteSpace(Inclusions.First().FilePath) && Inclusions.First().FilePath[0] != fileSeparator)
        	            fileSeparator = '\\';

	            foreach (var bcFile in Inclusions)
    	        {
        	        // Each entry that shares its exact path with another is reported, so two
        	        // identical inclusions give two messages.
        	        if (Inclusions.Any(i => i != bcFile && i.FilePath == bcFile.FilePath))
            	    {
                	    yield return new ValidationResult(
                    	   "Please only specify one inclusion per file path.",
	                       new List<string>() { "Inclusions" });
    	            }


        	        // Paths are compared with ordinal string equality, so "/Data" and "/data"
        	        // count as different.
        	        if ((Exclusions != null && Exclusions.Any(e => e.FilePath == bcFile.FilePath)))
            	    {
                	    yield return new ValidationResult(
                    	   "Please only specify one inclusion or exclusion rule per file path.",
	                       new List<string>() { "Inclusions", "Exclusions" });
    	            }

        	        // Flags an entry lying under another included folder. With '/', folder "/data"
        	        // catches "/data/a.txt" through the prefix "/data/", and a folder stored as
        	        // "/data/" catches it directly, while "/database" matches neither.
        	        if (Inclusions.Any(i => i != bcFile 
											&& i.FileItemType == FileItemType.Folder.ToString() 
											&& ((bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString())) 
											|| bcFile.FilePath.StartsWith(i.FilePath + fileSeparator))))
            	    {
                	    yield return new ValidationResult(
                    	   "Please do not explicitly include any files already included under a folder.",
	                       new List<string>() { "Inclusions" });
    	            }

        	        // An inclusion is rejected when its path begins with the path of any excluded
        	        // folder, compared as a plain prefix.
        	        if (Exclusions != null && Exclusions.Any(e => e.FileItemType == FileItemType.Folder.ToString() && bcFile.FilePath.StartsWith(e.FilePath)))
            	    {
                	    yield return new ValidationResult(
                    	   "Please do not include any files or folders within an excluded folder.",
	                       new List<string>() { "Inclusions" });
    	            }
	            }

    	        if (Exclusions != null)
        	    {
            	    // This loop only runs with a non-empty inclusion list, which the last check in
            	    // it relies on.
            	    foreach (var bcFile in Exclusions)
                	{
                    	if (Exclusions.Any(e => e != bcFile && e.FilePath == bcFile.FilePath))
                    	{
                        	yield return new ValidationResult(
                            	"Please only specify one exclusion per file path.",
                            	new List<string>() { "Exclusions" });
                    	}

                    	// Flags an exclusion lying under another excluded folder plus the
                    	// separator, e.g. folder "/data/tmp" catches "/data/tmp/x.log".
                    	if (Exclusions.Any(e => e != bcFile 
												&& e.FileItemType == FileItemType.Folder.ToString() 
												&& ((bcFile.FilePath.StartsWith(e.FilePath) && e.FilePath.EndsWith(fileSeparator.ToString())) 
												|| bcFile.FilePath.StartsWith(e.FilePath + fileSeparator))))
                    	{
                        	yield return new ValidationResult(
                            	"Please do not explicitly exclude any files already excluded under a folder.",
                            	new List<string>() { "Exclusions" });
                    	}

                    	//This condition checks to make sure the file is under an included folder.  No null checks are required because an exclusion was specified.
                    	if (!Inclusions.Any(i => i.FileItemType == FileItemType.Folder.ToString() &&
                                        		!string.IsNullOrWhiteSpace(bcFile.FilePath) &&
                                        		((bcFile.FilePath.StartsWith(i.FilePath) && i.FilePath.EndsWith(fileSeparator.ToString())) 
												|| bcFile.FilePath.StartsWith(i.FilePath + fileSeparator))))
                    	{
                        	// Reached when no included folder contains the exclusion. With
                        	// inclusion folder "/data", exclusion "/data/tmp" passes, while
                        	// "/other/x" or a blank path lands here.
                        	yield return new ValidationResult(
                            	"Each exclusion must be under an included folder.",
                            	new List<string>() { "Exclusions" });
                    	}
                	}
            	}

                yield return null;
            }
        }
    }

    /// <summary>
    /// One file rule in the domain's string form: Filter and FileItemType hold enum member names.
    /// </summary>
    public class RestoreFileViewModel
    {
        [Required]
        public string FilePath { get; set; }

        public string Filter { get; set; }

        public int ParentId { get; set; }

        [Required]
        public string FileItemType { get; set; }

        public int FileId { get; set; }

        /// <summary>
        /// FilePath is percent-decoded. Filter and FileItemType go through case-sensitive
        /// Enum.Parse, which throws on null or an unknown name. Filter carries no [Required], so
        /// the caller must set it.
        /// </summary>
        public static explicit operator Dorrevio.Net.Models.Restores.RestoreFile(RestoreFileViewModel restoreFileViewModel)
        {
            return new Dorrevio.Net.Models.Restores.RestoreFile()
            {
                ID = restoreFileViewModel.FileId,
                FilePath = System.Uri.UnescapeDataString(restoreFileViewModel.FilePath),
                Filter = (Dorrevio.Net.Models.Restores.FileEnum)System.Enum.Parse(typeof(Dorrevio.Net.Models.Restores.FileEnum), restoreFileViewModel.Filter),
                RestoreId = restoreFileViewModel.ParentId,
                FileItemType = (Dorrevio.Net.Models.Restores.FileItemType)System.Enum.Parse(typeof(Dorrevio.Net.Models.Restores.FileItemType), restoreFileViewModel.FileItemType)
            };
        }

        /// <summary>
        /// Writes the enum names back as text and leaves FilePath as stored, without re-escaping.
        /// </summary>
        public static explicit operator RestoreFileViewModel(Dorrevio.Net.Models.Restores.RestoreFile restoreFile)
        {
            return new RestoreFileViewModel()
            {
                FileId = restoreFile.ID,
                FilePath = restoreFile.FilePath,
                Filter = restoreFile.Filter.ToString(),
                ParentId = restoreFile.RestoreId,
                FileItemType = restoreFile.FileItemType.ToString()
            };
        }
    }
}

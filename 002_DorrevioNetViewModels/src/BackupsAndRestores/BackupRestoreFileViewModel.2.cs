/*
 * Carries a file-restore selection between the web layer and the BackupRestoreFile model. The
 * conversion into the model unescapes the URI-encoded paths and parses the text enums. The reverse
 * conversion copies the stored values back as strings, including FileId, which the forward
 * direction does not set.
 */
using System;
using Dorrevio.Net.Models.BackupsAndRestores;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.BackupsAndRestores
{
  public class BackupRestoreFileViewModel : ViewModelBase
  {    
    [Required]
    public string FilePath { get; set; }

    public string FilePathEncoded { get; set; }

    public string Filter { get; set; }
    
    public int ParentId { get; set; }

    [Required]
    public string FileItemType { get; set; }

	public int FileId { get; set; }

	public BackupRestoreFileViewModel()
	{
		FilePathEncoded = "";
	}
	public static explicit operator BackupRestoreFile(BackupRestoreFileViewModel fileViewModel)
    {
		string encoded = fileViewModel.FilePathEncoded == null ? null : Uri.UnescapeDataString(fileViewModel.FilePathEncoded);
        Dorrevio.Net.Models.BackupsAndRestores.FileEnum fileEnum;
        // If Filter fails to parse, including when it is null, the failure is ignored and fileEnum
        // keeps its default value of zero.
        Enum.TryParse<FileEnum>(fileViewModel.Filter, out fileEnum);
		BackupRestoreFile brf = new BackupRestoreFile();
		brf.FilePath = Uri.UnescapeDataString(fileViewModel.FilePath);
		brf.FilePathEncoded = encoded;        
        // Unlike the Filter step, Enum.Parse throws on an unknown or null FileItemType.
        brf.FileItemType = (FileItemType)Enum.Parse(typeof(FileItemType), fileViewModel.FileItemType);
		brf.Filter = fileEnum; 
		brf.JobId = fileViewModel.ParentId;
        return brf;
    }

    public static explicit operator BackupRestoreFileViewModel(BackupRestoreFile file)
    {
        BackupRestoreFileViewModel vm = new BackupRestoreFileViewModel();
		vm.FileId = file.ID;
		vm.FilePath = file.FilePath;
		vm.FilePathEncoded = file.FilePathEncoded;
        vm.Filter = file.Filter.ToString();
        vm.ParentId = file.JobId;
        vm.FileItemType = file.FileItemType.ToString();
        return vm;
    }
  }
}

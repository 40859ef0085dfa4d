/*
 * Carries one file or folder selection for a backup or restore job and converts explicitly to and
 * from the stored BackupRestoreFile. Paths arrive URI-escaped and are unescaped on the way in. On
 * the way out they are copied exactly as stored.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.BackupsAndRestores
{
    public class BackupRestoreFileViewModel : ViewModelBase
    {
        [Required]
        public String FilePath { get; set; }
        public String FilePathEncoded { get; set; }
        public String Filter { get; set; }
        public int ParentId { get; set; }
        [Required]
        public String FileItemType { get; set; }
        public int FileId { get; set; }

        public BackupRestoreFileViewModel()
        {
            // Starts empty rather than null, so the conversion unescapes it unless a caller sets
            // it to null.
            FilePathEncoded = "";
        }

        public static explicit operator BackupRestoreFile(BackupRestoreFileViewModel fileViewModel)
        {
            var filePath = fileViewModel.FilePathEncoded != null ? Uri.UnescapeDataString(fileViewModel.FilePathEncoded) : null;
            FileEnum filter = new FileEnum();
            // A missing or unparsable Filter leaves the enum's default value instead of raising an
            // error.
            Enum.TryParse(fileViewModel.Filter, out filter);
            // FileItemType must parse as a FileItemType, because Enum.Parse throws otherwise;
            // FileId is not carried in, and ParentId becomes JobId.
            return new BackupRestoreFile()
            {
                FilePath = Uri.UnescapeDataString(fileViewModel.FilePath),
                FilePathEncoded = filePath,
                FileItemType = (FileItemType)Enum.Parse(typeof(FileItemType), fileViewModel.FileItemType),
                Filter = filter,
                JobId = fileViewModel.ParentId
            };
        }

        public static explicit operator BackupRestoreFileViewModel(BackupRestoreFile file)
        {
            return new BackupRestoreFileViewModel()
            {
                FileId = file.ID,
                FilePath = file.FilePath,
                FilePathEncoded = file.FilePathEncoded,
                Filter = file.Filter.ToString(),
                ParentId = file.JobId,
                FileItemType = file.FileItemType.ToString()
            };
        }
    }
}

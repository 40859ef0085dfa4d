/*
 * Maps a single restore file rule between its string-based request form and the RestoreFile model.
 * Going to the model, the path is percent-decoded and Filter and FileItemType are parsed into
 * enums. Going back, the enum names are written out and the path is copied unchanged.
 */
using Dorrevio.Net.Models.Restores;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class RestoreFileViewModel
    {
        /// <summary>
        /// file path
        /// </summary>
        [Required]
        public string FilePath { get; set; }

        /// <summary>
        /// filter
        /// </summary>
        [Required]
        public string Filter { get; set; }

        /// <summary>
        /// restore id
        /// </summary>
        public int ParentId { get; set; }

        [Required]
        public string FileItemType { get; set; }

        public int FileId { get; set; }

        /// <summary>
        /// Enum.Parse is case-sensitive here and throws for a name that is not a member or for
        /// null. Uri.UnescapeDataString throws on a null FilePath, so the Required attributes must
        /// be enforced first.
        /// </summary>
        public static explicit operator RestoreFile(RestoreFileViewModel restoreFileViewModel)
        {
            var restoreFile = new RestoreFile();

            restoreFile.ID = restoreFileViewModel.FileId;
            restoreFile.FilePath = Uri.UnescapeDataString(restoreFileViewModel.FilePath);
            restoreFile.Filter = (FileEnum)Enum.Parse(typeof(FileEnum), restoreFileViewModel.Filter);
            restoreFile.RestoreId = restoreFileViewModel.ParentId;
            restoreFile.FileItemType = (FileItemType)Enum.Parse(typeof(FileItemType), restoreFileViewModel.FileItemType);

            return restoreFile;
        }

        /// <summary>
        /// The path is copied as stored, without escaping it again, so decoding the result a second
        /// time could change it.
        /// </summary>
        public static explicit operator RestoreFileViewModel(Dorrevio.Net.Models.Restores.RestoreFile restoreFile)
        {
            return new RestoreFileViewModel
            {
                FileId = restoreFile.ID,
                FilePath = restoreFile.FilePath,
                Filter = restoreFile.Filter.ToString(),
                ParentId = restoreFile.RestoreId,
                FileItemType = restoreFile.FileItemType.ToString(),
            };
        }
    }
}

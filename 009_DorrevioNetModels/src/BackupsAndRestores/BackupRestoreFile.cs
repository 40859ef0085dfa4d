/*
 * File entry for backup or restore jobs, implicitly convertible to RestoreFile: FilePath is
 * copied, JobId becomes RestoreId, and both enums cross by name, so each pair of same-named enums
 * must keep matching member names.
 */
using Dorrevio.Net.Models.Restores;
using System;

namespace Dorrevio.Net.Models.BackupsAndRestores
{
    public class BackupRestoreFile : BaseModel
    {
        public string FilePath { get; set; }
        public string FilePathEncoded { get; set; }
        public FileEnum Filter { get; set; }
        public int JobId { get; set; }
        public FileItemType FileItemType { get; set; }

        public static implicit operator RestoreFile(BackupRestoreFile original)
        {
            var restoreFile = new RestoreFile { FilePath = original.FilePath };
            // Filter Exclude (2) may be named Exclude or FOLDER; Restores.FileEnum has both, so
            // either parses to 2. An undefined value gives a null name, and Enum.Parse then
            // throws.
            string name = Enum.GetName(typeof(FileEnum), original.Filter);
            restoreFile.Filter = (Restores.FileEnum)Enum.Parse(typeof(Restores.FileEnum), name);
            restoreFile.RestoreId = original.JobId;
            name = Enum.GetName(typeof(FileItemType), original.FileItemType);
            restoreFile.FileItemType = (Restores.FileItemType)Enum.Parse(typeof(Restores.FileItemType), name);
            return restoreFile;
        }
    }

    public enum FileEnum
    {
        Include = 1,
        Exclude = 2,
        FILE = Include,
        FOLDER = Exclude,
    }

    public enum FileItemType
    {
        File = 0,
        Folder = 1,
        Database=2,
    }
}

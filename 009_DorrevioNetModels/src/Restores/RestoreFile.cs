using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.BackupsAndRestores;


namespace Dorrevio.Net.Models.Restores
{
    /// <summary>
    /// Files or folders that are to be downloaded from the server
    /// </summary>
    public class RestoreFile : BaseModel
    {
        /// <summary>
        /// The file path
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Tells whether the path is included or excluded from the restore.
        /// </summary>
        public FileEnum Filter { get; set; }

        /// <summary>
        /// The restore id
        /// </summary>
        public int RestoreId { get; set; }

        public FileItemType FileItemType { get; set; }
    }
}

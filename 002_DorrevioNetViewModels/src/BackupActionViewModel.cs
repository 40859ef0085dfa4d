using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Backup Action ViewModel
    /// </summary>
    public class BackupActionViewModel
    {
        /// <summary>
        ///   Gets or sets the backup id.
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int BackupId { get; set; }
    }
}

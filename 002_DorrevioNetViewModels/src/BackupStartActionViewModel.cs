using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Contains the view model to start backup needed information.
    /// </summary>
    public class BackupStartActionViewModel
    {
        /// <summary>
        ///   Gets or sets the backup configuration id.
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int BackupConfigurationId { get; set; }
    }
}

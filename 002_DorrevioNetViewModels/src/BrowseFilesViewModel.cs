using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// Parameters for browsing the files of a system or backup.
    /// </summary>
    public class BrowseFilesViewModel
    {
        /// <summary>
        /// Gets or sets the entity id.
        /// </summary>
        /// <value>
        /// The entity id.
        /// </value>
        [Required]
        [Range (1, int.MaxValue, ErrorMessage="Please provide a valid id for the item to browse (eg system or backup) ")]
        public int EntityId { get; set; }

        /// <summary>
        /// Gets or sets the source machine id.
        /// </summary>
        /// <value>
        /// The source machine id.
        /// </value>
        [Required]
        [Range(1, int.MaxValue, ErrorMessage="Please provide a valid id for the system to browse.")]
        public int MachineAgentId { get; set; }
        
        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        /// <value>
        /// The pattern.
        /// </value>
        public string Pattern { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Gets or sets the source datacenter.
        /// </summary>
        /// <value>
        /// The source datacenter.
        /// </value>
        public string SourceDatacenter { get; set; }
    }
}

/*
 * Request carrying the positive id of the cleanup whose state is being updated.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class CleanupStateUpdateViewModel
    {
        [Required]
        [Range(1, int.MaxValue)]
        public int cleanupid { get; set; }
    }
}

/*
 * Carries the required id of a log upload request.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Agent
{
    public class LogUploadViewModel : ViewModelBase
    {
        [Required]
        public string RequestId { get; set; }
    }
}

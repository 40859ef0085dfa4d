/*
 * Carries the agent to delete, with its machine id, machine name, a confirmation text and a
 * success message.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Agent
{
    public class DeleteAgentViewModel : ViewModelBase
    {
        [Required]
        public int MachineAgentId { get; set; }

        public int MachineId { get; set; }

        public string SuccessMessage { get; set; }

        public string MachineName { get; set; }

        public string ConfirmText { get; set; }
    }
}

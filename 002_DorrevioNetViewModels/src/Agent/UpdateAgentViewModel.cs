/*
 * Carries an agent's new backup datacenter and its ServiceNet and failover URI flags.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Agent
{
    public class UpdateAgentViewModel : ViewModelBase
    {
        public string BackupDatacenter { get; set; }

        [Required]
        public bool UseServiceNet { get; set; }

        public bool UseFailoverUri { get; set; }
    }
}

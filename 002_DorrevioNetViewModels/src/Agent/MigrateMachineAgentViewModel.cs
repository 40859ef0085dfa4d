/*
 * Names the source and destination machine agents of a migration, by id.
 */
namespace Dorrevio.Net.ViewModels.Agent
{
    public class MigrateMachineAgentViewModel : ViewModelBase
    {
        public int SourceMachineAgentId { get; set; }
        
        public int DestinationMachineAgentId { get; set; }
    }
}

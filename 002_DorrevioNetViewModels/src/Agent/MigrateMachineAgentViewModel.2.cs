/*
 * Plain pair of ids naming a source machine agent and a destination machine agent, with no
 * validation or conversion.
 */
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.Models;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class MigrateMachineAgentViewModel : ViewModelBase
	{
		public int SourceMachineAgentId { get; set; }

		public int DestinationMachineAgentId { get; set; }

	}
}

/*
 * Carries an agent's reply to a request, its request id and whether it succeeded, and converts
 * implicitly into a new AgentConfirmation by copying both values.
 */
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class AgentConfirmationViewModel : ViewModelBase
	{
		public string RequestId { get; set; }
		public bool Succeeded { get; set; }

		public static implicit operator AgentConfirmation(AgentConfirmationViewModel agentConfirmationViewModel)
		{
			return new AgentConfirmation
			{
				RequestId = agentConfirmationViewModel.RequestId,
				Succeeded = agentConfirmationViewModel.Succeeded,
			};
		}
	}
}

/*
 * Carries an agent's answer to a request, its id and whether it succeeded, and converts implicitly
 * into the AgentConfirmation model by copying both fields.
 */
namespace Dorrevio.Net.ViewModels.Agent
{
    using Dorrevio.Net.Models.DorrevioSystem;

    public class AgentConfirmationViewModel : ViewModelBase
    {
        public string RequestId { get; set; }

        public bool Succeeded { get; set; }

        public static implicit operator AgentConfirmation(AgentConfirmationViewModel agentConfirmationViewModel)
        {
            return new AgentConfirmation
            {
                RequestId = agentConfirmationViewModel.RequestId,
                Succeeded = agentConfirmationViewModel.Succeeded
            };
        }
    }
}

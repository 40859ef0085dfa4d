/*
 * Converts an agent's logging level in both directions between the view model's numeric id and the
 * AgentLoggingLevel model. Validation keeps the id to 1 through 7.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Config
{
    using Dorrevio.Net.Models.Configuration;
    using Dorrevio.Net.Validation;

    public class AgentLoggingLevelViewModel : ViewModelBase
    {
        [Required]
        public int MachineAgentId { get; set; }

        [Range(1, 7, ErrorMessageResourceName = "LoggingLevelRange", ErrorMessageResourceType = typeof(ValidationMessages))]
        public int LoggingLevelId { get; set; }

        /// <summary>
        /// The id is turned into text and parsed back as the enum, so 3 becomes "3" and then
        /// LoggingLevel value 3. Enum.Parse accepts a numeric string even when no member has that
        /// value, so only the Range check keeps the id within 1 to 7.
        /// </summary>
        public static explicit operator AgentLoggingLevel(AgentLoggingLevelViewModel viewModel)
        {
            AgentLoggingLevel agentLoggingLevel = new AgentLoggingLevel
            {
                MachineAgentID = viewModel.MachineAgentId,
                TheLoggingLevel = (AgentLoggingLevel.LoggingLevel)System.Enum.Parse(typeof(AgentLoggingLevel.LoggingLevel), viewModel.LoggingLevelId.ToString())
            };
            return agentLoggingLevel;
        }

        public static explicit operator AgentLoggingLevelViewModel(AgentLoggingLevel model)
        {
            return new AgentLoggingLevelViewModel
            {
                MachineAgentId = model.MachineAgentID,
                LoggingLevelId = (int)model.TheLoggingLevel
            };
        }
    }
}

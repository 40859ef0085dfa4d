/*
 * Carries a logging level for one machine agent and converts explicitly both ways with
 * AgentLoggingLevel, mapping the level id to the enum by its number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels.Config
{
	public class AgentLoggingLevelViewModel : ViewModelBase
	{
		[ Required]
		public int MachineAgentId { get; set; }

		[Range(1,7, 
		ErrorMessageResourceName = "LoggingLevelRange", 
		ErrorMessageResourceType = typeof(ValidationMessages))]
		public int LoggingLevelId { get; set; }

		public static explicit operator AgentLoggingLevel(AgentLoggingLevelViewModel viewModel)
		{
			// The id is turned into text and parsed back as a number, so 3 becomes LoggingLevel
			// value 3. Enum.Parse also accepts undefined numbers, so only the Range check of 1 to
			// 7 keeps the value in bounds.
			return new AgentLoggingLevel
			{
				MachineAgentID = viewModel.MachineAgentId,
				TheLoggingLevel = (AgentLoggingLevel.LoggingLevel)Enum.Parse(typeof(AgentLoggingLevel.LoggingLevel), viewModel.LoggingLevelId.ToString()),
			};
		}

		public static explicit operator AgentLoggingLevelViewModel(AgentLoggingLevel model)
		{
			return new AgentLoggingLevelViewModel
			{
				MachineAgentId = model.MachineAgentID,
				LoggingLevelId = (int)model.TheLoggingLevel,
			};
		}
	}
}

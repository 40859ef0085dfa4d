/*
 * Plain data holder with no logic: a required agent id, plus the machine's id and name and strings
 * for a confirmation text and a success message.
 */
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class DeleteAgentViewModel : ViewModelBase
    {
		#region MachineAgentId property
		
		[ Required]
		public int MachineAgentId { get; set; }
		
		#endregion
		#region MachineId property
		
		public int MachineId { get; set; }
		#endregion
		#region MachineName property

		public string SuccessMessage { get; set; }
		
		public string MachineName { get; set; }
		#endregion
		#region Text property

		public string ConfirmText { get; set; }

		#endregion
	}
}

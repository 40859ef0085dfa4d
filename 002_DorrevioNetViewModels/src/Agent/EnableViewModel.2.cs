/*
 * Holds a request to switch a machine agent on or off. The Enable flag is checked by its
 * attribute, and the overridden Validate adds the id check.
 */
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Validation;


namespace Dorrevio.Net.ViewModels.Agent
{
	public class EnableViewModel : ViewModelBase
    {
		#region MachineAgentId property
		
		public int MachineAgentId { get; set; }
		
		#endregion

		#region Enable property

		[ BooleanRequired(ErrorMessage = "Enable flag must be set to true or false")]
		public bool Enable { get; set; }

		#endregion

		#region Validate method
		public override System.Collections.Generic.IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> Validate(System.ComponentModel.DataAnnotations.ValidationContext validationContext)
		{
			// A zero or negative id yields one error tied to the MachineAgentId member. A positive
			// id yields nothing.
			if(this.MachineAgentId <= 0)
			{
				yield return new System.ComponentModel.DataAnnotations.ValidationResult("MachineAgentId must be greater than 0.", new System.Collections.Generic.List<string> { "MachineAgentId" }); 
			}
		}
		#endregion
	}
}

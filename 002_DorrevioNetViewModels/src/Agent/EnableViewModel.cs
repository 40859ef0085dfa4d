/*
 * Carries a request to enable or disable one machine agent.
 */
namespace Dorrevio.Net.ViewModels.Agent
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    using Dorrevio.Net.Validation;

    public class EnableViewModel : ViewModelBase
    {
        public int MachineAgentId { get; set; }

        [BooleanRequired(ErrorMessage = "Enable flag must be set to true or false")]
        public bool Enable { get; set; }

        /// <summary>
        /// Adds a check the attributes do not express. An id of 0 or below, such as the default 0
        /// of an unset int, yields one error tied to MachineAgentId.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (this.MachineAgentId <= 0)
            {
                yield return new ValidationResult("MachineAgentId must be greater than 0.", new List<string>() { "MachineAgentId" });
            }
        }
    }
}

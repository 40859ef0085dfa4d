/*
 * Holds the machine description an agent sends in its authentication headers and turns it into a
 * MachineAgent domain object. Each text field is required and limited to 255 characters by data
 * annotations, while AgentVersion is required with no length limit. AgentFlavor has no validation
 * attribute and serves only to choose which MachineAgent instance the conversion starts from. The
 * conversion is implicit, so assigning this view model where a MachineAgent is expected runs it
 * without a cast.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// A viewmodel for the agent authentication header
    /// </summary>
    [Serializable]
    public class AgentAuthHeaderViewModel : ViewModelBase
    {
        /// <summary>
        /// The machine name
        /// </summary>
        [Required(ErrorMessageResourceName = "MachineNameRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        [StringLength(255, ErrorMessage="The Machine Name cannot exceed 255 characters.")]
        public string MachineName { get; set; }

        /// <summary>
        /// The machines processor architecture
        /// </summary>
        [Required(ErrorMessageResourceName = "MachineArchitectureRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        [StringLength(255, ErrorMessage="The Machine Architecture cannot exceed 255 characters.")]
        public string Architecture { get; set; }

        /// <summary>
        /// The machines operating system
        /// </summary>
        [Required(ErrorMessageResourceName = "MachineOSRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        [StringLength(255, ErrorMessage="The Machine OS cannot exceed 255 characters.")]
        public string OS { get; set; }

        /// <summary>
        /// The version of the machines operating system
        /// </summary>
        [Required(ErrorMessageResourceName = "MachineOSVersionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        [DataType(DataType.Text)]
        [StringLength(255, ErrorMessage="The Machine OS Version cannot exceed 255 characters.")]
        public string OSVersion { get; set; }

        /// <summary>
        /// The agent version
        /// </summary>
        [Required(ErrorMessageResourceName = "AgentVersionRequired", ErrorMessageResourceType = typeof(ValidationMessages))]
        public string AgentVersion { get; set; }

        /// <summary>
        /// Which operating system flavor this machine is running
        /// </summary>
        public Flavor AgentFlavor { get; set; }

        /// <summary>
        /// Converts a viewmodel and translates it into a model object
        /// </summary>
        /// <param name="machineAgentViewModel">The viewmodel that represents the agent headers for authentication</param>
        /// <returns>The machineagent object (Windows or Linux) translated from the viewmodel</returns>
        public static implicit operator MachineAgent(AgentAuthHeaderViewModel machineAgentViewModel)
        {
            // MachineAgent.Create has to run first because it receives the flavor and returns the
            // object that the assignments below fill; this method does not copy the flavor onto
            // the result itself.
            MachineAgent machineAgent = MachineAgent.Create(machineAgentViewModel.AgentFlavor);

            // The five header strings are copied unchanged onto the created agent; a null view
            // model would already have thrown when AgentFlavor was read above.
            machineAgent.MachineName = machineAgentViewModel.MachineName;
            machineAgent.Architecture = machineAgentViewModel.Architecture;
            machineAgent.OS = machineAgentViewModel.OS;
            machineAgent.OSVersion = machineAgentViewModel.OSVersion;
            machineAgent.AgentVersion = machineAgentViewModel.AgentVersion;
            
            return machineAgent;
        }
    }
}

/*
 * Carries an agent's machine details at registration and converts them to and from MachineAgent
 * through implicit operators. Name, architecture, OS and OS version are required and limited to
 * 255 characters. The two directions carry different sets of fields, so a round trip through this
 * view model does not keep every value.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Agent
{
    using Dorrevio.Net.Models;
    using Dorrevio.Net.Models.Security;

    public class RegisteredAgentViewModel : ViewModelBase
    {
        [Required]
        public int MachineAgentId { get; set; }

        [Required]
        [StringLength(255, ErrorMessage = "The Machine Name cannot exceed 255 characters.")]
        public string MachineName { get; set; }

        [Required]
        [StringLength(255, ErrorMessage = "The Machine Architecture cannot exceed 255 characters.")]
        public string Architecture { get; set; }

        [Required]
        [StringLength(255, ErrorMessage = "The Operating System name cannot exceed 255 characters.")]
        public string OS { get; set; }

        [Required]
        [StringLength(255, ErrorMessage = "The Operating System Version cannot exceed 255 characters.")]
        public string OSVersion { get; set; }

        /// <summary>
        /// Cast straight to Flavor in the conversion below. The cast keeps any int, including one
        /// with no named Flavor member.
        /// </summary>
        [Required]
        public int FlavorId { get; set; }

        public RSAPublicKeyPair RSAPublicKey { get; set; }

        public IpAddresses IpAddresses { get; set; }

        public string AgentKey { get; set; }

        public string Datacenter { get; set; }

        public string ApiHostName { get; set; }

        public bool UseServiceNet { get; set; }
        
        /// <summary>
        /// MachineAgent.Create receives the flavor before any other field is set. IpAddresses,
        /// AgentKey and ApiHostName are not copied into the agent.
        /// </summary>
        public static implicit operator MachineAgent(RegisteredAgentViewModel machineAgentViewModel)
        {
            Flavor flavor = (Flavor)(machineAgentViewModel.FlavorId);

            MachineAgent machineAgent = MachineAgent.Create(flavor);

            machineAgent.ID = machineAgentViewModel.MachineAgentId;
            machineAgent.MachineName = machineAgentViewModel.MachineName;
            machineAgent.Architecture = machineAgentViewModel.Architecture;
            machineAgent.OS = machineAgentViewModel.OS;
            machineAgent.OSVersion = machineAgentViewModel.OSVersion;
            machineAgent.PublicKey = machineAgentViewModel.RSAPublicKey;
            machineAgent.Datacenter = machineAgentViewModel.Datacenter;
            machineAgent.UseServiceNet = machineAgentViewModel.UseServiceNet;

            return machineAgent;
        }

        /// <summary>
        /// Fills AgentKey, and FlavorId as the enum's numeric value, from the agent. UseServiceNet,
        /// IpAddresses and ApiHostName are left at their defaults.
        /// </summary>
        public static implicit operator RegisteredAgentViewModel(MachineAgent machineAgent)
        {
            return new RegisteredAgentViewModel
            {
                MachineAgentId = machineAgent.ID,
                MachineName = machineAgent.MachineName,
                Architecture = machineAgent.Architecture,
                OS = machineAgent.OS,
                OSVersion = machineAgent.OSVersion,
                RSAPublicKey = machineAgent.PublicKey,
                AgentKey = machineAgent.AgentKey,
                FlavorId = (int)machineAgent.Flavor,
                Datacenter = machineAgent.Datacenter
            };
        }
    }
}

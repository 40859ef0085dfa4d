/*
 * Carries a machine agent's registration data and converts implicitly both ways with MachineAgent.
 * Validation attributes make the text fields required and cap them at 255 characters. Each
 * direction copies only some of the fields: IpAddresses, ApiHostName and AgentKey never reach the
 * model, and the model's UseServiceNet is not copied back into a new view model.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class RegisteredAgentViewModel : ViewModelBase
    {
		#region MachineAgentId property

		[ Required]
		public int MachineAgentId { get; set; }
		#endregion
		#region MachineName property

		[ Required, StringLength(255, ErrorMessage = "The Machine Name cannot exceed 255 characters.")]
		public string MachineName { get; set; }
		#endregion
		#region Architecture property

		[ Required, StringLength(255, ErrorMessage = "The Machine Architecture cannot exceed 255 characters.")]
		public string Architecture { get; set; }
		#endregion
		#region OS property

		[ Required, StringLength(255, ErrorMessage = "The Operating System name cannot exceed 255 characters.")]
		public string OS { get; set; }
		#endregion
		#region OSVersion property

		[ Required, StringLength(255, ErrorMessage = "The Operating System Version cannot exceed 255 characters.")]
		public string OSVersion { get; set; }

		#endregion
		#region FlavorId property

		[ Required]
		public int FlavorId { get; set; }
		#endregion

		public RSAPublicKeyPair RSAPublicKey { get; set; }

		public IpAddresses IpAddresses { get; set; }

		public string AgentKey { get; set; }

        public string Datacenter { get; set; }

		public string ApiHostName { get; set; }

		public Boolean UseServiceNet {  get; set; }

		public static implicit operator MachineAgent(RegisteredAgentViewModel machineAgentViewModel)
		{
			// The int is cast straight to Flavor, which C# does not check against the defined
			// members, so FlavorId 2 becomes (Flavor)2. The flavor goes to MachineAgent.Create
			// before any other field is set.
			var machineAgent = MachineAgent.Create((Flavor)machineAgentViewModel.FlavorId);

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

		public static implicit operator RegisteredAgentViewModel(MachineAgent machineAgent)
		{
			// FlavorId is the flavor's underlying number, so a round trip keeps it: (Flavor)2
			// comes back as 2.
			var viewModel = new RegisteredAgentViewModel()
			{
				MachineAgentId = machineAgent.ID,
				MachineName = machineAgent.MachineName,
				Architecture = machineAgent.Architecture,
				OS = machineAgent.OS,
				OSVersion = machineAgent.OSVersion,
				RSAPublicKey = machineAgent.PublicKey,
				AgentKey = machineAgent.AgentKey,
				FlavorId = (int)machineAgent.Flavor,
				Datacenter = machineAgent.Datacenter,
			};

			return viewModel;
		}
	}
}

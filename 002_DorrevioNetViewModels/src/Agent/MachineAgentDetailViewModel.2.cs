/*
 * Presents one machine agent's details for display and converts both ways with the MachineAgent
 * model. Inbound, it flattens the model: the storage URL and container name are joined into one
 * path, enum values are turned into their names, an unset backup time is cleared, and cleanup is
 * allowed when a vault guid exists. Outbound, it parses those names back into enums and takes the
 * vault guid from the container path, so the text fields must hold what the inbound conversion
 * wrote.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class MachineAgentDetailViewModel : ViewModelBase
    {
		#region MachineAgentId property
		
		public int MachineAgentId { get; set; }
		
		#endregion
		#region MachineName property

		public string MachineName { get; set; }
		
		#endregion
		#region OperatingSystem property

		public string OperatingSystem { get; set; }
		
		#endregion
		#region Architecture property

		public string Architecture { get; set; }
		
		#endregion
		#region Status property

		public string Status { get; set; }
		
		#endregion
		#region IsDisabled property

		public bool IsDisabled { get; set; }
		
		#endregion
		#region CleanupAllowed property

		public bool CleanupAllowed { get; set; }
		
		#endregion
		#region TimeOfLastSuccessfulBackup property

		public DateTime? TimeOfLastSuccessfulBackup { get; set; }
		
		#endregion
		#region IsEncrypted property

		public bool IsEncrypted { get; set; }
		
		#endregion
		#region PublicKey property

		public RSAPublicKeyPair PublicKey { get; set; }
		#endregion
		#region BackupVaultSize property

		public string BackupVaultSize { get; set; }
		#endregion
		#region BackupContainer property

		public string BackupContainer { get; set; }
		#endregion
		#region UseServiceNet property

		public bool UseServiceNet { get; set; }		
		#endregion
		#region UseFailoverUri property

		public bool UseFailoverUri {  get; set; }		
		#endregion
		#region IPAddress property

		public string IPAddress { get; set; }
		#endregion
		#region AgentVersion property

		public string AgentVersion { get; set; }		
		#endregion
		#region Datacenter property

		public string Datacenter { get; set; }
		#endregion
		#region BackupDatacenter property

		public string BackupDatacenter { get; set; }
		#endregion
		#region Flavor property

		public string Flavor { get; set; }
		#endregion

		public string OperatingSystemVersion { get; set; }
		
		#region HostServerId property
		public string HostServerId { get; set; }
		
		#endregion


		public static implicit operator MachineAgentDetailViewModel(MachineAgent m)
		{

			// Stays empty unless both the base URL and the container name have non-whitespace
			// text; with base "store" and container "vault_7f" the result is "store/vault_7f".
			var backupContainer = string.Empty;
			if (!string.IsNullOrWhiteSpace(m.StorageLocationBaseUrl) && !string.IsNullOrWhiteSpace(m.ContainerName))
			{
				backupContainer = string.Format("{0}/{1}", m.StorageLocationBaseUrl, m.ContainerName);
			}

			// A null time and DateTime.MinValue both become null, so the view never shows the
			// minimum date. CleanupAllowed is true only when VaultGuid is neither null nor empty.
			var vm = new MachineAgentDetailViewModel()
			{
				Architecture = m.Architecture,
				MachineName = m.FriendlyName,
				TimeOfLastSuccessfulBackup = (m.TimeOfLastSuccessfulBackup == null || m.TimeOfLastSuccessfulBackup == DateTime.MinValue) ? null : m.TimeOfLastSuccessfulBackup,
				OperatingSystem = m.OS,
				Status = m.Status,
				IPAddress = m.PublicIPAddress,
				BackupVaultSize = m.VaultSize,
				BackupContainer = backupContainer,
				PublicKey = m.PublicKey,
				IsEncrypted = m.IsEncrypted,
				MachineAgentId = m.ID,
				IsDisabled = m.IsDisabled,
				UseServiceNet = m.UseServiceNet,
				UseFailoverUri= m.UseFailoverUri,
				CleanupAllowed = !String.IsNullOrEmpty(m.VaultGuid),
				AgentVersion = m.AgentVersion,
				Datacenter = m.Datacenter,
				BackupDatacenter = m.StorageLocation.ToString(),
				Flavor = m.Flavor.ToString(),
				OperatingSystemVersion = m.OSVersion,
				HostServerId = m.HostServerId,			
			};
			return vm;
		}

		public static implicit operator MachineAgent(MachineAgentDetailViewModel m)
		{
			// Takes the text after the last underscore, so "store/vault_7f" yields "7f" and a path
			// with no underscore yields itself whole. BackupContainer must not be null, because
			// Split is called on it.
			var vaultGuid = m.BackupContainer.Split(new char[] {'_'}).Last();
			// Flavor must hold a Flavor member name or number, such as the text written by the
			// inbound ToString call. Enum.Parse throws on anything else, including null or empty
			// text.
			var agent = MachineAgent.Create((Flavor)Enum.Parse(typeof(Flavor), m.Flavor));
			agent.Architecture = m.Architecture;
			agent.TimeOfLastSuccessfulBackup = m.TimeOfLastSuccessfulBackup;
			agent.OS = m.OperatingSystem;
			agent.Status = m.Status;
			agent.PublicIPAddress = m.IPAddress;
			agent.VaultSize = m.BackupVaultSize;
			agent.PublicKey = m.PublicKey;
			agent.IsEncrypted = m.IsEncrypted;
			agent.ID = m.MachineAgentId;
			agent.IsDisabled = m.IsDisabled;
			agent.UseServiceNet = m.UseServiceNet;
			agent.UseFailoverUri = m.UseFailoverUri;
			agent.AgentVersion = m.AgentVersion;
			agent.Datacenter = m.Datacenter;
			// Same rule as the flavor: the text must name a StorageLocation member, matching case,
			// or the parse throws.
			agent.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation), m.BackupDatacenter);
			agent.OSVersion = m.OperatingSystemVersion;
			agent.HostServerId = m.HostServerId;
			agent.VaultGuid = vaultGuid;
			agent.MachineName = m.MachineName;

			return agent;
		}
	}
}

/*
 * Converts a MachineAgent to a detail view and back through two implicit operators. The forward
 * direction turns enums into text, joins the storage base URL and container name, and hides an
 * unset last-backup time. The reverse direction parses that text back into Flavor and
 * StorageLocation and recovers the vault id from the container text. A view model meant to go back
 * must therefore hold text in the form the forward direction writes.
 */
namespace Dorrevio.Net.ViewModels.Agent
{
    using System.Linq;

    using Dorrevio.Net.Models;
    using Dorrevio.Net.Models.Security;

    using System;

    public class MachineAgentDetailViewModel : ViewModelBase
    {
        public int MachineAgentId { get; set; }

        public string MachineName { get; set; }

        public string OperatingSystem { get; set; }

        public string Architecture { get; set; }

        public string Status { get; set; }

        public bool IsDisabled { get; set; }

        /// <summary>
        /// True when the agent has a non-empty VaultGuid. The reverse conversion does not read it.
        /// </summary>
        public bool CleanupAllowed { get; set; }

        public System.DateTime? TimeOfLastSuccessfulBackup { get; set; }

        public bool IsEncrypted { get; set; }

        public RSAPublicKeyPair PublicKey { get; set; }

        public string BackupVaultSize { get; set; }

        /// <summary>
        /// Either empty, or the base URL and container name joined by a slash. The reverse
        /// conversion takes its last underscore-separated piece as the vault id.
        /// </summary>
        public string BackupContainer { get; set; }

        public bool UseServiceNet { get; set; }

        public bool UseFailoverUri { get; set; }

        public string IPAddress { get; set; }

        public string AgentVersion { get; set; }

        public string Datacenter { get; set; }

        public string BackupDatacenter { get; set; }

        public string Flavor { get; set; }

        public string OperatingSystemVersion { get; set; }

        public string HostServerId { get; set; }

        /// <summary>
        /// When either the base URL or the container name is null or blank, BackupContainer stays
        /// empty instead of holding half a path.
        /// </summary>
        public static implicit operator MachineAgentDetailViewModel(MachineAgent m)
        {
            string containerUrl = string.Empty;

            if (!string.IsNullOrWhiteSpace(m.StorageLocationBaseUrl) && !string.IsNullOrWhiteSpace(m.ContainerName))
                containerUrl = string.Format("{0}/{1}", m.StorageLocationBaseUrl, m.ContainerName);

            // DateTime.MinValue and null both become null, so an unset backup time shows as none.
            // StorageLocation and Flavor are stored as their ToString text.
            return new MachineAgentDetailViewModel
            {
                Architecture = m.Architecture,
                MachineName = m.FriendlyName,
                TimeOfLastSuccessfulBackup = (m.TimeOfLastSuccessfulBackup != DateTime.MinValue &&
                                             m.TimeOfLastSuccessfulBackup != null) ? m.TimeOfLastSuccessfulBackup : null,
                OperatingSystem = m.OS,
                Status = m.Status,
                IPAddress = m.PublicIPAddress,
                BackupVaultSize = m.VaultSize,
                BackupContainer = containerUrl,
                PublicKey = m.PublicKey,
                IsEncrypted = m.IsEncrypted,
                MachineAgentId = m.ID,
                IsDisabled = m.IsDisabled,
                UseServiceNet = m.UseServiceNet,
                UseFailoverUri = m.UseFailoverUri,
                CleanupAllowed = !string.IsNullOrEmpty(m.VaultGuid),
                AgentVersion = m.AgentVersion,
                Datacenter = m.Datacenter,
                BackupDatacenter = m.StorageLocation.ToString(),
                Flavor = m.Flavor.ToString(),
                OperatingSystemVersion = m.OSVersion,
                HostServerId = m.HostServerId
            };
        }

        public static implicit operator MachineAgent(MachineAgentDetailViewModel m)
        {
            // Split on '_' and Last pick the final piece, so a container text of
            // "base/backups_abc" yields "abc". Text with no underscore yields the whole string.
            // BackupContainer must not be null here.
            var stringSplit = m.BackupContainer.Split('_');
            var vaultId = stringSplit.Last();
            // Parses the Flavor text written by the forward conversion. Text that names no member
            // and is not a number makes Enum.Parse throw.
            var flavor = (Flavor)Enum.Parse(typeof(Flavor), m.Flavor);
            MachineAgent machineAgent;
            // The agent object comes from MachineAgent.Create with the parsed flavor before any
            // field is assigned, so the flavor must be known first.
            machineAgent = MachineAgent.Create(flavor);
            machineAgent.Architecture = m.Architecture;
            machineAgent.TimeOfLastSuccessfulBackup = m.TimeOfLastSuccessfulBackup;
            machineAgent.OS = m.OperatingSystem;
            machineAgent.Status = m.Status;
            machineAgent.PublicIPAddress = m.IPAddress;
            machineAgent.VaultSize = m.BackupVaultSize;
            machineAgent.PublicKey = m.PublicKey;
            machineAgent.IsEncrypted = m.IsEncrypted;
            machineAgent.ID = m.MachineAgentId;
            machineAgent.IsDisabled = m.IsDisabled;
            machineAgent.UseServiceNet = m.UseServiceNet;
            machineAgent.UseFailoverUri = m.UseFailoverUri;
            machineAgent.AgentVersion = m.AgentVersion;
            machineAgent.Datacenter = m.Datacenter;
            // BackupDatacenter must hold a StorageLocation name or number, as written by the
            // forward conversion. Empty text makes Enum.Parse throw.
            machineAgent.StorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation), m.BackupDatacenter);
            machineAgent.OSVersion = m.OperatingSystemVersion;
            machineAgent.HostServerId = m.HostServerId;
            // Only the vault id is restored from BackupContainer. The storage base URL and
            // container name are not set.
            machineAgent.VaultGuid = vaultId;
            machineAgent.MachineName = m.MachineName;

            return machineAgent;
        }
    }
}

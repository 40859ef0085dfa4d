/*
 * Builds a display row for a completed backup by implicit conversion from CompletedBackup, taking
 * the machine's name, id and datacenters from its SourceMachine. SourceMachine must not be null,
 * because each of those reads goes through it.
 */
using System;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.ViewModels.Backups
{
	public class CompletedBackupViewModel
	{
		public int BackupId { get; set; }
	
		public int BackupConfigurationId { get; set; }

		public string BackupConfigurationName { get; set; }
		
		public string MachineName { get; set; }

		public int MachineAgentId { get; set; }

		public string Datacenter { get; set; }

		public string BackupDatacenter { get; set; }

		public DateTime CompletedTime { get; set; }

		public long BytesSearched { get; set; }

		public int NumErrors { get; set; }

		public static implicit operator CompletedBackupViewModel(CompletedBackup cb) 
		{
			// BackupDatacenter becomes an empty string when the machine has no storage location,
			// otherwise the location's name. CompletedTime, BytesSearched and NumErrors are copied
			// as given.
			CompletedBackupViewModel viewModel = new CompletedBackupViewModel()
			{
				BackupId = cb.BackupId,
				BackupConfigurationId = cb.BackupConfigurationId,
				BackupConfigurationName = cb.BackupConfigurationName,
				MachineName = cb.SourceMachine.FriendlyName,
				MachineAgentId = cb.SourceMachine.ID,
				CompletedTime = cb.CompletedTime,
				BytesSearched = cb.BytesSearched,
				NumErrors = cb.NumErrors,
				BackupDatacenter = (cb.SourceMachine.StorageLocation != null ? cb.SourceMachine.StorageLocation.ToString() : string.Empty),
				Datacenter = cb.SourceMachine.Datacenter
			};

			return viewModel;
		}

	}
}

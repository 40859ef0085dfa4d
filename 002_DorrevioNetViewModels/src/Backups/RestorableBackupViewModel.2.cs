/*
 * Presents a backup that can be restored, built by explicit cast from RestorableBackup. Most
 * values, including the encryption flag and the public key parts, come from the backup's
 * SourceMachine. Both SourceMachine and its PublicKey must be present, because the cast reads
 * through them.
 */
using System;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.ViewModels.Backups
{
	public class RestorableBackupViewModel : ViewModelBase
	{
		#region Properties

		public int BackupConfigurationId { get; set; }

		public string BackupConfigurationName {  get; set; }

		public string MachineName { get; set; }

		public int MachineAgentId {  get; set; }

		public string Datacenter { get; set; }

		public string BackupDatacenter { get; set; }

		public bool IsEncrypted {  get; set; }

		public int PublicKeyHex { get; set; }

		public string PublicKeyMod { get; set; }

		public string Flavor { get; set; }

		public DateTime LastSuccessfulBackupTime { get; set; }

		#region Operators

		/// <summary>
		/// Converts a RestorableBackup object to a RestorableBackupViewModel
		/// </summary>
		/// <param name="backup">RestorableBackup object</param>
		public static explicit operator RestorableBackupViewModel(RestorableBackup backup)
		{
			// PublicKeyHex takes the key's ExponentHex value and PublicKeyMod its ModulusHex text.
			// Flavor becomes the enum's name, and BackupDatacenter is empty when there is no
			// storage location, else the location's name.
			RestorableBackupViewModel viewModel = new RestorableBackupViewModel()
			{
				BackupConfigurationId = backup.BackupConfigurationId,
				BackupConfigurationName = backup.BackupConfigurationName,
				MachineName = backup.SourceMachine.FriendlyName,
				MachineAgentId = backup.SourceMachine.ID,
				IsEncrypted = backup.SourceMachine.IsEncrypted,
				PublicKeyHex = backup.SourceMachine.PublicKey.ExponentHex,
				PublicKeyMod = backup.SourceMachine.PublicKey.ModulusHex,
				Flavor = backup.SourceMachine.Flavor.ToString(),
				LastSuccessfulBackupTime = backup.LastSuccessfulBackupTime,
				Datacenter = backup.SourceMachine.Datacenter,
				BackupDatacenter = (backup.SourceMachine.StorageLocation != null ? backup.SourceMachine.StorageLocation.ToString() : string.Empty)
			};	
			
			return viewModel;
		}

		#endregion

		#endregion
	}
}

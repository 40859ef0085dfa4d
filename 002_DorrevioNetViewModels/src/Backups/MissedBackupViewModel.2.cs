/*
 * Plain record naming a backup configuration and a scheduled time, both marked required, plus an
 * account id; it has no logic.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.ViewModels.Backups
{
	

	public class MissedBackupViewModel
	{
		#region Properties

		[ Required]
		public int BackupConfigurationId { get; set; }

		[ Required]
		public DateTime ScheduledTime { get; set; }

		#region AccountId property
		public int AccountId { get; set; }

		#endregion

		#endregion
	}
}

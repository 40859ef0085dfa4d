/*
 * Receives a finished backup's report and converts it, by explicit cast, into the BackupReport
 * model. Counters and times are copied, and the state number becomes a BackupState. The optional
 * Errors block supplies the error total, reason code, diagnostics and one error-list entry per
 * listed path; without it those take defaults.
 */
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Models.Backups;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace Dorrevio.Net.ViewModels.Backups
{
	public class BackupReportViewModel : ViewModelBase
	{
		[ Required]
		public int BackupId { get; set; }

		[ Required]
		public int BackupConfigurationId { get; set; }

		[ Required]
		public int SnapshotId { get; set; }

		/// <summary>
		/// The pattern is matched against the number's text and must cover all of it, so only the
		/// single digits 3 to 7 pass; 37 and 0 fail.
		/// </summary>
		[ Required]
		[ RegularExpression("3|4|5|6|7", ErrorMessage = "Current State must be a valid report state (3, 4, 5, 6, or 7)")]
		public int CurrentState { get; set; }

		[ Required]
		public DateTime StartedTime { get; set; }

		[ Required]
		public DateTime EndedTime { get; set; }
		
		[ Required]
		public int FilesSearched { get; set; }
		
		[ Required]
		public long BytesSearched { get; set; }

		[ Required]
		public int FilesBackedUp { get; set; }
		
		[ Required]
		public long BytesBackedUp { get; set; }

		[ Required]
		public Int64 BytesInDb { get; set; }

		[ Required]
		public Int64 AverageBandwidth { get; set; }

		public int AccountId { get; set; }

		public BackupReportErrorsViewModel Errors { get; set; }

		public static explicit operator BackupReport(BackupReportViewModel viewModel)
		{
			BackupReport model = new BackupReport();

			model.BackupId = viewModel.BackupId;
			model.BackupConfigurationId = viewModel.BackupConfigurationId;
			model.SnapshotId = viewModel.SnapshotId;
			model.CurrentState = (Backup.BackupState)viewModel.CurrentState;
			model.StartedTime = viewModel.StartedTime;
			model.EndedTime = viewModel.EndedTime;
			model.FilesSearched = (long)viewModel.FilesSearched;
			model.BytesSearched = viewModel.BytesSearched;
			model.FilesBackedUp = (long)viewModel.FilesBackedUp;
			model.BytesBackedUp = viewModel.BytesBackedUp;
			model.BytesInDb = viewModel.BytesInDb;
			model.AverageBandwidthBps = viewModel.AverageBandwidth;
			// TotalErrors is the Count the agent reported, not the length of the error list, and
			// it falls to 0 when Errors is missing.
			model.TotalErrors = (long)(viewModel.Errors != null ? viewModel.Errors.Count : 0);
			// When Errors is present, its ReasonCode must name an AgentErrorCode member, in any
			// letter case, or give its number; null or unknown text makes Enum.Parse throw.
			// Without Errors the code is 0.
			model.ReasonCode = (Models.AgentErrorCode)(viewModel.Errors != null ? Enum.Parse(typeof(Models.AgentErrorCode), viewModel.Errors.ReasonCode, true) : 0);
			model.Diagnostics = viewModel.Errors != null ? viewModel.Errors.Diagnostics : string.Empty;
			model.AccountId = viewModel.AccountId;

			// The list is always created, empty when Errors or its List is null. An entry without
			// an exception keeps the default exception fields.
			model.ErrorList = new List<Models.Backups.BackupReportErrorList>();
			if (viewModel.Errors != null && viewModel.Errors.List != null)
			{

				foreach (var listItem in viewModel.Errors.List)
				{
					Models.Backups.BackupReportErrorList errorModel = new Models.Backups.BackupReportErrorList();
					errorModel.ListIndex = listItem.Index;
					errorModel.ErrorType = listItem.ErrorType;
					errorModel.Path = listItem.Path;
					if (listItem.Exception != null)
					{
						errorModel.ExceptionDesc = listItem.Exception.Description;
						errorModel.ExceptionDetails = listItem.Exception.Details;
						errorModel.ExceptionCode = listItem.Exception.ExCode;
					}
					model.ErrorList.Add(errorModel);
				}
			}

			return model;
		}
    }
}

/*
 * Carries a backup report posted by an agent, checks it with data annotations, and turns it into
 * the BackupReport domain model through an explicit cast. The nested error block,
 * BackupReportErrorsViewModel, holds a count, a reason code text, diagnostics and a list of
 * per-file error entries. Each entry may carry an exception record. The cast flattens the block
 * into the report's summary fields and copies each entry into the report's ErrorList.
 */
using System.ComponentModel.DataAnnotations;

namespace Dorrevio.Net.ViewModels.Backups
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    using Dorrevio.Net.Models;
    using Dorrevio.Net.Models.Backups;

    public class BackupReportViewModel : ViewModelBase
    {
        [Required]
        public int BackupId { get; set; }

        [Required]
        public int BackupConfigurationId { get; set; }

        [Required]
        public int SnapshotId { get; set; }

        /// <summary>
        /// RegularExpressionAttribute must match the whole text of the value, so 3 through 7 pass
        /// while 2, 8 or 34 fail. The cast below turns the accepted number into Backup.BackupState
        /// with no further check.
        /// </summary>
        [Required]
        [RegularExpression("3|4|5|6|7", ErrorMessage = "Current State must be a valid report state (3, 4, 5, 6, or 7)")]
        public int CurrentState { get; set; }

        [Required]
        public DateTime StartedTime { get; set; }

        [Required]
        public DateTime EndedTime { get; set; }

        [Required]
        public int FilesSearched { get; set; }

        [Required]
        public long BytesSearched { get; set; }

        [Required]
        public int FilesBackedUp { get; set; }

        [Required]
        public long BytesBackedUp { get; set; }

        [Required]
        public long BytesInDb { get; set; }

        [Required]
        public long AverageBandwidth { get; set; }

        /// <summary>
        /// Has no validation attribute and is copied to the report as given.
        /// </summary>
        public int AccountId { get; set; }

        public BackupReportErrorsViewModel Errors { get; set; }

        /// <summary>
        /// When Errors is null the report gets zero errors, reason AgentErrorCode.None, empty
        /// diagnostics and an empty ErrorList. TotalErrors takes Errors.Count as reported, not the
        /// length of List. ReasonCode is parsed ignoring case, so whenever Errors is present it
        /// must name an AgentErrorCode member or hold a number, or Enum.Parse throws and the cast
        /// fails.
        /// </summary>
        public static explicit operator BackupReport(BackupReportViewModel viewModel)
        {
            // ErrorList starts empty so the loop below can always Add to it, and a report with no
            // entries still has a list rather than null.
            BackupReport backupReport = new BackupReport
            {
                BackupId = viewModel.BackupId,
                BackupConfigurationId = viewModel.BackupConfigurationId,
                SnapshotId = viewModel.SnapshotId,
                CurrentState = (Backup.BackupState)viewModel.CurrentState,
                StartedTime = viewModel.StartedTime,
                EndedTime = viewModel.EndedTime,
                FilesSearched = viewModel.FilesSearched,
                BytesSearched = viewModel.BytesSearched,
                FilesBackedUp = viewModel.FilesBackedUp,
                BytesBackedUp = viewModel.BytesBackedUp,
                BytesInDb = viewModel.BytesInDb,
                AverageBandwidthBps = viewModel.AverageBandwidth,
                TotalErrors = viewModel.Errors != null ? viewModel.Errors.Count : 0,
                ReasonCode = viewModel.Errors != null ? (AgentErrorCode)Enum.Parse(typeof(AgentErrorCode), viewModel.Errors.ReasonCode, true) : AgentErrorCode.None,
                Diagnostics = viewModel.Errors != null ? viewModel.Errors.Diagnostics : string.Empty,
                AccountId = viewModel.AccountId,
                ErrorList = new List<BackupReportErrorList>(),
            };

            if (viewModel.Errors != null)
            {
                // A present error block with a null List leaves ErrorList empty while TotalErrors
                // still reflects Count.
                if (viewModel.Errors.List != null)
                {
                    foreach (var viewErrorList in viewModel.Errors.List)
                    {
                        // Index is copied to ListIndex as the agent sent it, not recomputed from
                        // the loop position.
                        var reportErrorList = new BackupReportErrorList
                        {
                            ListIndex = viewErrorList.Index,
                            ErrorType = viewErrorList.ErrorType,
                            Path = viewErrorList.Path
                        };

                        // An entry without an exception record keeps its exception description,
                        // details and code unset.
                        if (viewErrorList.Exception != null)
                        {
                            reportErrorList.ExceptionDesc = viewErrorList.Exception.Description;
                            reportErrorList.ExceptionDetails = viewErrorList.Exception.Details;
                            reportErrorList.ExceptionCode = viewErrorList.Exception.ExCode;
                        }

                        backupReport.ErrorList.Add(reportErrorList);
                    }
                }
            }

            return backupReport;
        }
    }

    /// <summary>
    /// Summary and entries of the errors an agent met during one backup, bound from the report's
    /// Errors member.
    /// </summary>
    public class BackupReportErrorsViewModel
    {
        public int Count { get; set; }

        public string ReasonCode { get; set; }

        public string Diagnostics { get; set; }

        public List<List> List { get; set; }
    }

    public class Exception
    {
        public string Description { get; set; }

        public string Details { get; set; }

        public int ExCode { get; set; }
    }

    public class List
    {
        public int ErrorType { get; set; }

        public Exception Exception { get; set; }

        public int Index { get; set; }

        public string Path { get; set; }
    }
}

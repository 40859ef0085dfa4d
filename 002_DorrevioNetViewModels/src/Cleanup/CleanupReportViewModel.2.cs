/*
 * Maps cleanup-run reports from submitted view models to the CleanupReport model, and from that
 * model to a display model. CleanupReportViewModel, with its nested CleanupReportErrorsViewModel,
 * List and Exception types, converts into a CleanupReport whose ErrorList is never null. A stored
 * CleanupReport converts into ShowCleanupReportViewModel, which formats byte counts and computes
 * duration and savings. It also turns each CleanupReportErrorList row into a
 * ShowCleanupReportError through that type's explicit operator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Validation;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class CleanupReportErrorsViewModel
    {
        public int Count { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }
        /// <summary>
        /// List here is the List class declared below, not a generic collection; List&lt;T&gt;
        /// still means the generic one because its arity differs.
        /// </summary>
        public List<List> List { get; set; }

    }

    public class CleanupReportViewModel : ViewModelBase
    {
        [Required]
        public int CleanupReportId { get; set; }

        [Required]
        [Range(1, 6, ErrorMessage = "Please enter a valid clean up state")]
        public int CleanUpStateId { get; set; }

        public string Reason { get; set; }

        [Required]
        public long FileBytesBefore { get; set; }

        [Required]
        public long FileBytesAfter { get; set; }

        public long ProtectedBytes { get; set; }

        [Required]
        public DateTime StartedTime { get; set; }

        [Required]
        public DateTime EndedTime { get; set; }

        public CleanupReportErrorsViewModel Errors { get; set; }

        /// <summary>
        /// Passed to the report unchanged, so a null array stays null.
        /// </summary>
        public int[] PurgedSnapshotIds { get; set; }

        public static implicit operator CleanupReport(CleanupReportViewModel vm)
        {
            CleanupReport report = new CleanupReport();
            report.CleanupReportId = vm.CleanupReportId;
            // Enum.Parse accepts numeric text, so an id of 3 becomes "3" and maps to the
            // CleanupStates member whose value is 3.
            report.CleanupState = (CleanupReport.CleanupStates)Enum.Parse(typeof(CleanupReport.CleanupStates), vm.CleanUpStateId.ToString());
            report.Reason = vm.Reason;
            report.FileBytesBefore = vm.FileBytesBefore;
            report.FileBytesAfter = vm.FileBytesAfter;
            report.ProtectedBytes = vm.ProtectedBytes;
            report.StartedTime = vm.StartedTime;
            report.EndedTime = vm.EndedTime;
            report.PurgedSnapshotIds = vm.PurgedSnapshotIds;
            // Without an Errors block, Diagnostics becomes an empty string instead of null.
            report.Diagnostics = vm.Errors != null ? vm.Errors.Diagnostics : string.Empty;
            // The list is created before the loop so the report holds an empty list, not null,
            // when no errors were sent.
            report.ErrorList = new List<CleanupReportErrorList>();

            if (vm.Errors != null && vm.Errors.List != null)
            {
                foreach (var err in vm.Errors.List)
                {
                    CleanupReportErrorList cerl = new CleanupReportErrorList();
                    cerl.ListIndex = err.Index;
                    cerl.ErrorType = err.ErrorType;
                    cerl.Path = err.Path;

                    // Entries without an Exception leave the exception fields as the new
                    // CleanupReportErrorList has them.
                    if (err.Exception != null)
                    {
                        cerl.ExceptionDesc = err.Exception.Description;
                        cerl.ExceptionDetails = err.Exception.Details;
                        cerl.ExceptionCode = err.Exception.ExCode;
                    }
                    report.ErrorList.Add(cerl);
                }
            }
            return report;
        }
    }

    /// <summary>
    /// Inside this namespace this class hides System.Exception, so references to Exception here
    /// resolve to it.
    /// </summary>
    public class Exception
    {
        public string Description { get; set; }
        public string Details { get; set; }
        public int ExCode { get; set; }
    }

    /// <summary>
    /// One reported error entry, holding its position, numeric error type, file path and optional
    /// exception details.
    /// </summary>
    public class List
    {
        public int ErrorType { get; set; }
        public Exception Exception { get; set; }
        public int Index { get; set; }
        public string Path { get; set; }
    }

    public class ShowCleanupReportError
    {
        public int CleanupReportID { get; set; }
        public int ListIndex { get; set; }
        public int ErrorType { get; set; }
        public string ErrorDesc { get; set; }
        public string ExceptionDesc { get; set; }
        public string ExceptionDetails { get; set; }
        public int ExceptionCode { get; set; } 
        public string Path { get; set; }

        /// <summary>
        /// Copies every field one-to-one from the stored error row for display.
        /// </summary>
        public static explicit operator ShowCleanupReportError(CleanupReportErrorList cerl)
        {
            ShowCleanupReportError scre = new ShowCleanupReportError();
            scre.ErrorType = cerl.ErrorType;
            scre.ErrorDesc = cerl.ErrorDesc;
            scre.ExceptionCode = cerl.ExceptionCode;
            scre.ExceptionDesc = cerl.ExceptionDesc;
            scre.ExceptionDetails = cerl.ExceptionDetails;
            scre.ListIndex = cerl.ListIndex;
            scre.Path = cerl.Path;
            scre.CleanupReportID = cerl.CleanupReportID;

            return scre;

        }
    }

    public class ShowCleanupReportViewModel : ViewModelBase
    {
        public string MachineName { get; set; }
        /// <summary>
        /// Read-only alias that returns MachineName.
        /// </summary>
        public string ComputerName { get { return MachineName; } }
        public string State { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletedTime { get; set; }
        public string Duration { get; set; }

        public string Reason { get; set; }

        public string TotalFilesSavings { get; set; }
        public string BytesBefore { get; set; }
        public string BytesAfter { get; set; }
        public string ProtectedBytes { get; set; }
        public string TotalByteSavings { get; set; }

        public string Diagnostics { get; set; }

        public List<ShowCleanupReportError> ErrorList { get; set; }

        public string Datacenter { get; set; }

		public int MachineAgentId { get; set; }

		public int NumErrors { get; set; }

        public static implicit operator ShowCleanupReportViewModel(CleanupReport report)
        {
            ShowCleanupReportViewModel vm = new ShowCleanupReportViewModel();
            // SourceMachine supplies the machine name, the datacenter and the agent id.
            vm.MachineName = report.SourceMachine.MachineName;
            vm.State = report.CleanupState.ToString();
            vm.StartTime = report.StartedTime;
            vm.CompletedTime = report.EndedTime;
            // TimeSpan.ToString uses the constant format, so a run from 10:00 to 11:30 gives
            // "01:30:00".
            vm.Duration = report.EndedTime.Subtract(report.StartedTime).ToString();
            vm.Reason = report.Reason;
            vm.BytesBefore = DorrevioUtil.FormatBytes(report.FileBytesBefore);
            vm.BytesAfter = DorrevioUtil.FormatBytes(report.FileBytesAfter);
            vm.ProtectedBytes = DorrevioUtil.FormatBytes(report.ProtectedBytes);
            // Savings are clamped at zero before formatting: 100 bytes before and 150 after gives
            // 0, not -50.
            vm.TotalByteSavings = DorrevioUtil.FormatBytes(report.FileBytesBefore - report.FileBytesAfter > 0 ? report.FileBytesBefore - report.FileBytesAfter : 0);
            // Diagnostics shows the stored report's Diagnostics.
            vm.Diagnostics = report.Diagnostics;
            // Each stored row goes through ShowCleanupReportError's explicit operator.
            vm.ErrorList = report.ErrorList.Select<CleanupReportErrorList, ShowCleanupReportError>(e => (ShowCleanupReportError)e).ToList();

            vm.Datacenter = report.SourceMachine.Datacenter;

			vm.MachineAgentId = report.SourceMachine.ID;

	        vm.NumErrors = report.ErrorList != null ? report.ErrorList.Count : 0;

            return vm;
        }
    }
}

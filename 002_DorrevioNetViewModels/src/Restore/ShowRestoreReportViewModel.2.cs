/*
 * Builds a display form of a restore report in which counts, state, reason and duration are turned
 * into strings for showing. Each error entry is converted through ShowRestoreReportError's own
 * explicit operator. The report must have SourceMachine, DestinationMachine and ErrorList set,
 * because the conversion dereferences each of them.
 */
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class ShowRestoreReportViewModel : ViewModelBase
    {
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        /// <summary>
        /// Holds the report's BackupId, despite its name.
        /// </summary>
        public int BackupReportId { get; set; }
        public DateTime RestorePoint { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletedTime { get; set; }
        /// <summary>
        /// TimeSpan text of the end time minus the start time, e.g. a start at 10:00:00 and an end
        /// at 11:30:15 give "01:30:15"; an end before the start gives a leading '-'.
        /// </summary>
        public string Duration { get; set; }
        public string OriginatingComputerName { get; set; }
        public string OriginatingDatacenter { get; set; }
        /// <summary>
        /// The enum member name, or the number as text for an unnamed value.
        /// </summary>
        public string State { get; set; }
        public string NumFilesRestored { get; set; }
        /// <summary>
        /// Text produced by DorrevioUtil.FormatBytes rather than the raw byte count.
        /// </summary>
        public string NumBytesRestored { get; set; }
        public string RestoreDestination { get; set; }
        public int RestoreDestinationMachineId { get; set; }
        public string RestoreDatacenter { get; set; }
        public string NumErrors { get; set; }
        public string Reason { get; set; }
        public string Diagnostics { get; set; }

        /// <summary>
        /// Built by converting each model error entry; the list is empty when the report has none.
        /// </summary>
        public List<ShowRestoreReportError> ErrorList { get; set; }

        /// <summary>
        /// ErrorList is projected with Select, so a null list in the report throws here.
        /// </summary>
        public static explicit operator ShowRestoreReportViewModel(Models.Restores.RestoreReport report)
        {
            return new ShowRestoreReportViewModel
            {
                BackupConfigurationId = report.BackupConfigurationId,
                BackupConfigurationName = report.BackupConfigurationName,
                RestorePoint = report.RestorePoint,
                BackupReportId = report.BackupId,
                StartTime = report.StartedTime,
                CompletedTime = report.EndedTime,
                Duration = report.EndedTime.Subtract(report.StartedTime).ToString(),
                OriginatingComputerName = report.SourceMachine.FriendlyName,
                State = report.CurrentState.ToString(),
                NumFilesRestored = report.NumFilesRestored.ToString(),
                NumBytesRestored = DorrevioUtil.FormatBytes(report.NumBytesRestored),
                NumErrors = report.NumErrors.ToString(),
                RestoreDestination = report.DestinationMachine.FriendlyName,
                RestoreDestinationMachineId = report.DestinationMachine.ID,
                Reason = report.ReasonCode.ToString(),
                Diagnostics = report.Diagnostics,
                ErrorList = report.ErrorList.Select(x => (ShowRestoreReportError)x).ToList(),
                OriginatingDatacenter = report.SourceMachine.Datacenter,
                RestoreDatacenter = report.DestinationMachine.Datacenter
            };
        }
    }

    public class ShowRestoreReportError
    {
        public int RestoreSummaryID { get; set; }
        public int ListIndex { get; set; }
        public int ErrorType { get; set; }
        public string ErrorDesc { get; set; }
        public string ExceptionDesc { get; set; }
        public string ExceptionDetails { get; set; }
        public int ExceptionCode { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Copies every field one-for-one, with no conversion or defaulting.
        /// </summary>
        public static explicit operator ShowRestoreReportError(Models.Restores.RestoreReportErrorList rrel)
        {
            return new ShowRestoreReportError
            {
                ErrorType = rrel.ErrorType,
                ErrorDesc = rrel.ErrorDesc,
                ExceptionCode = rrel.ExceptionCode,
                ExceptionDesc = rrel.ExceptionDesc,
                ExceptionDetails = rrel.ExceptionDetails,
                ListIndex = rrel.ListIndex,
                Path = rrel.Path,
                RestoreSummaryID = rrel.RestoreSummaryID
            };
        }
    }
}

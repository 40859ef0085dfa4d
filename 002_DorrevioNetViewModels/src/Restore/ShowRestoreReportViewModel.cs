/*
 * Turns a domain restore report into display text. Counts and states become strings, bytes go
 * through DorrevioUtil.FormatBytes, and the duration is computed from the start and end times.
 * Machine names and datacenters are pulled from the source and destination machines. Each error
 * row is mapped by ShowRestoreReportError's explicit conversion.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class ShowRestoreReportViewModel: ViewModelBase
    {
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        /// <summary>
        /// Filled from the report's BackupId.
        /// </summary>
        public int BackupReportId { get; set; }
        public DateTime RestorePoint { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletedTime { get; set; }
        /// <summary>
        /// Holds TimeSpan text in its default format. For example, 10:00:00 to 11:30:15 gives
        /// "01:30:15", a span over a day gives "1.02:00:00", and an end before the start gives a
        /// leading minus.
        /// </summary>
        public string Duration { get; set; }
        public string OriginatingComputerName { get; set; }
        public string OriginatingDatacenter { get; set; }
        /// <summary>
        /// Holds the enum name of the state; a value with no named member shows as its number.
        /// </summary>
        public string State { get; set; }
        public string NumFilesRestored { get; set; }
        public string NumBytesRestored { get; set; }
        public string RestoreDestination { get; set; }
        public int RestoreDestinationMachineId { get; set; }
        public string RestoreDatacenter { get; set; }
        public string NumErrors { get; set; }
        /// <summary>
        /// Holds the reason code as enum text; with no Errors block, the incoming agent report
        /// stores 0 here.
        /// </summary>
        public string Reason { get; set; }
        public string Diagnostics { get; set; }
        public List<ShowRestoreReportError> ErrorList { get; set; }

        /// <summary>
        /// Reads SourceMachine, DestinationMachine and ErrorList directly, so all three must be
        /// non-null on the report or the conversion throws.
        /// </summary>
        public static explicit operator ShowRestoreReportViewModel(Dorrevio.Net.Models.Restores.RestoreReport report)
        {
            return new ShowRestoreReportViewModel()
            {
                BackupConfigurationId = report.BackupConfigurationId,
                BackupConfigurationName = report.BackupConfigurationName,
                RestorePoint = report.RestorePoint,
                BackupReportId = report.BackupId,
                StartTime = report.StartedTime,
                CompletedTime = report.EndedTime,
                Duration = (report.EndedTime - report.StartedTime).ToString(),
                OriginatingComputerName = report.SourceMachine.FriendlyName,
                State = report.CurrentState.ToString(),
                NumFilesRestored = report.NumFilesRestored.ToString(),
                NumBytesRestored = DorrevioUtil.FormatBytes(report.NumBytesRestored),
                NumErrors = report.NumErrors.ToString(),
                RestoreDestination = report.DestinationMachine.FriendlyName,
                RestoreDestinationMachineId = report.DestinationMachine.ID,
                Reason = report.ReasonCode.ToString(),
                Diagnostics = report.Diagnostics,
                ErrorList = report.ErrorList.Select(x => (Dorrevio.Net.ViewModels.Restore.ShowRestoreReportError)x).ToList(),
                OriginatingDatacenter = report.SourceMachine.Datacenter,
                RestoreDatacenter = report.DestinationMachine.Datacenter
            };
        }
    }
    /// <summary>
    /// One error row for display, copied field by field from a stored RestoreReportErrorList. This
    /// includes ErrorDesc and RestoreSummaryID, which the incoming agent report does not set.
    /// </summary>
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

        public static explicit operator ShowRestoreReportError(Dorrevio.Net.Models.Restores.RestoreReportErrorList rrel)
        {
            return new ShowRestoreReportError()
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

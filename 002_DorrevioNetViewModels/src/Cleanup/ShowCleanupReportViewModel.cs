/*
 * Builds the display form of a stored cleanup report. Byte counts become formatted strings, the
 * run time becomes a TimeSpan string, and each stored error row becomes a ShowCleanupReportError.
 * The report's SourceMachine supplies the machine name, datacenter and agent id, so it must be
 * loaded before converting.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.ViewModels.Cleanup
{
    public class ShowCleanupReportError
    {
        public int CleanupReportID { get; set; }
        public int ListIndex { get; set; }
        public int ErrorType { get; set; }
        public String ErrorDesc { get; set; }
        public String ExceptionDesc { get; set; }
        public String ExceptionDetails { get; set; }
        public int ExceptionCode { get; set; }
        public String Path { get; set; }

        /// <summary>
        /// Copies every field of the stored error row, including ErrorDesc, which the conversion in
        /// CleanupReportViewModel never fills.
        /// </summary>
        public static explicit operator ShowCleanupReportError(CleanupReportErrorList cerl)
        {
            return new ShowCleanupReportError()
            {
                ErrorType = cerl.ErrorType,
                ErrorDesc = cerl.ErrorDesc,
                ExceptionCode = cerl.ExceptionCode,
                ExceptionDesc = cerl.ExceptionDesc,
                ExceptionDetails = cerl.ExceptionDetails,
                ListIndex = cerl.ListIndex,
                Path = cerl.Path,
                CleanupReportID = cerl.CleanupReportID
            };
        }
    }

    public class ShowCleanupReportViewModel : ViewModelBase
    {
        public string MachineName { get; set; }
        /// <summary>
        /// Read-only alias of MachineName.
        /// </summary>
        public string ComputerName
        {
            get { return MachineName; }
        }
        public String State { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompletedTime { get; set; }
        public String Duration { get; set; }
        public String Reason { get; set; }
        public String TotalFilesSavings { get; set; }
        public String BytesBefore { get; set; }
        public String BytesAfter { get; set; }
        public String ProtectedBytes { get; set; }
        public String TotalByteSavings { get; set; }
        public String Diagnostics { get; set; }
        public List<ShowCleanupReportError> ErrorList { get; set; }
        public string Datacenter { get; set; }
        public int MachineAgentId { get; set; }
        public int NumErrors { get; set; }

        public static implicit operator ShowCleanupReportViewModel(CleanupReport report)
        {
            // Duration is EndedTime minus StartedTime written as a TimeSpan, so 10:00:00 to
            // 11:30:15 gives "01:30:15", and an end before the start gives a negative span.
            // Savings are clamped at zero: 700 bytes before and 500 after formats 200 bytes, but
            // 500 before and 700 after formats 0 rather than -200. NumErrors is the count of
            // stored error rows, and 0 when ErrorList is null.
            return new ShowCleanupReportViewModel()
            {
                MachineName = report.SourceMachine.MachineName,
                State = report.CleanupState.ToString(),
                StartTime = report.StartedTime,
                CompletedTime = report.EndedTime,
                Duration = report.EndedTime.Subtract(report.StartedTime).ToString(),
                Reason = report.Reason,
                BytesBefore = DorrevioUtil.FormatBytes(report.FileBytesBefore),
                BytesAfter = DorrevioUtil.FormatBytes(report.FileBytesAfter),
                ProtectedBytes = DorrevioUtil.FormatBytes(report.ProtectedBytes),
                TotalByteSavings = DorrevioUtil.FormatBytes(((report.FileBytesBefore - report.FileBytesAfter) > 0 ? (report.FileBytesBefore - report.FileBytesAfter) : 0)),
                Diagnostics = report.Diagnostics,
                ErrorList = report.ErrorList.Select(e => (ShowCleanupReportError)e).ToList(),
                Datacenter = report.SourceMachine.Datacenter,
                MachineAgentId = report.SourceMachine.ID,
                NumErrors = report.ErrorList != null ? report.ErrorList.Count : 0
            };
        }
    }
}

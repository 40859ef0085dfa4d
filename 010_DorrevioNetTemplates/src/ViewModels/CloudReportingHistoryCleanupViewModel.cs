/*
 * Presents one cleanup report as a single entry in the cloud reporting history, including the
 * space saved. Its getters read the report on every access, so the report and its SourceMachine
 * must be set before serialization.
 */
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class CloudReportingHistoryCleanupViewModel : NotificationViewModel
    {
        private CleanupReport _report;

        public CloudReportingHistoryCleanupViewModel(CleanupReport report)
        {
            _report = report;
        }

        public string ComputerName
        {
            get { return _report.SourceMachine.FriendlyName; }
        }

        public string State
        {
            get { return _report.CleanupState.ToString(); }
        }

        public string StartTime
        {
            get
            {
                var tempDateTime = _report.StartedTime;
                tempDateTime = tempDateTime.ToUniversalTime();
                return tempDateTime.ToString("dd MMM yyyy HH:mm") + " UTC";
            }
        }

        public string Duration
        {
            get { return _report.EndedTime.Subtract(_report.StartedTime).ToString(); }
        }

        public string Reason
        {
            // Reason is already a string and passes through unchanged, so null stays null.
            get { return _report.Reason; }
        }

        public string BytesBefore
        {
            get { return DorrevioUtil.FormatBytes(_report.FileBytesBefore); }
        }

        public string BytesAfter
        {
            get { return DorrevioUtil.FormatBytes(_report.FileBytesAfter); }
        }

        public string TotalByteSavings
        {
            // The savings are clamped at zero and never go negative: 500 before and 200 after
            // gives 300 formatted, while 200 before and 500 after gives 0.
            get { return DorrevioUtil.FormatBytes((_report.FileBytesBefore - _report.FileBytesAfter) > 0 ? _report.FileBytesBefore - _report.FileBytesAfter : 0); }
        }

        public string AccountId
        {
            get { return _report.AccountId; }
        }
    }
}

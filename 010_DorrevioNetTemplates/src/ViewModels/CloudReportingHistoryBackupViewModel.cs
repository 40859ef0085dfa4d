/*
 * Presents one backup report as a single entry in the cloud reporting history, using the same
 * time, duration and byte formats as the backup report email. These entries go into a machine view
 * model's backup list and are serialized through it. A null report, or a null SourceMachine, makes
 * the getters throw during serialization.
 */
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class CloudReportingHistoryBackupViewModel : NotificationViewModel
    {
        private BackupReport _report;

        public CloudReportingHistoryBackupViewModel(BackupReport report)
        {
            _report = report;
        }

        public string BackupConfigurationName
        {
            get { return _report.BackupConfigurationName; }
        }

        public string ComputerName
        {
            get { return _report.SourceMachine.FriendlyName; }
        }

        public string State
        {
            get { return _report.CurrentState.ToString(); }
        }

        public string StartTime
        {
            get
            {
                // The start time is converted to UTC before formatting, and an Unspecified Kind is
                // treated as local time. Only the start is shown; the end appears only through
                // Duration.
                var tempDateTime = _report.StartedTime;
                tempDateTime = tempDateTime.ToUniversalTime();
                return tempDateTime.ToString("dd MMM yyyy HH:mm") + " UTC";
            }
        }

        public string Duration
        {
            // TimeSpan text, so 45 minutes gives 00:45:00.
            get { return _report.EndedTime.Subtract(_report.StartedTime).ToString(); }
        }

        public string FilesSearched
        {
            get { return _report.FilesSearched.ToString(); }
        }

        public string BytesSearched
        {
            get { return DorrevioUtil.FormatBytes(_report.BytesSearched); }
        }

        public string FilesBackedUp
        {
            get { return _report.FilesBackedUp.ToString(); }
        }

        public string BytesBackedUp
        {
            get { return DorrevioUtil.FormatBytes(_report.BytesBackedUp); }
        }

        public string NumErrors
        {
            get { return _report.TotalErrors.ToString(); }
        }

        public string Reason
        {
            // ReasonCode is rendered by its ToString, so the template receives that text rather
            // than any formatted message.
            get { return _report.ReasonCode.ToString(); }
        }

        /// <summary>
        /// This is an int, while the cleanup and restore entries carry AccountId as a string.
        /// </summary>
        public int AccountId
        {
            get { return _report.AccountId; }
        }
    }
}

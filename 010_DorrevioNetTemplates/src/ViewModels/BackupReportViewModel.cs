/*
 * Exposes a finished backup report and its configuration as preformatted strings for the backup
 * report template. Json.NET serializes only the public properties, not the two private fields.
 * Every value is computed each time it is read, so both constructor arguments and the nested
 * Config and SourceMachine must be non-null before generation, or the getters throw.
 */
using System;
using System.Net.Mail;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Utility;



namespace Dorrevio.Net.Templates.ViewModels
{
    public class BackupReportViewModel : NotificationViewModel
    {
        private BackupConfigurationDetails _backupConfiguration;
        private BackupReport _reportDetails;

        public BackupReportViewModel(BackupReport report, BackupConfigurationDetails backupConfiguration)
        {
            _backupConfiguration = backupConfiguration;
            _reportDetails = report;
        }

        public string StartTime
        {
            get
            {
                // ToUniversalTime treats an Unspecified Kind as local time. The format gives a
                // two-digit day, the month name abbreviated in the current culture, a four-digit
                // year and a 24-hour time, followed by a UTC suffix.
                DateTime tempDateTime = _reportDetails.StartedTime;
                tempDateTime = tempDateTime.ToUniversalTime();
                return tempDateTime.ToString("dd MMM yyyy HH:mm") + " UTC";
            }
        }

        public string EndTime
        {
            get
            {
                DateTime tempDateTime = _reportDetails.EndedTime;
                tempDateTime = tempDateTime.ToUniversalTime();
                return tempDateTime.ToString("dd MMM yyyy HH:mm") + " UTC";
            }
        }

        public string BackupConfigurationName
        {
            get { return _backupConfiguration.Config.BackupConfigurationName; }
        }

        public string ComputerName
        {
            get { return _backupConfiguration.Config.SourceMachine.FriendlyName; }
        }

        public string FilesSearched
        {
            get { return _reportDetails.FilesSearched.ToString(); }
        }

        public string BytesSearched
        {
            // Byte totals go through DorrevioUtil.FormatBytes, while the file counts use plain
            // ToString.
            get { return DorrevioUtil.FormatBytes(_reportDetails.BytesSearched); }
        }

        public string FilesBackedUp
        {
            get { return _reportDetails.FilesBackedUp.ToString(); }
        }

        public string BytesBackedUp
        {
            get { return DorrevioUtil.FormatBytes(_reportDetails.BytesBackedUp); }
        }

        public string Duration
        {
            // This is TimeSpan text: 90 minutes gives 01:30:00, and a day plus two hours gives
            // 1.02:00:00. If EndedTime is earlier than StartedTime, the text starts with a minus
            // sign.
            get { return _reportDetails.EndedTime.Subtract(_reportDetails.StartedTime).ToString(); }
        }

        public string NumErrors
        {
            get { return _reportDetails.TotalErrors.ToString(); }
        }

        public string State
        {
            get { return _reportDetails.CurrentState.ToString(); }
        }

        public int AccountId
        {
            get { return _reportDetails.AccountId; }
        }

    }
}

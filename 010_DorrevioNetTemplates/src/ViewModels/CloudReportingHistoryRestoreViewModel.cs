/*
 * Presents one restore report as a single entry in the cloud reporting history, naming the source
 * and destination machines. A null report, SourceMachine or DestinationMachine makes the matching
 * getter throw during serialization.
 */
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class CloudReportingHistoryRestoreViewModel : NotificationViewModel
    {
        private RestoreReport _report;

        public CloudReportingHistoryRestoreViewModel(RestoreReport report)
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
                var tempDateTime = _report.StartedTime;
                tempDateTime = tempDateTime.ToUniversalTime();
                return tempDateTime.ToString("dd MMM yyyy HH:mm") + " UTC";
            }
        }

        public string Duration
        {
            get { return _report.EndedTime.Subtract(_report.StartedTime).ToString(); }
        }

        public string DestinationMachineName
        {
            // The destination comes from DestinationMachine, while ComputerName comes from
            // SourceMachine.
            get { return _report.DestinationMachine.FriendlyName; }
        }

        public string SourceDatacenter
        {
            // The datacenter is read from the source machine, not the destination.
            get { return _report.SourceMachine.Datacenter; }
        }

        public string AccountId
        {
            get { return _report.AccountId; }
        }
    }
}

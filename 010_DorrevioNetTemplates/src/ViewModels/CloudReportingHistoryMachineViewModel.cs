/*
 * Groups one machine's backup, restore and cleanup history entries under its name for the cloud
 * reporting summary. The lists are created empty so callers can add entries straight away, and
 * every public field is serialized for the template.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class CloudReportingHistoryMachineViewModel : NotificationViewModel
    {
        public string MachineName;
        public string AccountId;
        public bool IfBackUpConfigPresent;

        public List<CloudReportingHistoryBackupViewModel> lstOfBackupActivities;
        public List<CloudReportingHistoryRestoreViewModel> lstOfRestoreActivities;
        public List<CloudReportingHistoryCleanupViewModel> lstOfCleanupActivities;

        public CloudReportingHistoryMachineViewModel(string machineName)
        {
            MachineName = machineName;
            // This starts as true and stays true unless a caller clears it.
            IfBackUpConfigPresent = true;
            lstOfBackupActivities = new List<CloudReportingHistoryBackupViewModel>();
            lstOfRestoreActivities = new List<CloudReportingHistoryRestoreViewModel>();
            lstOfCleanupActivities = new List<CloudReportingHistoryCleanupViewModel>();
        }
    }
}

/*
 * Top-level model for the cloud reporting summary email. It splits machines into those with and
 * without activity, and callers fill in the period, report type and account strings.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class CloudReportingSummaryViewModel : NotificationViewModel
    {
        public List<CloudReportingHistoryMachineViewModel> MachinesWithActivity;
        public List<CloudReportingHistoryMachineViewModel> MachinesWithoutActivity;
        public string StartPeriod;
        public string EndPeriod;
        public string ReportType;
        public string AccountId;

        public CloudReportingSummaryViewModel()
        {
            // Both lists start empty, so they serialize as collections rather than null.
            MachinesWithActivity = new List<CloudReportingHistoryMachineViewModel>();
            MachinesWithoutActivity = new List<CloudReportingHistoryMachineViewModel>();
        }
    }
}

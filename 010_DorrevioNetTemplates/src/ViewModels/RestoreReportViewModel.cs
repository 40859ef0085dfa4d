/*
 * Holds a restore report, the restore and the machine agent. Json.NET serializes only the public
 * RestoreReportDetails, so the whole RestoreReport object goes into the XML, while the restore and
 * the machine agent do not.
 */
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Templates.ViewModels
{
    public class RestoreReportViewModel : NotificationViewModel
    {
        private Restore _restore;
        private RestoreReport _reportDetails;
        private MachineAgent _machine;

        public RestoreReport RestoreReportDetails
        {
            get { return _reportDetails; }
        }


        public RestoreReportViewModel(RestoreReport report, Restore restore, MachineAgent machineAgent)
        {
            _restore = restore;
            _reportDetails = report;
            _machine = machineAgent;
        }

    }
}

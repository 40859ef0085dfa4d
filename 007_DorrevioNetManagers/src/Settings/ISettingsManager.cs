/*
 * Declares a setter and a getter for the CloudReportingPreference used for email reporting.
 */
#region

using Dorrevio.Net.Models;

#endregion

namespace Dorrevio.Net.Managers.Settings
{
    public interface ISettingsManager
    {
        void SetEmailReportingPreference(CloudReportingPreference crp);
        CloudReportingPreference GetEmailReportingPreference();
    }
}

/*
 * Passes the e-mail reporting preference straight through to a SettingsDataAccess, storing it or
 * reading it back with no checks of its own.
 */
using log4net;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Managers.Settings
{
    public class SettingsManager : ISettingsManager
    {
        /// <summary>
        /// Each SettingsManager creates its own SettingsDataAccess when constructed; it is not
        /// injected.
        /// </summary>
        private SettingsDataAccess _settingsDataAccess = new SettingsDataAccess();

        public SettingsManager() {        }

        public void SetEmailReportingPreference(CloudReportingPreference crp)
        {
            _settingsDataAccess.SetEmailReportingPreference(crp);
        }

        public CloudReportingPreference GetEmailReportingPreference()
        {
            return _settingsDataAccess.GetEmailReportingPreference();
        }
    }
}

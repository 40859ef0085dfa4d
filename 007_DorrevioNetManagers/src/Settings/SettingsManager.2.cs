/*
 * Passes the e-mail reporting preference through to a SettingsDataAccess that each SettingsManager
 * creates for itself.
 */
using Dorrevio.Net.Models;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Settings {
    public class SettingsManager :ISettingsManager {

        /// <summary>
        /// This is created along with the manager rather than injected, so each instance uses its
        /// own data access.
        /// </summary>
        private SettingsDataAccess _settingsDataAccess = new SettingsDataAccess();

        public SettingsManager() {
        }

        public void SetEmailReportingPreference(CloudReportingPreference crp) {
            _settingsDataAccess.SetEmailReportingPreference(crp);
        }

        public CloudReportingPreference GetEmailReportingPreference() {
            return _settingsDataAccess.GetEmailReportingPreference();
        }
    }
}

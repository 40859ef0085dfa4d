/*
 * A thin entry point: GetSettings passes straight through to the data access layer, and Get reads
 * one value from the shared AppSetting table.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Settings
{
    public class WebsiteSettingManager
    {
        public static List<KeyValuePair<string, string>> GetSettings(string env, string culture = null)
        {
            List<KeyValuePair<string, string>> result = WebsiteSettingsDataAccess.GetSettings(env, culture);
            return result;
        }

        /// <summary>
        /// The enum member's name is the key, and a name with no loaded row throws
        /// KeyNotFoundException.
        /// </summary>
        public static string Get(WEBSITE_SETTING ws)
        {
            return AppSetting.Settings[ws.ToString()];
        }
    }
}

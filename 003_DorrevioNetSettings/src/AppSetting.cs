/*
 * Builds one process-wide settings table: the environment name read from YAML configuration goes
 * to WebConfigSettings, which copies each pair returned by WebsiteSettingManager into a dictionary
 * that AppSetting.Settings exposes.
 */
using System.Collections.Generic;
using Dorrevio.Net.Utility;
using log4net;
using System.Runtime.Serialization.Json;

namespace Dorrevio.Net.Settings
{
    public sealed class AppSetting
    {
        /// <summary>
        /// Runs during type initialization, so any failure in loading settings surfaces as a
        /// TypeInitializationException on first use of AppSetting.
        /// </summary>
        private static readonly WebConfigSettings webConfig = new WebConfigSettings(YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv"));

        public static Dictionary<string, string> Settings
        {
            get
            {
                return webConfig.AppSettings;
            }
        }
    }

    public class WebConfigSettings
    {
        public Dictionary<string, string> AppSettings = new Dictionary<string, string>();

        public WebConfigSettings(string env, string culture = null)
        {

            // Add throws on a duplicate key, so two rows with the same key make construction fail.
            foreach (KeyValuePair<string, string> setting in WebsiteSettingManager.GetSettings(env, culture))
                AppSettings.Add(setting.Key, setting.Value);
        }
    }
}

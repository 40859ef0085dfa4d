/*
 * Reads setting rows from a stored procedure for an environment and region, and lets YAML
 * overrides replace each value. Each pair is logged at debug level with sensitive values masked.
 * The settings in the encrypted list are then decrypted with the HashingSalt value. The encrypted
 * list drives decryption, while the sensitive list only drives log masking.
 */
using log4net;
using Dorrevio.Net.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Dorrevio.Net.Settings
{
    public class WebsiteSettingsDataAccess
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(WebsiteSettingsDataAccess));
        /// <summary>
        /// Each key here must come back from the stored procedure, or First throws
        /// InvalidOperationException during decryption.
        /// </summary>
        private static List<WEBSITE_SETTING> encrypted = new List<WEBSITE_SETTING>()
                        {
                            WEBSITE_SETTING.BillingService_Password,
                            WEBSITE_SETTING.BillingTriggers_Password,
                            WEBSITE_SETTING.CloudReportingService_Password,
                            WEBSITE_SETTING.DataEraserService_Password,
                            WEBSITE_SETTING.WatchdogService_Password,
            WEBSITE_SETTING.ContainerAuditService_Password,
            WEBSITE_SETTING.FeederDigestService_Password,
                        };

        /// <summary>
        /// Starts as a copy of encrypted, then adds more keys that are masked in logs but returned
        /// as read.
        /// </summary>
        private static List<WEBSITE_SETTING> sensitive = new List<WEBSITE_SETTING>(encrypted) //adding all of ENCRYPTED to SENSITIVE for now
                        {
                            WEBSITE_SETTING.Cloud_Auth_Admin_Password,
                            WEBSITE_SETTING.Global_Auth_Admin_Password,
                            WEBSITE_SETTING.HashingSalt,
                            WEBSITE_SETTING.LogUpload_AccountKey,
                            WEBSITE_SETTING.Mailgun_APIKey,
            WEBSITE_SETTING.Dorrevio_DashboardService_Test_APIKey,
                        };

        /// <summary>
        /// A linear scan using exact, case-sensitive comparison against the enum member names.
        /// </summary>
        private static bool IsSensitive(string key)
        {
            foreach (WEBSITE_SETTING ws in sensitive)
                if (key == ws.ToString())
                    return true;

            return false;
        }
        public static List<KeyValuePair<string, string>> GetSettings(string env, string culture = null)
        {
            // Return pairs

            if (culture == null)
            {
                // A null culture is replaced by the region reported by DorrevioUtil.GetWhereAmI
                // before the procedure is called.
                culture = DorrevioUtil.GetWhereAmI();
            }

            using (var s = new SqlHelper("Core"))
            {
                using (SqlDataReader r = s.ExecuteReader("spGetWebsiteSettings", env, culture))
                {
                    List<KeyValuePair<string, string>> settings = new List<KeyValuePair<string, string>>();
                    Func<string, string> GetField = r.GetFieldValue<string>;

                    log.Debug("Retrieving website settings for " + env + ":" + culture);

                    while (r.Read())
                    {
                        string key = r["key"].ToString();
                        string value = r["value"].ToString();

                        // The lookup key is the setting name prefixed with ws_overrides:, so
                        // Mailgun_Username is looked up as ws_overrides:Mailgun_Username, with the
                        // database value passed alongside it.
                        value = YamlConfManager.Get("ws_overrides:" + key, value);
                        // The pair is stored before masking, so the [REDACTED] text below only
                        // reaches the log and never the returned list.
                        settings.Add(new KeyValuePair<string, string>(key, value));

                        bool sens = IsSensitive(key);
                        if (sens)
                            value = "[REDACTED]";

                        log.Debug("using website setting: " + key + " = " + value);
                    }

                    // Find salt for HashingSalt
                    string salt_key = WEBSITE_SETTING.HashingSalt.ToString();
                    // Throws InvalidOperationException when no HashingSalt row was read. The salt
                    // used is the value after any override.
                    KeyValuePair<string, string> salt_kv = settings.First(s => s.Key == salt_key);
                    string salt = salt_kv.Value;

                    foreach (WEBSITE_SETTING ws in encrypted)
                    {
                        string key = ws.ToString();
                        KeyValuePair<string, string> kv = settings.First(s => s.Key == key);
                        // Decryption runs on the value after any override, so an override for a
                        // password must hold the encrypted form.
                        string value = Crypto.Decrypt(kv.Value, salt);

                        settings.Remove(kv);
                        // Remove drops the first pair equal in both key and value, and the
                        // decrypted pair is appended. Decrypted settings therefore end up at the
                        // end of the list, and only the first row for a duplicated key is
                        // replaced.
                        settings.Add(new KeyValuePair<string, string>(key, value));
                    }

                    return settings;
                }
            }
        }
    }
}

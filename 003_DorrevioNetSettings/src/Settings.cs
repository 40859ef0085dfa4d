/*
 * Loads website settings for an environment and culture from the Core database, applies per-key
 * YAML overrides, decrypts the password entries and exposes the result as a shared dictionary
 * keyed by WEBSITE_SETTING names. AppSetting builds one WebConfigSettings on first use, taking the
 * environment from YAML. WebConfigSettings copies the pairs it gets from WebsiteSettingManager,
 * which passes the request on to WebsiteSettingsDataAccess. WebsiteSettingManager.Get then reads
 * from that dictionary, so lookups made through AppSetting query the database only once.
 */
using log4net;
using Dorrevio.Net.Utility;
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.Settings
{
    public sealed class AppSetting
    {
        /// <summary>
        /// Runs once, when AppSetting is first used. The culture is left null, so the data layer
        /// picks it. An exception here, such as a database error or a missing salt row, resurfaces
        /// as a TypeInitializationException on every later use of AppSetting.
        /// </summary>
        private static readonly WebConfigSettings webConfig = new WebConfigSettings(YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv"));

        public static Dictionary<string, string> Settings { get { return webConfig.AppSettings; } }
    }

    public class WebConfigSettings
    {
        public Dictionary<string, string> AppSettings = new();
        public WebConfigSettings(string env, string? culture = null)
        {
            foreach (var s in WebsiteSettingManager.GetSettings(env, culture))
            {
                // Add throws ArgumentException if the procedure returns the same key twice, so
                // keys must be unique for each environment and culture.
                AppSettings.Add(s.Key, s.Value);
            }
        }
    }

    public class WebsiteSettingManager
    {
        public static List<KeyValuePair<string, string>> GetSettings(string env, string? culture = null)
        {           
            return WebsiteSettingsDataAccess.GetSettings(env,culture);
        }

        public static string Get(WEBSITE_SETTING ws)
        {
            // Looks a setting up by the enum member's name. A name missing from the loaded
            // settings throws KeyNotFoundException.
            return AppSetting.Settings[ws.ToString()];    
        }       
    }


    public class WebsiteSettingsDataAccess
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WebsiteSettingsDataAccess));

        /// <summary>
        /// These settings are stored as ciphertext and decrypted with the HashingSalt value after
        /// loading. Every one of them must be present in the results, or the decrypt loop throws.
        /// </summary>
        static List<WEBSITE_SETTING> encrypted = new List<WEBSITE_SETTING>
        {
            WEBSITE_SETTING.BillingService_Password,
            WEBSITE_SETTING.BillingTriggers_Password,
            WEBSITE_SETTING.CloudReportingService_Password,
            WEBSITE_SETTING.DataEraserService_Password,
            WEBSITE_SETTING.WatchdogService_Password,
            WEBSITE_SETTING.ContainerAuditService_Password,
            WEBSITE_SETTING.FeederDigestService_Password
        };

        /// <summary>
        /// Starts as a copy of encrypted and adds more keys. Membership only decides which values
        /// are masked in the debug log.
        /// </summary>
        static List<WEBSITE_SETTING> sensitive = new List<WEBSITE_SETTING>(encrypted)
        {
            WEBSITE_SETTING.Cloud_Auth_Admin_Password,
            WEBSITE_SETTING.Global_Auth_Admin_Password,
            WEBSITE_SETTING.HashingSalt,
            WEBSITE_SETTING.LogUpload_AccountKey,
            WEBSITE_SETTING.Mailgun_APIKey,
            WEBSITE_SETTING.Dorrevio_DashboardService_Test_APIKey
        };

        private static bool IsSensitive( string key)
        {
            foreach( var setting in sensitive)
            {
                // Matches by enum name with a linear scan, and runs once for each row read.
                if(key == setting.ToString())
                {
                    return true;
                }
            }
            return false;
        }

        public static List<KeyValuePair<string, string>> GetSettings(string env, string? culture = null)
        {
            if (culture == null)
            { 
                culture = DorrevioUtil.GetWhereAmI();
            }

            using (SqlHelper sh = new SqlHelper("Core"))
            {
                using (var reader = sh.ExecuteReader("spGetWebsiteSettings", env, culture))
                {
                    List<KeyValuePair<string, string>> pairs = new();

                    log.Debug("Retrieving website settings for " + env + ":" + culture);
                    while (reader.Read())
                    {
                        string key = reader["key"].ToString()!;
                        string value = reader["value"].ToString()!;

                        // A YAML entry at ws_overrides:<key> replaces the database value, which is
                        // kept as the fallback. Overrides are applied before decryption, so an
                        // override for an encrypted key must itself be ciphertext.
                        value = YamlConfManager.Get("ws_overrides:" + key, value!);

                        pairs.Add(new KeyValuePair<string, string>(key, value));
                        // The pair was already stored, so redaction changes only the logged value.
                        if (IsSensitive(key))
                        {
                            value = "[REDACTED]";
                        }
                        log.Debug("using website setting: " + key + " = " + value);
                    }

                    // decrypt

                    var salt_key = WEBSITE_SETTING.HashingSalt.ToString();
                    // First throws InvalidOperationException if no HashingSalt row came back. The
                    // salt is read after overrides, so a YAML override of it is used for
                    // decryption.
                    var salt = pairs.First(s => s.Key == salt_key).Value;

                    foreach ( var e in encrypted )
                    {
                        var key = e.ToString();
                        var cipher = pairs.First(s => s.Key == key);
                        var plain = Crypto.Decrypt(cipher.Value, salt);
                        // Remove drops the first pair equal to the ciphertext pair, and the plain
                        // pair is appended. Decrypted entries therefore end up at the end of the
                        // list.
                        pairs.Remove(cipher);
                        pairs.Add(new KeyValuePair<string, string>(key,plain)) ;
                    }
   
                    return pairs;
                }
            }   
        }
    }

    /// <summary>
    /// Member names double as database keys: Get and both lists match on ToString(). Renaming a
    /// member changes which row it reads.
    /// </summary>
    public enum WEBSITE_SETTING
    {
        ClientValidationEnabled,
        UnobtrusiveJavaScriptEnabled,
        UserAgent,
        HashingSalt,
        Dorrevio_DefaultDomain,
        Dorrevio_CloudAuth_API,
        Dorrevio_CloudAuth_API_Internal,
        Dorrevio_CloudAuth_GetTenants,
        Dorrevio_CloudAuth_GetUserAdmin,
        Dorrevio_CloudAuth_ImpersonateUser,
        Dorrevio_ImpersonateAuthentication,
        Dorrevio_DashboardService_Test_UserName,
        Dorrevio_DashboardService_Test_Domain,
        Dorrevio_DashboardService_Test_APIKey,
        TestMode,
        RSEHost,
        RSEVersion,
        RSEMode,
        RSEUseHttps,
        RSEuuid,
        Dorrevio_API,
        Dorrevio_API_Version,
        Dorrevio_UK_API,
        Dorrevio_UK_API_Version,
        Dorrevio_SYD_API,
        Dorrevio_SYD_API_Version,
        Dorrevio_IAD_API,
        Dorrevio_IAD_API_Version,
        Dorrevio_HKG_API,
        Dorrevio_HKG_API_Version,
        ApprovedClient,
        Mail_SenderName,
        Mail_SenderAddress,
        BackupContainerName,
        BackupContainerVaultPrefix,
        RBA_Endpoint,
        CloudAuth2_ServiceCatalog_CloudFiles_Name,
        CloudAuth2_ServiceCatalog_CloudFiles_Type,
        CloudAuth2_ServiceCatalog_CloudServers_Name,
        CloudAuth2_ServiceCatalog_CloudServers_Type,
        CloudAuth2_ServiceCatalog_OpenStackServers_Name,
        CloudAuth2_ServiceCatalog_OpenStackServers_Type,
        SMARTAuditing,
        Cloud_Auth_Admin_UserName,
        Cloud_Auth_Admin_Password,
        Global_Auth_Admin_UserName,
        Global_Auth_Admin_Password,
        Dorrevio_CloudAuth_Private_GetAPIKey,
        Dorrevio_CloudAuth_Private_GetUserId,
        CloudAuth2_ServiceCatalog_CloudDatabases_Name,
        CloudAuth2_ServiceCatalog_CloudDatabases_Type,
        DataEraser_DeletedContainer_TTL,
        DataEraser_InactiveAgent_TTL,
        Async_Logging,
        Dorrevio_GlobalAuth_AdminAPI_Endpoint,
        Dorrevio_Billing_AtomHopper_EndPoint,
        LogUpload_AccountPath,
        LogUpload_AccountKey,
        DataServices_Domain,
        WatchdogService_Username,
        WatchdogService_Password,
        DataEraserService_Username,
        DataEraserService_Password,
        BillingTriggers_Username,
        BillingTriggers_Password,
        BillingService_Username,
        BillingService_Password,
        CloudReportingService_Username,
        CloudReportingService_Password,
        ContainerAuditService_Username,
        ContainerAuditService_Password,
        FeederDigestService_Username,
        FeederDigestService_Password,
        Mailgun_Username,
        Mailgun_APIKey,
        Legacy_CloudServers_Url,
        EnableRbac
    }
}

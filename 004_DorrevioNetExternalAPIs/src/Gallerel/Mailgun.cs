/*
 * Sends a System.Net.Mail message through the Mailgun client, reading the sending domain and an
 * encrypted API key from application settings and decrypting the key with its stored vector on
 * every call. Send failures of the SystemException family are logged with an error code and
 * returned as false instead of being thrown.
 */
using log4net;
using Newtonsoft.Json;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System;
using System.Linq;
using Typesafe.Mailgun;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    public static class Mailgun
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Mailgun));

        /// <summary>
        /// Send email using mailgun
        /// </summary>
        /// <param name="mailMessage"></param>
        /// <returns></returns>
        public static bool SendMail(System.Net.Mail.MailMessage mailMessage)
        {
            using (new ScopeLog())
            {
                string domain = AppSetting.Settings[WEBSITE_SETTING.MAILGUN_DOMAIN.ToString()];
                // The key is decrypted before the try block, so a failure in reading settings or
                // decrypting propagates to the caller instead of returning false.
                string apiKey = Crypto.Decrypt(AppSetting.Settings[WEBSITE_SETTING.MAILGUN_API_KEY.ToString()], AppSetting.Settings[WEBSITE_SETTING.MAILGUN_API_KEY_VECTOR.ToString()]);

                try
                {
                    MailgunClient client = new MailgunClient(domain, apiKey, 3);
                    var result = client.SendMail(mailMessage);
                    log.Debug("Message from mailgun service " + result?.Message);
                    // True means only that SendMail did not throw; the service's reply message is
                    // logged, not inspected.
                    return true;
                }
                catch (SystemException ex)
                {
                    DorrevioException.LogException("Failed to send email", ERROR_CODE.E3002, ERROR_SEVERITY.ENTERPRISE_BREAKING, ex);
                    return false;
                }
            }
        }
    }
}

/*
 * Sends a MailMessage through the Mailgun client. The service URL comes from settings, and the
 * secret is decrypted with the global passphrase. It returns true after the send call returns, or
 * false after logging a caught failure.
 */
using log4net;
using Newtonsoft.Json;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using System;
using System.Net.Mail;
using Typesafe.Mailgun;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
	/// <summary>
	/// Mailgun email service
	/// </summary>
	public static class Mailgun
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Mailgun));

		/// <summary>
		/// Sends email
		/// </summary>
		/// <param name="mailMessage"></param>
		/// <returns></returns>
		public static bool SendMail(MailMessage mailMessage)
		{
			using (new ScopeLog())
			{
				string mailGunUrl = AppSetting.Settings[WEBSITE_SETTING.MAILGUN_URL.ToString()];
				// Decryption runs outside the try, so a failure here propagates to the caller
				// instead of returning false.
				string mailGunSecret = Security.Crypto.Decrypt(AppSetting.Settings[WEBSITE_SETTING.MAILGUN_ID.ToString()], AppSetting.Settings[WEBSITE_SETTING.GLOBAL_PASSPHRASE.ToString()]);

				try
				{
					MailgunClient mailMan = new MailgunClient(mailGunUrl, mailGunSecret, 3);
                    SendMailCommandResult result = mailMan.SendMail(mailMessage);
                    log.Debug("Message from mailgun service " + result?.Message);
                    // True is returned whenever SendMail returns, even when the result is null.
                    return true;
                }
				catch (SystemException e)
				{
					// Only SystemException-derived errors are caught; other exceptions propagate.
					DorrevioException.LogException("Failed to send email", ERROR_CODE.RCBU_MAILGUN_SENDMAIL_FAILURE, ERROR_SEVERITY.CRITICAL, e);
					return false;
				}
			}
		}
	}
}

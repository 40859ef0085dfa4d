/*
 * Turns a NotificationMessage into a MailMessage and relays it through Mailgun, returning whatever
 * Mailgun.SendMail reports. A missing sender is filled from the error-notification settings, each
 * recipient entry may hold several addresses, and the subject gets one word substitution before
 * sending.
 */
using System.Net.Mail;
using System.Text;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using static Dorrevio.Net.Settings.AppSetting;

namespace Dorrevio.Net.DataAccess;

public class NotificationDataAccess
{
    public static bool SendNotification(NotificationMessage notification)
    {
        using (var log = new ScopeLog())
        {
            if (notification.Sender == null)
            {
                // The default sender is written back onto the notification, so the caller's object
                // keeps it after the call.
                var sender = new NotificationAddressee(AppSetting.Settings[WEBSITE_SETTING.ERROR_NOTIFICATION_EMAIL_SENDER_NAME.ToString()].ToString(), AppSetting.Settings[WEBSITE_SETTING.ERROR_NOTIFICATION_EMAIL_FROM_ADDRESS.ToString()].ToString());
                notification.Sender = sender;
            }
            using var message = new MailMessage();

            foreach (var recipient in notification.Recipients)
            {
                if (string.IsNullOrEmpty(recipient.Address))
                {
                    // One blank recipient ends the whole send and returns false, even if earlier
                    // recipients were already collected.
                    return false;
                }
                else
                {               
                    var recipients = recipient.Address.Split(new[] { ',', ';', ' ' });
                    foreach (var rcp in recipients)
                    {
                        if (!string.IsNullOrWhiteSpace(rcp))
                        {
                            var email = new MailAddress(rcp);
                            // Repeated addresses across entries are added only once.
                            if (!message.To.Contains(email))
                            {
                                message.To.Add(new MailAddress(rcp));
                            }
                        }
                    }                
                }
            }

            if (notification.ContentType == ContentType.Html)
            {
                message.IsBodyHtml = true;
            }

            if (!string.IsNullOrEmpty(notification.Subject))
            {
                // For example, "Job Stopped" becomes "Job been Cancelled".
                message.Subject = notification.Subject.Replace("Stopped", "been Cancelled");
            }
            

            message.Body = notification.Body;
            message.BodyEncoding = Encoding.UTF8;
            message.From = new MailAddress(notification.Sender.Address, notification.Sender.Name);
            return Mailgun.SendMail(message);

        }
    }
}

/*
 * Builds HTML e-mail notifications for three events: a finished backup, a finished restore and a
 * recreated backup vault. Each method loads the extra data its template needs and wraps it in a
 * view model. It then renders the subject with the plain template and the body with the HTML
 * template through EmailGenerator, fills in sender, status and content type, and hands the message
 * to NotificationDataAccess.SendNotification. The sender's display name and address come from the
 * SYSTEM_EMAIL and SYSTEM_EMAIL_ADDRESS application settings.
 */
using System.Collections.Generic;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Templates.Email;
using Dorrevio.Net.Templates.ViewModels;

namespace Dorrevio.Net.Managers.Notifications
{
    public class NotificationManager
    {
        public static void NotifyBackupReport(List<string> recipients, BackupReport report, NotificationChannel channel)
        {
            using (new ScopeLog())
            {
                AuthorizationManager authManager =
                    new AuthorizationManager(new AuthorizationDataAccess());
                BackupConfigurationManager backupConfigMan = new BackupConfigurationManager(authManager);

                // The report holds only the configuration ID, so the configuration is loaded here
                // and passed with the report into the view model.
                var backupConfig = backupConfigMan.GetBackupConfiguration(report.BackupConfigurationId);

                var vm = new BackupReportViewModel(report, backupConfig);

                // One message is built for all recipients: each loop pass adds an addressee, and
                // the message is sent once after the loop. With an empty recipient list the
                // message still reaches SendNotification, with no recipients and no subject or
                // body set.
                var msg = new NotificationMessage(channel);
                var emailGenerator = new EmailGenerator();

                foreach (var recipient in recipients)
                {
                    // The subject comes from the plain-text rendering of the template and the body
                    // from the HTML rendering, which matches ContentType.Html set below.
                    var subject = emailGenerator.Generate(vm, EmailType.Plain, TemplateName.BackupReport);
                    var htmlBody = emailGenerator.Generate(vm, EmailType.Html, TemplateName.BackupReport);
                    msg.Subject = subject;
                    msg.Body = htmlBody;
                    msg.Recipients.Add(
                        new NotificationAddressee(recipient, recipient)
                        );

                    msg.Sender = new NotificationAddressee(
                        AppSetting.Settings[WEBSITE_SETTING.SYSTEM_EMAIL.ToString()],
                        AppSetting.Settings[WEBSITE_SETTING.SYSTEM_EMAIL_ADDRESS.ToString()]
                        );

                    msg.Status = Status.Pending;
                    msg.ContentType = ContentType.Html;
                }

                NotificationDataAccess.SendNotification(msg);
            }
        }

        public static void NotifyRestoreReport(List<string> recipients, RestoreReport restoreReport,
            NotificationChannel channel)
        {
            // The report holds only the restore ID, so the restore is loaded to supply its record
            // and destination machine to the view model.
            RestoreManager restoreMan = new RestoreManager();
            Restore thisRestore = restoreMan.GetRestore(restoreReport.RestoreId, false);
            MachineAgent destinationMachine = thisRestore.DestinationMachine;

            var vm = new RestoreReportViewModel(restoreReport, thisRestore, destinationMachine);

            var msg = new NotificationMessage(channel);
            var emailGenerator = new EmailGenerator();

            foreach (var recipient in recipients)
            {
                var subject = emailGenerator.Generate(vm, EmailType.Plain, TemplateName.RestoreReport);
                var htmlBody = emailGenerator.Generate(vm, EmailType.Html, TemplateName.RestoreReport);
                msg.Subject = subject;
                msg.Body = htmlBody;
                msg.Recipients.Add(
                    new NotificationAddressee(recipient, recipient)
                    );

                msg.Sender = new NotificationAddressee(
                    AppSetting.Settings[WEBSITE_SETTING.SYSTEM_EMAIL.ToString()],
                    AppSetting.Settings[WEBSITE_SETTING.SYSTEM_EMAIL_ADDRESS.ToString()]
                    );

                msg.Status = Status.Pending;
                msg.ContentType = ContentType.Html;
            }

            // One message for all recipients, sent once after the loop as in NotifyBackupReport.
            NotificationDataAccess.SendNotification(msg);
        }

        public static void NotifyBackupVaultRecreated(List<string> recipients, MachineAgent agent, NotificationChannel channel)
        {
            var msg = new NotificationMessage(channel);
            var vm = new BackupVaultRecreatedViewModel(agent);
            // The view model's account ID is taken from the active login ticket rather than from
            // the agent.
            string accountId = LoginTicketManager.GetActiveLoginTicket().AccountID;
            vm.AccountId = accountId;

            var emailGenerator = new EmailGenerator();

            foreach (var recipient in recipients)
            {
                var subject = emailGenerator.Generate(vm, EmailType.Plain, TemplateName.BackupVaultRecreated);
                var htmlBody = emailGenerator.Generate(vm, EmailType.Html, TemplateName.BackupVaultRecreated);
                msg.Subject = subject;
                msg.Body = htmlBody;
                msg.Recipients.Add(
                    new NotificationAddressee(recipient, recipient)
                    );

                msg.Sender = new NotificationAddressee(
                    AppSetting.Settings[WEBSITE_SETTING.SYSTEM_EMAIL.ToString()],
                    AppSetting.Settings[WEBSITE_SETTING.SYSTEM_EMAIL_ADDRESS.ToString()]
                    );

                msg.Status = Status.Pending;
                msg.ContentType = ContentType.Html;
            }

            // Sent once after the loop, as in NotifyRestoreReport.
            NotificationDataAccess.SendNotification(msg);
        }
    }
}

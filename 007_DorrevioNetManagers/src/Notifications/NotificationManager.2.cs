/*
 * Builds HTML e-mail notifications for backup reports, restore reports and recreated backup
 * vaults, and hands them to NotificationDataAccess.SendNotification. Each method first assembles a
 * view model, then renders the subject and body through one EmailGenerator with a template name.
 * The sender comes from the two ADVANCED_BACKUP_ALERTS_SENDER settings in AppSetting.Settings. The
 * backup report builds a single message that collects every recipient and is sent once after the
 * loop, while the other two build a new message per recipient and send inside the loop. Every
 * message is marked Pending with Html content before it goes out.
 */
using System.Collections.Generic;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Templates.Email;
using Dorrevio.Net.Templates.ViewModels;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Models.Restores;

using Dorrevio.Net.Utility;
using Dorrevio.Net.Settings;

using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Restores;

namespace Dorrevio.Net.Managers.Notifications {
    public class NotificationManager {
        public static void NotifyBackupReport(List<string> recipients, BackupReport report, NotificationChannel channel) {
            using (new ScopeLog()) {
                // The configuration is read by the report's BackupConfigurationId through a
                // BackupConfigurationManager wired to a fresh authorization chain. It is paired
                // with the report in one view model that every recipient shares.
                var bcm = new BackupConfigurationManager(new AuthorizationManager(new AuthorizationDataAccess()));
                var cfg = bcm.GetBackupConfiguration(report.BackupConfigurationId);
                var vm = new BackupReportViewModel(report, cfg);
                var nmsg = new NotificationMessage(channel);
                var eg = new EmailGenerator();
                // The same message object is reused on each pass: subject, body, sender, status
                // and content type are overwritten with equal values, while Recipients only grows.
                // With three addresses, the single send after the loop carries all three.
                foreach (var recipient in recipients) {
                    var subj = eg.Generate(vm, EmailType.Subject, TemplateName.BackupReport);
                    var body = eg.Generate(vm, EmailType.EmailBody, TemplateName.BackupReport);
                    nmsg.Subject = subj;
                    nmsg.Body = body;
                    // The address string is passed as both constructor arguments, whereas the
                    // sender below gets an e-mail setting and a separate name setting.
                    nmsg.Recipients.Add(new NotificationAddressee(recipient, recipient));
                    nmsg.Sender = new NotificationAddressee(AppSetting.Settings[WEBSITE_SETTING.ADVANCED_BACKUP_ALERTS_SENDER_EMAIL.ToString()],
                                                            AppSetting.Settings[WEBSITE_SETTING.ADVANCED_BACKUP_ALERTS_SENDER_NAME.ToString()]);
                    nmsg.Status = Status.Pending;
                    nmsg.ContentType = ContentType.Html;
                }

                // This runs once, outside the loop, so one message reaches the data layer however
                // many recipients there are.
                NotificationDataAccess.SendNotification(nmsg);
            }
        }

        /// <summary>
        /// Unlike the backup report, this sends inside the loop with a fresh message per recipient,
        /// so each send goes to that recipient only.
        /// </summary>
        public static void NotifyRestoreReport(List<string> recipients, RestoreReport restoreReport, NotificationChannel channel) {
            var bcm = new RestoreManager();
            // The restore is looked up by the report's RestoreId, and its DestinationMachine
            // becomes the agent shown in the view model.
            var restore = bcm.GetRestore(restoreReport.RestoreId, false);
            var agent = restore.DestinationMachine;
            var vm = new RestoreReportViewModel(restoreReport, restore, agent);
            var nmsg = new NotificationMessage(channel);
            var eg = new EmailGenerator();
            foreach (var recipient in recipients) {
                var subj = eg.Generate(vm, EmailType.Subject, TemplateName.RestoreReport);
                var body = eg.Generate(vm, EmailType.EmailBody, TemplateName.RestoreReport);
                // Replacing the message here keeps Recipients holding only this address; the
                // instance created before the loop is discarded on the first pass.
                nmsg = new NotificationMessage(channel);
                nmsg.Subject = subj;
                nmsg.Body = body;
                nmsg.Recipients.Add(new NotificationAddressee(recipient, recipient));
                nmsg.Sender = new NotificationAddressee(AppSetting.Settings[WEBSITE_SETTING.ADVANCED_BACKUP_ALERTS_SENDER_EMAIL.ToString()],
                                                        AppSetting.Settings[WEBSITE_SETTING.ADVANCED_BACKUP_ALERTS_SENDER_NAME.ToString()]);
                nmsg.Status = Status.Pending;
                nmsg.ContentType = ContentType.Html;

                // Sent once per recipient, each on its own message object.
                NotificationDataAccess.SendNotification(nmsg);
            }
        }

        /// <summary>
        /// Same sending pattern as the restore report, one message per recipient.
        /// </summary>
        public static void NotifyBackupVaultRecreated(List<string> recipients, MachineAgent agent, NotificationChannel channel) {
            var nmsg = new NotificationMessage(channel);
            var vm = new BackupVaultRecreatedViewModel(agent);
            // AccountId comes from the active login ticket and not from the arguments, so this
            // method depends on a login ticket being active in the calling context.
            var cloudacct = LoginTicketManager.GetActiveLoginTicket().AccountID;
            vm.AccountId = cloudacct;

            var eg = new EmailGenerator();
            foreach (var recipient in recipients) {
                // Subject and body are re-rendered from the same view model on every pass, so each
                // recipient gets identical text.
                var subj = eg.Generate(vm, EmailType.Subject, TemplateName.BackupVaultRecreated);
                var body = eg.Generate(vm, EmailType.EmailBody, TemplateName.BackupVaultRecreated);
                nmsg = new NotificationMessage(channel);
                nmsg.Subject = subj;
                nmsg.Body = body;
                nmsg.Recipients.Add(new NotificationAddressee(recipient, recipient));
                nmsg.Sender = new NotificationAddressee(AppSetting.Settings[WEBSITE_SETTING.ADVANCED_BACKUP_ALERTS_SENDER_EMAIL.ToString()],
                                                        AppSetting.Settings[WEBSITE_SETTING.ADVANCED_BACKUP_ALERTS_SENDER_NAME.ToString()]);
                nmsg.Status = Status.Pending;
                nmsg.ContentType = ContentType.Html;

                NotificationDataAccess.SendNotification(nmsg);
            }
        }
    }
}

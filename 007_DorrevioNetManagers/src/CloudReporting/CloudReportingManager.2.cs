/*
 * Builds and sends the daily or weekly HTML activity report emails for one account. QueueUpEmails
 * first asks BeforeMailCheckCMS whether the account is still active, and that check may deactivate
 * the account as a side effect. For an active account, it loads the enabled machine agents and
 * fetches backup, restore and cleanup history for a whole-day UTC window. It then files each
 * machine under "with activity" or "without activity", sorts both lists by name, and sends one
 * message per recipient through NotificationDataAccess. The two subscriber getters only pass
 * data-access results through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.CloudReporting;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Configuration.SeedDrive;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Templates.Email;
using Dorrevio.Net.Templates.ViewModels;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Utility.Exceptions;
using log4net;
using System.Threading;

namespace Dorrevio.Net.Managers.CloudReporting
{
    public class CloudReportingManager
    {
        readonly ILog log = LogManager.GetLogger(typeof(CloudReportingManager));

        /// <summary>
        /// Data access used only by the two subscriber getters below.
        /// </summary>
        private CloudReportingDataAccess cloudReportingDA = new CloudReportingDataAccess();

        /// <summary>
        /// Used only by BeforeMailCheckCMS, for the CMS status call and for deactivation;
        /// QueueUpEmails builds its own UserManager for agent lookup.
        /// </summary>
        private IUserManager _userManager;

        /// <summary>
        /// Constructor to initialize the user manager
        /// </summary>
        public CloudReportingManager()
        {
            
            _userManager = new Users.UserManager(new  UserDataAccess());

        }

        /// <summary>
        /// Returns the data-access dictionary as is, with no filtering or copying here.
        /// </summary>
        public Dictionary<string, List<string>> GetDailyEmailSubscribers()
        {
            return cloudReportingDA.GetDailyEmailSubscribers();
        }

        public Dictionary<string, List<string>> GetWeeklyEmailSubscribers()
        {
            return cloudReportingDA.GetWeeklyEmailSubscribers();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="emailAddresses"></param>
        /// <param name="type"></param>
        public void QueueUpEmails(string projectId, List<string> emailAddresses, EmailType type)
        {
            using (ScopeLog slog = new ScopeLog())
            {
                // Convert.ToInt32 throws on a non-numeric projectId before the CMS check runs, and
                // nothing in this method catches it. An inactive account ends the method with no
                // report built and no email sent.
                if (!BeforeMailCheckCMS(Convert.ToInt32(projectId)))
                {
                    log.Info("Skipping report for account " + projectId + " (account inactive)");
                    return;
                }
                // Weekly reports look back seven days and daily reports one; this value only feeds
                // startDate below.
                int startPeriod = type == EmailType.Weekly ? 7 : 1;
                string strMailSubject = type == EmailType.Weekly ? "Cloud Backup Weekly Report" : "Cloud Backup Daily Report";
                log.Debug("Mail subject - " + strMailSubject);
                ActivityManager activityMgr = new ActivityManager();
                List<int> AgentswithoutBackupConfig = new List<int>();

                UserManager userManager = new UserManager(new UserDataAccess());

                List<MachineAgent> userMachineAgents = userManager.GetMachineAgentsForProject(projectId);
                
                // Disabled agents are removed before the emptiness check, so an account whose
                // agents are all disabled gets no email.
                userMachineAgents.RemoveAll(x => x.IsDisabled == true);

                if (!userMachineAgents.Any())
                {
                    log.Info("No email to send, Skipping report for account " + projectId + " (no agents found)");
                    return;
                }
                log.Debug(string.Format("Account {0} has {1} agents to report on", projectId, userMachineAgents.Count));
                // Only weekly runs fetch agents without backup configuration. For daily runs the
                // list stays empty, so IfBackUpConfigPresent is never cleared.
                if (type == EmailType.Weekly) {
                    AgentswithoutBackupConfig = activityMgr.GetAgentsWithoutBackUpConfiguration(projectId);
                    log.Debug(string.Format("Account {0} has {1} agents with no backup configuration", projectId, AgentswithoutBackupConfig.Count));
                }
                
                // With the run at 10:00 UTC on day D, a daily window is D-1 00:00 to the end of
                // D-1. A weekly window runs from D-7 00:00 to the end of D-1, seven whole days
                // that never include the current, partial day.
                DateTime startDate = DateTime.UtcNow.StartOfDay().AddDays(-startPeriod);
                DateTime endDate = DateTime.UtcNow.EndOfDay().AddDays(-1);

                List<BackupReport> backupReports = activityMgr.GetHistoryForCloudReportingBackup(projectId, startDate, endDate);
                List<RestoreReport> restoreReports = activityMgr.GetHistoryForCloudReportingRestore(projectId, startDate, endDate);
                List<CleanupReport> cleanupReports = activityMgr.GetHistoryForCloudReportingCleanups(projectId, startDate, endDate);

                CloudReportingSummaryViewModel customerReport = new CloudReportingSummaryViewModel();

                // Invariant culture keeps the period text in the same form whatever culture the
                // host uses.
                customerReport.StartPeriod = startDate.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                customerReport.EndPeriod = endDate.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);



                foreach (var userMachineAgent in userMachineAgents)
                {
                    log.Debug(string.Format("Processing content for email for account: {0} agent: {1}", projectId, userMachineAgent.MachineName));

                    CloudReportingHistoryMachineViewModel machineViewModel = new CloudReportingHistoryMachineViewModel(userMachineAgent.MachineName);


                    // Backups and cleanups are matched on SourceMachine, restores on
                    // DestinationMachine. A report whose machine reference is null would throw a
                    // NullReferenceException inside these filters.
                    var backups = backupReports.Where(i => i.SourceMachine.ID == userMachineAgent.ID);

                    //start backuplist
                    foreach (var backup in backups)
                    {

                        var backupView = new CloudReportingHistoryBackupViewModel(backup);

                        machineViewModel.lstOfBackupActivities.Add(backupView);

                    }

                    var restores = restoreReports.Where(i => i.DestinationMachine.ID == userMachineAgent.ID);

                    //start restorelist
                    foreach (var restore in restores)
                    {

                        var restoreView = new CloudReportingHistoryRestoreViewModel(restore);

                        machineViewModel.lstOfRestoreActivities.Add(restoreView);

                    }

                    var cleanups = cleanupReports.Where(i => i.SourceMachine.ID == userMachineAgent.ID);

                    //start cleanuplist
                    foreach (var cleanup in cleanups)
                    {
                        CloudReportingHistoryCleanupViewModel cleanupView = new CloudReportingHistoryCleanupViewModel(cleanup);

                        machineViewModel.lstOfCleanupActivities.Add(cleanupView);
                    }

                    //add the machine to customerreport
                    if (machineViewModel.lstOfBackupActivities.Any() || machineViewModel.lstOfRestoreActivities.Any() || machineViewModel.lstOfCleanupActivities.Any())
                    {
                        customerReport.MachinesWithActivity.Add(machineViewModel);
                    } else {
                        // FirstOrDefault on a List<int> gives 0 when the agent is absent, so the
                        // result is never null, and the > 0 test does the real work. For example,
                        // agent 42 in the list yields 42 and clears the flag, while an absent
                        // agent yields 0 and leaves the flag as it was.
                        int? id = AgentswithoutBackupConfig.FirstOrDefault(x => x == userMachineAgent.ID);
                        if (id != null && id > 0) {
                            machineViewModel.IfBackUpConfigPresent = false;
                        }
                        customerReport.MachinesWithoutActivity.Add(machineViewModel);

                    }
                }
                // Sorting happens once, after every agent is placed, so the order in which agents
                // came from the user manager does not matter.
                customerReport.MachinesWithActivity = customerReport.MachinesWithActivity.OrderBy(m => m.MachineName).ToList();
                customerReport.MachinesWithoutActivity = customerReport.MachinesWithoutActivity.OrderBy(m => m.MachineName).ToList();
                customerReport.AccountId = projectId;

                // An empty address list means the report is built but nothing is sent. Each
                // address gets its own message with a single recipient, so one failed send is
                // logged and the loop moves on to the next.
                foreach (string emailAddress in emailAddresses)
                {
                    log.Debug(string.Format("Sending email for account: {0} on address: {1}", projectId, emailAddress));

                    NotificationMessage message = new NotificationMessage(NotificationChannel.Email);

                    EmailGenerator generator = new EmailGenerator();
                    // The fully qualified EmailType here is the template enum, not the nested
                    // Daily/Weekly enum below; the same template is used for both report types.
                    var body = generator.Generate(customerReport, Dorrevio.Net.Templates.Email.EmailType.BackupSubscriberReport, TemplateName.BackupSubscriberReport);

                    message.Subject = strMailSubject;
                    message.Body = body;
                    message.Recipients.Add(new NotificationAddressee(emailAddress, emailAddress));
                    // Sender address and display name come from application settings keyed by the
                    // WEBSITE_SETTING names.
                    message.Sender = new NotificationAddressee(AppSetting.Settings[WEBSITE_SETTING.REPORT_EMAIL_ID.ToString()], AppSetting.Settings[WEBSITE_SETTING.REPORT_EMAIL_NAME.ToString()]);
                    message.Status = Status.New;
                    message.ContentType = ContentType.Html;

                    if (NotificationDataAccess.SendNotification(message))
                    {
                        log.Info(string.Format("Email sent for account: {0} on address: {1}", projectId, emailAddress));
                    }
                    else
                    {
                        log.Error(string.Format("Something went wrong while sending email for account: {0} on address: {1}", projectId, emailAddress));
                    }

                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="accountId"></param>
        /// <returns></returns>
        private bool BeforeMailCheckCMS(int accountId)
        {
            using (ScopeLog slog = new ScopeLog())
            {
                // Starting from true means every path that cannot reach CMS, through a bad id, an
                // empty token or an early exception, reports the account as active.
                bool isAccountActive = true;  // assume true as that is default behavior
                try {


                    // A non-positive id returns true at once without contacting CMS, so the report
                    // still goes out.
                    if (accountId > 0)
                    {
                        log.Debug("Valid account ID - " + accountId.ToString());
                    } else {
                        log.Error("Invalid account ID - " + accountId.ToString());   // This should never happen, safer to assume alive, fall back to old behavior
                        return isAccountActive; 
                    }

                    var adminToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
                    // With no admin token the CMS check is skipped, and isAccountActive keeps its
                    // default of true.
                    if (!String.IsNullOrEmpty(adminToken))
                    {
                        log.Debug("Checking CMS status for account " + accountId.ToString());
                        isAccountActive = _userManager.GetAccountStatusInCms(accountId, adminToken, "CloudReporting-WinService");
                        // Pauses for the configured number of seconds after each CMS call, which
                        // throttles requests when many accounts are processed in a row. A missing
                        // or non-numeric setting throws, and the catch below then keeps the
                        // status CMS returned.
                        Thread.Sleep(Convert.ToInt32(YamlConfManager.GetScalarValue("appSetting", "CMSRequestSleepTime")) * 1000);

                        // A closed account is deactivated locally before false is returned;
                        // QueueUpEmails then skips this account's report. If deactivation throws,
                        // the catch still returns false, because isAccountActive was already set
                        // from CMS.
                        if (!isAccountActive)
                        {
                            log.Debug("Proceeding to update domainusername table and deactivating the cloud account - " + accountId.ToString());
                            _userManager.DeactivateCloudAccount(accountId, false);
                            log.Debug("Updated domainusername table and deactivated account.");
                            log.Info("Key:CMS-ClosedAccount:  AccountId: " + accountId.ToString());
                            return false;
                        }
                    }
                    else {
                        log.Info($"Can't check CMS for account {accountId} (empty admin token)");
                    }
                    return isAccountActive;   // returns true if account is active
                } catch (Exception exe)
                {
                    log.Error("BeforeMailCheckCMS, got into exception, returned " + isAccountActive.ToString() + ". Account Id :" + accountId.ToString(), exe);
                    return isAccountActive;   // Unlikely; true unless CMS reported the account closed
                }
            }
        }
        
        /// <summary>
        /// Selects the look-back window and the subject line in QueueUpEmails: Weekly means seven
        /// days plus the missing-backup-configuration lookup, and Daily means one day.
        /// </summary>
        public enum EmailType
        {
            Daily,
            Weekly
        }

    }
}

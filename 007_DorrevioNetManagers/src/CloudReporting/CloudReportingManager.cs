/*
 * Builds one HTML activity report per account and queues a copy for each given address in the
 * notification store. QueueUpEmails first calls BeforeMailCheckCMS, which asks the CMS whether the
 * account is still open and deactivates it if closed. It then loads the enabled machines and the
 * backup, restore and cleanup history for a one- or seven-day UTC window. It groups that history
 * per machine into a summary model and renders the model through the email template. The
 * subscriber methods only pass through to the reporting data access.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.CloudReporting;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Templates.Email;
using Dorrevio.Net.Templates.ViewModels;
using Dorrevio.Net.Utility;
using static Dorrevio.Net.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Dorrevio.Net.Managers.CloudReporting
{
    /// <summary>
    /// Each instance creates its own user manager and data access object, so nothing is shared
    /// between instances.
    /// </summary>
    public class CloudReportingManager
    {
        /// <summary>
        /// Used only by BeforeMailCheckCMS, for the CMS status query and for deactivation;
        /// QueueUpEmails builds its own UserManager for the machine lookup.
        /// </summary>
        private IUserManager _userManager;
        readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        Dorrevio.Net.DataAccess.CloudReporting.CloudReportingDataAccess cloudReportingDA = new Dorrevio.Net.DataAccess.CloudReporting.CloudReportingDataAccess();
        public enum EmailType
        {
            Daily,
            Weekly
        }

        /// <summary>
        /// The dependency is built here as a concrete UserManager, so it cannot be swapped without
        /// changing this constructor.
        /// </summary>
        public CloudReportingManager()
        {
            _userManager = new UserManager(new UserDataAccess());
        }

        public Dictionary<string, List<string>> GetDailyEmailSubscribers()
        {
            return cloudReportingDA.GetDailyEmailSubscribers();
        }

        public Dictionary<string, List<string>> GetWeeklyEmailSubscribers()
        {
            return cloudReportingDA.GetWeeklyEmailSubscribers();
        }

        /// <summary>
        /// Queues up emails
        /// </summary>
        /// <param name="projectId">Project identifier (passed to cloud reporting manager)</param>
        /// <param name="emailAddresses">List of email addresses to receive a report</param>
        /// <param name="type">Enum of Daily or Weekly reports</param>
        public void QueueUpEmails(string projectId, List<string> emailAddresses, EmailType type)
        {
            // projectId is converted outside BeforeMailCheckCMS's try/catch, so a non-numeric id
            // throws out of this method; a null id converts to 0, which the check treats as
            // invalid but still returns true for, so the report goes ahead.
            using (var logScope = new ScopeLog())
            {
                // Check if CMS is updated for account 
                if (!BeforeMailCheckCMS(Convert.ToInt32(projectId)))
                {
                    log.Info("Skipping report for account " + projectId + " (account inactive)");
                    return;
                }

                // This sets the window length: 7 days for weekly and 1 for daily.
                int numOfDaysToReport = type == EmailType.Weekly ? 7 : 1;

                string subject = type == EmailType.Weekly ? "Cloud Backup Weekly Report" : "Cloud Backup Daily Report";
                log.Debug("Mail subject - " + subject);
                var activityManager = new ActivityManager();
                // This list stays empty for daily reports, so only weekly reports can mark a
                // machine as having no backup configuration.
                List<int> agents = new List<int>();  //Contains the agents with no configuration for Weekly Emails
                var usrmgr = new UserManager(new UserDataAccess());

                //Get all machines in account
                var userMachineAgent = usrmgr.GetMachineAgentsForProject(projectId);
                // Disabled machines are dropped before the emptiness check, so an account whose
                // machines are all disabled gets no email at all.
                userMachineAgent.RemoveAll(x => x.IsDisabled == true);
                if (!userMachineAgent.Any())
                {
                    log.Info($"No email to send, Skipping report for account {projectId} (no agents found)");
                    return;
                }
                log.Debug(string.Format("Account {0} has {1} agents to report on", projectId, userMachineAgent.Count));
                if (type == EmailType.Weekly)
                {
                    agents = activityManager.GetAgentsWithoutBackUpConfiguration(projectId);
                    log.Debug(string.Format("Account {0} has {1} agents with no backup configuration", projectId, agents.Count));
                }

                // The window runs from midnight UTC numOfDaysToReport days ago to the end of
                // yesterday, so it ends before today starts. A daily run on day D covers all of
                // D-1; a weekly run covers D-7 through D-1.
                var today = DateTime.UtcNow.StartOfDay();
                var startSearch = today.AddDays(-numOfDaysToReport);
                var endSearch = DateTime.UtcNow.EndOfDay().AddDays(-1);

                // Get all backups, restores and cleanups in the account.
                List<BackupReport> backupReports = activityManager.GetHistoryForCloudReportingBackup(projectId, startSearch, endSearch);
                List<RestoreReport> restoreReports = activityManager.GetHistoryForCloudReportingRestore(projectId, startSearch, endSearch);
                List<CleanupReport> cleanupReports = activityManager.GetHistoryForCloudReportingCleanups(projectId, startSearch, endSearch);

                CloudReportingSummaryViewModel summaryViewModel = new CloudReportingSummaryViewModel();
                // Invariant culture keeps the period text the same whatever the server's regional
                // settings are.
                summaryViewModel.StartPeriod = startSearch.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                summaryViewModel.EndPeriod = endSearch.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

                // Separate by machine and create email contents
                foreach (var machine in userMachineAgent)
                {
                    log.Debug(string.Format("Processing content for email for account: {0} agent: {1}", projectId, machine.MachineName));

                    // Backups and cleanups are attributed by their source machine, but restores
                    // are attributed by their destination machine. A restore therefore appears
                    // under the machine it was restored onto.
                    var machineViewModel = new CloudReportingHistoryMachineViewModel(machine.MachineName);

                    //Backup list
                    foreach (var item in backupReports.Where(i => i.SourceMachine.ID == machine.ID))
                    {
                        var backupActivity = new CloudReportingHistoryBackupViewModel(item);
                        machineViewModel.lstOfBackupActivities.Add(backupActivity);
                    }

                    //Restore list
                    foreach (var item in restoreReports.Where(i => i.DestinationMachine.ID == machine.ID))
                    {
                        var restoreActivity = new CloudReportingHistoryRestoreViewModel(item);
                        machineViewModel.lstOfRestoreActivities.Add(restoreActivity);
                    }

                    //Cleanup list
                    foreach (var item in cleanupReports.Where(i => i.SourceMachine.ID == machine.ID))
                    {
                        var cleanupActivity = new CloudReportingHistoryCleanupViewModel(item);
                        machineViewModel.lstOfCleanupActivities.Add(cleanupActivity);
                    }


                    //Adding machine to "machine with activity" list
                    if (machineViewModel.lstOfBackupActivities.Any() || machineViewModel.lstOfRestoreActivities.Any() || machineViewModel.lstOfCleanupActivities.Any())
                    {
                        // Any single backup, restore or cleanup is enough to list the machine
                        // under activity.
                        summaryViewModel.MachinesWithActivity.Add(machineViewModel);
                    }


                    //Adding machine to "machine with NO activity" list
                    else
                    {
                        //Checking if the machine is in Weekly Email list (Agents without backup config...)
                        var result = agents.FirstOrDefault(x => x == machine.ID);
                        // FirstOrDefault on an int list yields 0 when nothing matches, so "result
                        // > 0" means the machine is in the list; this relies on machine IDs being
                        // positive.
                        if (result > 0) machineViewModel.IfBackUpConfigPresent = false;

                        summaryViewModel.MachinesWithoutActivity.Add(machineViewModel);
                    }

                }

                //order by machine names
                summaryViewModel.MachinesWithActivity = summaryViewModel.MachinesWithActivity.OrderBy(m => m.MachineName).ToList();
                summaryViewModel.MachinesWithoutActivity = summaryViewModel.MachinesWithoutActivity.OrderBy(m => m.MachineName).ToList();
                // The summary is complete here and is the same for every recipient.
                summaryViewModel.AccountId = projectId;

                // An empty address list sends nothing, but the CMS check and the history queries
                // have already run.
                foreach (var emailAddress in emailAddresses)
                {

                    log.Debug(string.Format("Sending email for account: {0} on address: {1}", projectId, emailAddress));

                    //create message to send to email queue
                    var message = new NotificationMessage(NotificationChannel.EMAIL);

                    //Generating the Body of the email
                    var gen = new EmailGenerator();
                    // Fully qualified because this class's nested EmailType enum hides the
                    // template library's EmailType.
                    string content = gen.Generate(summaryViewModel, Dorrevio.Net.Templates.Email.EmailType.MULTI, TemplateName.CloudReporting);

                    message.Subject = subject;
                    message.Body = content;
                    message.Recipients.Add(new NotificationAddressee(emailAddress, emailAddress));
                    // The sender name and address come from application settings, so every report
                    // uses the same sender.
                    message.Sender = new NotificationAddressee(AppSetting.Settings[WEBSITE_SETTING.API_EmailClient_Username.ToString()],
                        AppSetting.Settings[WEBSITE_SETTING.API_EmailClient_Email.ToString()]);
                    message.Status = Status.READY;
                    message.ContentType = ContentType.HTML;

                    //Sending Email to the Email ID
                    //Logging the success / failure of the same.
                    if (Dorrevio.Net.DataAccess.NotificationDataAccess.SendNotification(message))
                    {
                        log.Info(string.Format("Email sent for account: {0} on address: {1}", projectId, emailAddress));
                    }
                    else
                    {
                        // A failed send is only logged; the loop goes on to the remaining
                        // addresses with no retry.
                        log.Error(string.Format("Something went wrong while sending email for account: {0} on address: {1}", projectId, emailAddress));
                    }
                }
            }
        }

        /// <summary>
        /// Before sending backup report - check account is open or closed
        /// </summary>
        /// <param name="accountId">Account identifier</param>
        /// <returns>false if the account is closed in CMS, otherwise true</returns>
        private bool BeforeMailCheckCMS(int accountId)
        {
            // Returns false only when the CMS confirms the account is closed; every other outcome,
            // including errors, lets the report be sent.
            using (var logScope = new ScopeLog())
            {
                // The default is true, so an unchecked account is treated as open.
                bool status = true;
                try
                {

                    if (accountId > 0)
                    {
                        log.Debug("Valid account ID - " + accountId.ToString());
                    }
                    else
                    {
                        log.Error("Invalid account ID - " + accountId.ToString());
                        // A zero or negative id skips the CMS call entirely and reports the
                        // account as open.
                        return status;
                    }

                    string token = PrivateCloudAuth_v2_0.GetAdminAuthToken(logForErrorOnly: false);
                    if (!string.IsNullOrEmpty(token))
                    {
                        log.Debug("Checking CMS status for account " + accountId.ToString());
                        // The CMS query is made only when an admin token was obtained.
                        status = _userManager.GetAccountStatusInCms(accountId, token, "CloudReporting-WinService");

                        // Adding sleep time between two multiple consecutive request to avoid captcha
                        int waitTimeBetweenTwoRequests = (Convert.ToInt32(YamlConfManager.GetScalarValue("appSetting", "CMSRequestSleepTime"))) * 1000;
                        // The configured value is in seconds; for example, a value of 2 pauses
                        // this thread for 2000 ms after each CMS call. A non-numeric value throws,
                        // and the catch block then returns the status CMS gave.
                        System.Threading.Thread.Sleep(waitTimeBetweenTwoRequests);

                        if (!status)
                        {
                            log.Debug($"Proceeding to update domainusername table and deactivating the cloud account - {accountId.ToString()}");
                            // Deactivation happens before returning false. If it throws, the catch
                            // block still returns false for the closed account.
                            _userManager.DeactivateCloudAccount(accountId, false);
                            log.Debug("Updated domainusername table and deactivated account.");
                            log.Info("Key:CMS-ClosedAccount:  AccountId: " + accountId.ToString());
                            return false;
                        }
                    }
                    else
                    {
                        // Without a token the status stays true, so the report is sent unchecked.
                        log.Info($"Can't check CMS for account {accountId} (empty admin token)");
                    }
                    return status;
                }
                catch (Exception e)
                {
                    // Every exception is swallowed and, unless CMS reported the account closed,
                    // reported as an open account, so a CMS outage never blocks reports.
                    log.Error("BeforeMailCheckCMS, got into exception, returned " + status.ToString() + ". Account Id :" + accountId.ToString(), e);
                    return status;
                }
            }
        }

    }
}

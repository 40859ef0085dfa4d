/*
 * Drives a restore job through its life: completing, updating, starting and stopping it, and
 * reading its state, reports and file lists through one RestoreDataAccess instance. Most
 * operations first look up the restore's source datacenter. When that differs from the current
 * environment, they load the restore through the remote-agent query and refresh the source machine
 * and backup details from the sibling cloud backup service. Completing a restore stores the
 * report, sets the state and may email the configured address. Stopping a restore asks the
 * destination agent to stop when it is busy, then records a stop-requested report through the same
 * completion path.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.SiblingAPIs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Dorrevio.Net.Managers.Restores
{
    public class RestoreManager
    {
        /// <summary>
        /// Each manager instance owns its own data access object; instances are created freely,
        /// including a second one inside AddCompletionReportForStopRequested.
        /// </summary>
        Dorrevio.Net.DataAccess.RestoreDataAccess restoreDB = new Dorrevio.Net.DataAccess.RestoreDataAccess();

        public RestoreManager()
        {
        }

        /// <summary>
        /// Finishes a restore from an agent's report. The account id comes from the active login
        /// ticket, so a ticket must exist in the calling context. When rj is supplied, its
        /// SourceDatacenter is used as is and no datacenter lookup happens.
        /// </summary>
        public void CompleteRestore(RestoreReport report, Restore rj = null)
        {
            string accountId = LoginTicketManager.GetActiveLoginTicket().AccountID;
            report.AccountId = accountId;

            // Worked case: a COMPLETED report with NumErrors 3 is stored as PARTIAL_COMPLETE; with
            // NumErrors 0 it stays COMPLETED.
            if (report.CurrentState == RestoreState.COMPLETED && report.NumErrors > 0)
            {
                //
                // Means some files were not restored but parent directories were, so flag as a partial complete
                //
                report.CurrentState = RestoreState.PARTIAL_COMPLETE;
            }

            string sourceMachineDatacenter = null;

            // If rj is null, the restore could be created in this environment or another
            if (rj == null)
            {
                // A null or empty datacenter, or one equal to this environment, reads the local
                // restore row; any other value loads the restore remotely.
                sourceMachineDatacenter = this.GetRestoreSourceDatacenter(report.RestoreId);
                // If the backup we're restoring does not exist OR happens to be in the current environment, just grab from the restore table
                if (string.IsNullOrEmpty(sourceMachineDatacenter) || sourceMachineDatacenter == DorrevioUtil.GetWhereAmI())
                    rj = this.GetRestore(report.RestoreId);

                // Otherwise we'll need to hit the sibling cloud backup service to get the remote restore
                else
                {
                    rj = this.GetRestore(report.RestoreId, remote_call: true);

                    // Refresh the original backup's current machine data so we don't start the restore with stale information.
                    rj.SourceMachine = CloudBackup.GetMachineAgentRemote(rj.SourceMachine.ID, sourceMachineDatacenter);
                }
            }
            else
            {
                sourceMachineDatacenter = rj.SourceDatacenter;
            }
            // Both machines are copied onto the report before it is stored, so the stored report
            // and any notification carry them.
            report.SourceMachine = rj.SourceMachine;
            report.DestinationMachine = rj.DestinationMachine;

            // The report is stored first, then the restore row gets the same state, which may
            // already be downgraded to PARTIAL_COMPLETE.
            this.restoreDB.CompleteRestore(report);

            this.UpdateRestoreState(report.RestoreId, report.CurrentState);

            // Grab the email preferences for the backup configuration associated with this restore
            // so we can determine whether we should send them an email or not
            EmailPreferences emailPrefs = null;

            // Preferences come from the local backup configuration for a local or unknown source
            // datacenter, and from the sibling service's configuration otherwise.
            if (string.IsNullOrEmpty(sourceMachineDatacenter) || sourceMachineDatacenter == DorrevioUtil.GetWhereAmI())
            {
                AuthorizationManager authManager = new AuthorizationManager(new Dorrevio.Net.DataAccess.Security.Authorization.AuthorizationDataAccess());
                BackupConfigurationManager configManager = new BackupConfigurationManager(authManager);
                emailPrefs = configManager.GetEmailPreferences(rj.BackupConfigurationId);
            }
            else
            {
                //  Extract the cloudFilesToken/X-Auth-Token from where the cloud backup API call originated
                string cloudFilesToken = Dorrevio.Net.Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket().CloudFilesToken;

                emailPrefs = CloudBackup.GetBackupConfigurationRemote(rj.BackupConfigurationId, sourceMachineDatacenter).NotificationPreferences;
            }


            // There may not be a backup configuration associated with the backup, so only send an email if emailPrefs is not null
            if (emailPrefs != null)
            {
                bool sendEmail = false;

                // Only COMPLETED and FAILED can trigger mail: a PARTIAL_COMPLETE or STOP_REQUESTED
                // report sends nothing, even when CompletedNotification is true.
                if (report.CurrentState == RestoreState.COMPLETED && emailPrefs.CompletedNotification)
                    sendEmail = true;
                else if (report.CurrentState == RestoreState.FAILED && emailPrefs.FailedNotification)
                    sendEmail = true;

                if (sendEmail)
                {
                    // Send the restore report
                    // Notify this machine of the restore report to send, not the remote machine
                    List<string> emails = new List<string>();
                    emails.Add(emailPrefs.EmailAddress);
                    // A single recipient, the preference's address, is notified from this
                    // environment through the dedicated email channel.
                    NotificationManager.NotifyRestoreReport(emails, report, NotificationChannel.DEDICATED_EMAIL);
                }
            }
        }

        /// <summary>
        /// Saves a restore only while it is still in CREATION. Both machines must be set, or an
        /// INVALID_ARGUMENT exception is thrown before any state lookup.
        /// </summary>
        public void UpdateRestore(Restore rj)
        {
            if (rj.SourceMachine == null || rj.DestinationMachine == null)
                throw DorrevioException.LogException("Missing Source/Destination Restore Parameters for Updating a Restore", ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.INFO, new Exception());

            //
            // Make sure the restore (assume it belongs to the same datacenter) is indeed in the creation state before
            // we call update
            //
            var state = this.GetRestoreState(rj.ID);
            // A restore with no stored state (null) is treated like one past creation and is not
            // written.
            if (state != null && state == RestoreState.CREATION)
            {
                this.restoreDB.UpdateRestore(rj);
            }
            else
            {
                throw DorrevioException.LogException("Cannot update a restore that is past creation state.", ERROR_CODE.AUTHORIZATION_FAILURE, ERROR_SEVERITY.WARNING, new Exception());
            }
        }

        /// <summary>
        /// Saves the encrypted password on a restore still in CREATION, checks the destination
        /// path, then hands the job to the destination machine's agent along with the source
        /// datacenter.
        /// </summary>
        public void StartRestore(int restoreId, string encryptedPassword)
        {
            // First, collect all of the information.
            string sourceDatacenter = this.GetRestoreSourceDatacenter(restoreId);
            // Any non-empty source datacenter that differs from this environment's name takes the
            // remote load path.
            bool remoteCall = !string.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI();
            Restore rj = this.GetRestore(restoreId, remote_call: remoteCall);

            // Only a restore in CREATION gets the password stored; in later states the stored
            // value is left alone, yet the supplied password is still passed to the agent.
            if (rj.RestoreState == RestoreState.CREATION)
            {
                rj.EncryptedPassword = encryptedPassword;
                this.UpdateRestore(rj);
            }

            // make sure destination path is not null if destination machine is different than source
            if (rj.DestinationMachine.ID != rj.SourceMachine.ID && string.IsNullOrEmpty(rj.DestinationPath))
                throw DorrevioException.LogException("You cannot restore to the original location when restoring to a different system.", ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.WARNING, new Exception());


            // The destination machine's agent performs the restore, so the agent manager is keyed
            // by that machine's AgentKey.
            MachineAgent machine = rj.DestinationMachine;
            Agent.AgentManager am = new Agent.AgentManager(machine.AgentKey);
            am.StartRestore(restoreId, encryptedPassword, sourceDatacenter, rj);

        }

        /// <summary>
        /// The destination agent's status is fetched fresh. The stop command is sent only when the
        /// status reads IN_BACKUP_OR_RESTORE, but STOP_REQUESTED and its report are recorded in
        /// every case.
        /// </summary>
        public void StopRestore(int restoreId)
        {
            //
            // Make sure the agent is online, then make the request
            //

            String sourceDatacenter = this.GetRestoreSourceDatacenter(restoreId);
            bool remoteCall = !string.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI();
            Restore rj = this.GetRestore(restoreId, remote_call: remoteCall);
            String rseAgentKey = rj.DestinationMachine.AgentKey;
            var am_rse = new Dorrevio.Net.Managers.Agent.AgentManager(rseAgentKey);
            var rse = am_rse.GetMachineAgent(rseAgentKey, getAgentStatus: true, getVaultSize: false);

            var status = rse.Status;
            // Status is held as a string, so it is compared with the enum value's name.
            if (status == AgentStatus.IN_BACKUP_OR_RESTORE.ToString())
            {
                var am = new Dorrevio.Net.Managers.Agent.AgentManager(rse.AgentKey);
                am.StopRestore(restoreId);
            }

            //
            // Update the restore status
            //
            rj.RestoreState = RestoreState.STOP_REQUESTED;
            this.AddCompletionReportForStopRequested(rj);
        }

        /// <summary>
        /// Persists the stop-requested state, then completes the restore with a zero-count,
        /// zero-error report. Finally it raises the stopped event keyed by the destination agent
        /// key.
        /// </summary>
        private void AddCompletionReportForStopRequested(Restore rj)
        {
            this.UpdateRestoreState(rj.ID, rj.RestoreState);

            RestoreManager rm = new RestoreManager();
            RestoreReport report = new RestoreReport();
            report.NumBytesRestored = 0;
            report.NumFilesRestored = 0;
            report.RestoreId = rj.ID;
            report.CurrentState = rj.RestoreState;
            // The restore's last-update time, converted to UTC, stands as the start; the end and
            // LUD are the current UTC time.
            report.StartedTime = rj.LUD.ToUniversalTime();
            report.EndedTime = DateTime.UtcNow;
            report.LUD = DateTime.UtcNow;
            report.ReasonCode = AgentErrorCode.USER_REQUEST;
            report.NumErrors = 0;
            report.Diagnostics = String.Empty;
            // Passing rj skips the datacenter lookup in CompleteRestore and reuses
            // rj.SourceDatacenter; the state is written again there with the same value.
            rm.CompleteRestore(report, rj);

            string dcOfTheRestore = rj.DestinationMachine.AgentKey;
            Dorrevio.Net.DataAccess.RSEDataAccess.RaiseRestoreStopped(dcOfTheRestore, rj.ID);
        }

        /// <summary>
        /// @param int restoreId
        /// Method updates a restore state to the one specified
        /// </summary>
        public void UpdateRestoreState(int restoreId, RestoreState currentState)
        {
            this.restoreDB.UpdateRestoreState(restoreId, currentState);

        }

        public string GetRestoreSourceDatacenter(int restoreId)
        {
            return this.restoreDB.GetRestoreSourceDatacenter(restoreId);
        }

        public RestoreState? GetRestoreState(int restoreId)
        {
            return this.restoreDB.GetRestoreState(restoreId);
        }

        /// <summary>
        /// Local reads return the stored row. Remote reads take the machines from the remote-agent
        /// query, refresh SourceMachine from the sibling service, then fill SnapShotId, and fill
        /// SnapShotDate with the backup report's EndedTime.
        /// </summary>
        public Restore GetRestore(int restoreId, bool remote_call = false)
        {
            if (!remote_call)
                return this.restoreDB.GetRestore(restoreId);

            // Returns the Restore object with source and destination machine agents populated
            Restore restore = this.restoreDB.GetRestoreRemoteAgent(restoreId);

            // Refresh the original backup's current machine data so we don't start the restore with stale data      
            restore.SourceMachine = CloudBackup.GetMachineAgentRemote(restore.SourceMachine.ID, restore.SourceDatacenter);

            // Retreive the specific backup report so we can pass in the SnapshotId and the Datacenter to query it from in the future (if needed)
            BackupReport backupReport = CloudBackup.GetBackupReportRemote(restore.BackupId, restore.SourceDatacenter, restore.SourceMachine);
            restore.SnapShotId = backupReport.SnapshotId;
            restore.SnapShotDate = backupReport.EndedTime;

            return restore;

        }

        public int CreateRestoreFile(RestoreFile rf)
        {
            using (new ScopeLog())
            {
                return this.restoreDB.InsertRestoreFile(rf);
            }
        }

        /// <summary>
        /// The owning restore id is read first, while the file row still exists, and is returned to
        /// the caller.
        /// </summary>
        public int DeleteRestoreFile(int fileId)
        {
            int restoreId = this.restoreDB.GetRestoreIdForRestoreFileId(fileId);
            this.restoreDB.DeleteRestoreFile(fileId);
            return restoreId;
        }

        public List<RestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter)
        {
            return this.restoreDB.GetRestoreFilesForRestore(restoreId, filter);
        }

        public RestoreReport GetCompletedRestoreReport(int restoreId)
        {
            // Check if restore came from a different environment, and get a report from wherever default or legacylinux restores run
            String sourceMachineDatacenter = this.GetRestoreSourceDatacenter(restoreId);
            // An empty source datacenter or one equal to this environment reads the local report;
            // every other case goes through the remote-agent query.
            if (string.IsNullOrEmpty(sourceMachineDatacenter) || sourceMachineDatacenter == DorrevioUtil.GetWhereAmI())
                return this.restoreDB.GetCompletedRestoreReport(restoreId);

            RestoreReport report = this.restoreDB.GetCompletedRestoreReportRemoteAgent(restoreId);

            report.SourceMachine = CloudBackup.GetMachineAgentRemote(report.SourceMachine.ID, sourceMachineDatacenter);

            // The restore point is the EndedTime of the backup the restore was taken from, fetched
            // from the source datacenter.
            report.RestorePoint = CloudBackup.GetBackupReportRemote(report.BackupId, sourceMachineDatacenter, report.SourceMachine).EndedTime;

            return report;
        }

    }
}

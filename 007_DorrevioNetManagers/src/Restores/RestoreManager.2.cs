using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Notification;
using System.Security.Authentication;
using Dorrevio.Net.Models.Restores;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.SiblingAPIs;
using System;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.DataAccessException;

namespace Dorrevio.Net.Managers.Restores
{
    /// <summary>
    /// Manager class for Restores
    /// </summary>
    public class RestoreManager
    {

        #region Member variables

        RestoreDataAccess restoreDB = new RestoreDataAccess();

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public RestoreManager()
        {

        }
        #endregion

        #region Public methods

        /// <summary>
        /// Complete the restore and generate report
        /// </summary>
        /// <param name="report">RestoreReport object</param>
        public void CompleteRestore(RestoreReport report,Restore rj=null)
        {
            string accountId = LoginTicketManager.GetActiveLoginTicket().AccountID;
            
            report.AccountId = accountId;

            if(report.CurrentState == RestoreState.Complete && report.NumErrors>0)
            {
                report.CurrentState = RestoreState.CompleteWithErrors;
            }

            String fetchedSourceDatacenter = null;

            if (rj==null)
            {
                string sourceDataCenter = fetchedSourceDatacenter = this.GetRestoreSourceDatacenter(report.RestoreId);
                string current_dc = DorrevioUtil.GetWhereAmI();

                 // If a source datacenter is not specified, or if its the same as current dc, get the restore locally
                if (string.IsNullOrEmpty(sourceDataCenter) || sourceDataCenter == current_dc)
                {
                    rj = GetRestore(report.RestoreId);
                }
                else
                {
                    rj = GetRestore(report.RestoreId, true);

                    // If the restore is remote, populate the sites with remote data up front as well to reduce db calls later
                    rj.SourceMachine = CloudBackup.GetMachineAgentRemote(rj.SourceMachine.ID, sourceDataCenter);

                }

            } else
            {
                fetchedSourceDatacenter = rj.SourceDatacenter;
            }



            report.SourceMachine = rj.SourceMachine;
            report.DestinationMachine = rj.DestinationMachine;
            this.restoreDB.CompleteRestore(report);

            //Update the restore to completed
            this.UpdateRestoreState(report.RestoreId, report.CurrentState);

            EmailPreferences ep;

            if (string.IsNullOrEmpty(fetchedSourceDatacenter) || fetchedSourceDatacenter == DorrevioUtil.GetWhereAmI())
            {
                var backupManager = new BackupConfigurationManager(
                    new AuthorizationManager(new AuthorizationDataAccess())
                );
                ep = backupManager.GetEmailPreferences(rj.BackupConfigurationId);
            } else
            {
                string cftoken = LoginTicketManager.GetActiveLoginTicket().CloudFilesToken;
                BackupConfiguration bc2 = CloudBackup.GetBackupConfigurationRemote(rj.BackupConfigurationId, fetchedSourceDatacenter);
                ep = bc2.NotificationPreferences;

            }

            if (ep != null)
            {
                bool send = false;
                if(report.CurrentState == RestoreState.Complete && ep.CompletedNotification)
                {
                    send = true;
                } else if (report.CurrentState == RestoreState.Failed && ep.FailedNotification)
                {
                    send = true;
                }

                if(send)
                {
                    NotificationManager.NotifyRestoreReport(new List<string>() { ep.EmailAddress }, report, NotificationChannel.Email);
                }
            }

        }


        /// <summary>
        /// Update a restore entry
        /// </summary>
        /// <param name="rj">Restore</param>
        public void UpdateRestore(Restore rj)
        {
            if(rj.SourceMachine==null || rj.DestinationMachine==null)
            {
                throw DorrevioException.LogException("Missing Source/Destination Restore Parameters for Updating a Restore", ERROR_CODE.INVALID_INPUT, ERROR_SEVERITY.INFO, new Exception());
            }

            RestoreState? restoreState = GetRestoreState(rj.ID);

            //Only can edit a Restore in the Created state
            if(restoreState!=null && restoreState==RestoreState.Created)
            {
                this.restoreDB.UpdateRestore(rj);
            } else
            {
                throw DorrevioException.LogException("Cannot update a restore that is past creation state.", ERROR_CODE.ACCESS_TOKEN_DOES_NOT_HAVE_ACCESS_TO_SLICE, ERROR_SEVERITY.CRITICAL, new Exception());
            }
            
        }

        /// <summary>
        /// Start the restore process
        /// </summary>
        /// <param name="restoreId">int restore guid</param>
        public void StartRestore(int restoreId, string encryptedPassword)
        {
            string sourceDatacenter = GetRestoreSourceDatacenter(restoreId);
            bool remote_call = !string.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI();

            var restore = GetRestore(restoreId, remote_call);

            //Save the password if its in the "Created" state, overwrite the existing one
            if (restore.RestoreState == RestoreState.Created)
            {
                restore.EncryptedPassword = encryptedPassword;
                UpdateRestore(restore);
            }

            //recheck the validity of the path

            if(restore.DestinationMachine.ID!=restore.SourceMachine.ID && string.IsNullOrEmpty(restore.DestinationPath))
            {
                throw DorrevioException.LogException("You cannot restore to the original location when restoring to a different system.", ERROR_CODE.INVALID_INPUT, ERROR_SEVERITY.CRITICAL, new Exception());
            }

            #region StartRestoreProcess

            AgentManager man = new AgentManager(restore.DestinationMachine.AgentKey);

            man.StartRestore(restoreId, encryptedPassword,
                sourceDatacenter,
                restore);

            #endregion
        }

        public void StopRestore(int restoreId)
        {
            string sourceDatacenter = GetRestoreSourceDatacenter(restoreId);
            bool remote_call = !string.IsNullOrEmpty(sourceDatacenter) && sourceDatacenter != DorrevioUtil.GetWhereAmI();

            var restore = GetRestore(restoreId, remote_call);

            #region ChangeStopRequest

            //This changes the restore state to Stop Requested

            AgentManager man = new AgentManager(restore.DestinationMachine.AgentKey);

            MachineAgent agent = man.GetMachineAgent(restore.DestinationMachine.AgentKey, true, false, false);

            if(agent.Status == AgentStatus.Gone.ToString())
            {
                AgentManager remoteManager = new AgentManager(agent.AgentKey);
                remoteManager.StopRestore(restoreId);
            }

            restore.RestoreState = RestoreState.StopRequested;

            AddCompletionReportForStopRequested(restore);

            #endregion
        }

        private void AddCompletionReportForStopRequested(Restore rj)
        {
            UpdateRestoreState(rj.ID, rj.RestoreState);

            RestoreManager rman = new RestoreManager();
            RestoreReport rp = new RestoreReport();

            //Populate stopped report

            rp.NumBytesRestored = 0;
            rp.NumFilesRestored = 0;
            rp.RestoreId = rj.ID;
            rp.CurrentState = rj.RestoreState;
            rp.StartedTime = rj.LUD.ToUniversalTime();
            rp.EndedTime = DateTime.UtcNow;
            rp.LUD = DateTime.UtcNow;
            rp.ReasonCode = AgentErrorCode.Success;
            rp.NumErrors = 0;
            rp.Diagnostics = "";

            rman.CompleteRestore(rp,rj);

            RSEDataAccess.RaiseRestoreStopped(rj.DestinationMachine.AgentKey, rj.ID);

        }

        /// <summary>
        /// Update Restore state to the one provided as a param
        /// </summary>
        /// <param name="restoreId"></param>
        /// <param name="currentState"></param>
        public void UpdateRestoreState(int restoreId, RestoreState currentState)
        {
            this.restoreDB.UpdateRestoreState(restoreId, currentState);
        }

        /// <summary>
        /// Get the source dc for a restore from the restore table
        /// </summary>
        /// <param name="restoreId"></param>
        /// <returns></returns>
        public string GetRestoreSourceDatacenter(int restoreId)
        {
            return this.restoreDB.GetRestoreSourceDatacenter(restoreId);
        }

        /// <summary>
        /// Get Restore's state from the restore_job table
        /// </summary>
        /// <param name="restoreId"></param>
        /// <returns></returns>
        public RestoreState? GetRestoreState(int restoreId)
        {
            return restoreDB.GetRestoreState(restoreId);
        }

        /// <summary>
        /// Read a restore entry
        /// </summary>
        /// <param name="restoreId">int restore guid</param>
        /// <returns>Restore object</returns>
        public Restore GetRestore(int restoreId, bool remote_call=false)
        {
            if (!remote_call) return restoreDB.GetRestore(restoreId); // local restore

            //Get the restore directly from the restoreDB. Furhter Calcs depend upon getting the local fields fetched
            Restore restoreRemoteFetchedDetails =  restoreDB.GetRestoreRemoteAgent(restoreId);

            //Get the machine using the CloudBackup API
            restoreRemoteFetchedDetails.SourceMachine = CloudBackup.GetMachineAgentRemote(restoreRemoteFetchedDetails.SourceMachine.ID, restoreRemoteFetchedDetails.SourceDatacenter);
            BackupReport backupReport = CloudBackup.GetBackupReportRemote(restoreRemoteFetchedDetails.BackupId, restoreRemoteFetchedDetails.SourceDatacenter, restoreRemoteFetchedDetails.SourceMachine);

            //InsertBackupReport gives Snapshot ID. And the end-time is the snapshot date time.
            restoreRemoteFetchedDetails.SnapShotId = backupReport.SnapshotId;
            restoreRemoteFetchedDetails.SnapShotDate = backupReport.EndedTime;


            return restoreRemoteFetchedDetails; //remote restore
        }

        /// <summary>
        /// Create a RestoreFile entrry for a restore job
        /// </summary>
        /// <param name="rf">RestoreFile</param>
        public int CreateRestoreFile(RestoreFile rf)
        {
            using (new ScopeLog())
            {
                return this.restoreDB.InsertRestoreFile(rf);
            }
        }

        /// <summary>
        /// Delete a RestoreFile entry on the basis of the id
        /// </summary>
        /// <param name="fileId">int file id</param>
        public int DeleteRestoreFile(int fileId)
        {
            int restoreId = this.restoreDB.GetRestoreIdForRestoreFileId(fileId);
            this.restoreDB.DeleteRestoreFile(fileId);

            return restoreId;
        }

        /// <summary>
        /// Get RestoreFiles that are selcted for this restore
        /// </summary>
        /// <param name="restoreId">int restore id</param>
        /// <returns>filtered collection of RestoreFile objects</returns>
        public List<RestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter)
        {
            return this.restoreDB.GetRestoreFilesForRestore(restoreId, filter);
        }

        /// <summary>
        /// Retrieve a restore report using RestoreId.
        /// </summary>
        /// <param name="restoreId"></param>
        /// <returns></returns>
        public RestoreReport GetCompletedRestoreReport(int restoreId)
        {

            string sourceDatacenter = GetRestoreSourceDatacenter(restoreId);
            if (string.IsNullOrEmpty(sourceDatacenter) || sourceDatacenter == DorrevioUtil.GetWhereAmI())
            {
                return this.restoreDB.GetCompletedRestoreReport(restoreId); // local restore
            }

            //Report is coming from another Datacenter, and so fetch from restoreDB agent. 
            RestoreReport restoreReport = this.restoreDB.GetCompletedRestoreReportRemoteAgent(restoreId);

            //Get the machine using the CloudBackup API, remote call returns the right source machine.
            restoreReport.SourceMachine = CloudBackup.GetMachineAgentRemote(restoreReport.SourceMachine.ID, sourceDatacenter);

            //Fetch the backup report and get the restore point.
            restoreReport.RestorePoint = CloudBackup.GetBackupReportRemote(restoreReport.BackupId, sourceDatacenter, restoreReport.SourceMachine).EndedTime;

            return restoreReport; //remote restore

        }


        #endregion

    }
}

using log4net;
using System;
using System.Collections.Generic;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.Managers.Cleanup
{
    /// <summary>
    /// Cleanup Manger to handle cleanup business transactions
    /// </summary>
    public class CleanupManager : ICleanupManager
    {
        /// <summary>
        /// Cleanup Data Access
        /// </summary>
        private readonly ICleanupDataAccess _cleanupDataAccess;

        /// <summary>
        /// MachineAgent Data Access
        /// </summary>
        private readonly IMachineAgentDataAccess _machineAgentDataAccess;

        /// <summary>
        /// Authorization Manager
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager;

        /// <summary>
        /// Constructor of CleanupManager
        /// </summary>
        /// <param name="cleanupDataAccess"> cleanup data access</param>
        /// <param name="machineAgentDataAccess">machine agent data access</param>
        /// <param name="authorizationManager">Authorization manager data</param>
        public CleanupManager(ICleanupDataAccess cleanupDataAccess, IMachineAgentDataAccess machineAgentDataAccess, IAuthorizationManager authorizationManager)
        {
            _cleanupDataAccess = cleanupDataAccess;
            _machineAgentDataAccess = machineAgentDataAccess;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// This method Purge the Snapshot of the MachineAgent specified in snapshotIds
        /// </summary>
        /// <param name="machineAgentId">Id of Machine Agent</param>
        /// <param name="snapshotIds">Array of snapshot Ids</param>
        public void PurgeSnapshots(int machineAgentId, int[] snapshotIds)
        {
            // A null or empty list of IDs is a no-op, so callers can pass a report's
            // PurgedSnapshotIds as is.
            if (snapshotIds == null || snapshotIds != null && snapshotIds.Length == 0)
                return;

            _cleanupDataAccess.PurgeSnapshots(machineAgentId, snapshotIds, true);
        }

        /// <summary>
        /// Create a cleanup
        /// </summary>
        /// <param name="machineAgentId">Machine Agent Id To create cleanup</param>
        /// <returns>Id of the created cleanup</returns>
        public int CreateCleanup(int machineAgentId)
        {
            using (new ScopeLog())
            {
                return _cleanupDataAccess.CreateCleanup(machineAgentId, CleanupReport.CleanupStates.Pending);
            }
        }

        /// <summary>
        /// Start A Cleanup
        /// </summary>
        public void StartCleanup(int cleanupId, string encryptedPassword)
        {
            using (new ScopeLog())
            {
                // The state is reset to Pending before the agent is notified, so a restarted
                // cleanup does not keep an earlier state.
                SetCleanupState(CleanupReport.CleanupStates.Pending, cleanupId);

                int machineId = _cleanupDataAccess.GetCleanupMachine(cleanupId);
                
                AgentManager agentManager = new AgentManager(_machineAgentDataAccess, _authorizationManager);

                MachineAgent machine = agentManager.GetMachineAgent(machineId);
                string key = machine.AgentKey;

                ConfigurationManager configurationManager = new ConfigurationManager(_authorizationManager);
                var volume = configurationManager.GetVolumes(machine);
                volume[0].Password = encryptedPassword;
                
                RSEDataAccess.NotifyStartCleanup(key, cleanupId, volume[0]);
            }
        }

        /// <summary>
        /// Stop A Cleanup
        /// </summary>
        public void StopCleanup(int cleanupId)
        {
            using (new ScopeLog())
            {
                // The state is marked aborted and a zero-byte report is stored before the agent is
                // told to stop. The request is therefore recorded even if the notification fails.
                SetCleanupState(CleanupReport.CleanupStates.AbortedOnRequest, cleanupId);

                int machineId = _cleanupDataAccess.GetCleanupMachine(cleanupId);

                AgentManager agentManager = new AgentManager(_machineAgentDataAccess, _authorizationManager);
                MachineAgent machine = agentManager.GetMachineAgent(machineId);

                CleanupReport cleanUpReport = new CleanupReport();
                cleanUpReport.CleanupReportId = cleanupId;
                cleanUpReport.CleanupState = CleanupReport.CleanupStates.AbortedOnRequest;
                cleanUpReport.Reason = "CloudUser cancelled.";
                cleanUpReport.FileBytesAfter = 0;
                cleanUpReport.FileBytesBefore = 0;
                cleanUpReport.SourceMachine = machine;
                cleanUpReport.StartedTime = DateTime.UtcNow;
                cleanUpReport.EndedTime = DateTime.UtcNow;

                // This goes through AddCleanupReport, so it also purges PurgedSnapshotIds, which
                // is null on this new report and so has no effect.
                AddCleanupReport(cleanUpReport);

                RSEDataAccess.NotifyStopCleanup(machine.AgentKey, cleanupId);
                RSEDataAccess.RaiseCleanupStopped(machine.AgentKey, cleanupId);
            }
        }

        /// <summary>
        /// Queue a Cleanup
        /// </summary>
        /// <param name="cleanupId"></param>
        public void QueueCleanup(int cleanupId)
        {
            using (new ScopeLog())
            {
                SetCleanupState(CleanupReport.CleanupStates.Queued, cleanupId);
            }
        }

        /// <summary>
        /// Need to change Cleanup State into InProgress
        /// </summary>
        /// <param name="cleanupId">cleanup id</param>
        public void CleanupInProgress(int cleanupId)
        {
            using (new ScopeLog())
            {
                SetCleanupState(CleanupReport.CleanupStates.InProgress, cleanupId);
            }
        }

        /// <summary>
        /// Set the Cleanup State
        /// </summary>
        /// <param name="cleanupState">Cleanup State that has to be set</param>
        /// <param name="cleanupId">Id of Cleanup Report</param>
        private void SetCleanupState(CleanupReport.CleanupStates cleanupState, int cleanupId)
        {
            using (new ScopeLog())
            {
                int machineId = _cleanupDataAccess.GetCleanupMachine(cleanupId);

                _cleanupDataAccess.SetCleanupState(cleanupState, cleanupId, machineId);
            }
        }

        /// <summary>
        /// Get the Completed Cleanup Report
        /// </summary>
        /// <param name="cleanupId">Cleanup Report Id for which need to get the Report</param>
        /// <returns>Cleanup Report</returns>
        public CleanupReport GetCompletedCleanupReport(int cleanupId)
        {
            var report = _cleanupDataAccess.GetCompletedCleanupReport(cleanupId);

            if (report == null)
            {
                return null;
            }

            // Unless APIVisibility is "internal" (any case), exception details are blanked in the
            // returned report. The setting must be present or ToLowerInvariant throws.
            if (YamlConfManager.GetScalarValue("appSetting", "APIVisibility").ToLowerInvariant() != "internal")
            {
                if (report.ErrorList != null && report.ErrorList.Count > 0)
                {
                    foreach (CleanupReportErrorList errorList in report.ErrorList)
                    {
                        errorList.ExceptionCode = 0;
                        errorList.ExceptionDesc = null;
                        errorList.ExceptionDetails = null;
                    }
                }
            }

            return report;
        }

        ///<summary>
        /// Add report after cleanup finished
        /// </summary>
        /// <param name="cleanupReport">cleanup report</param>
        public void AddCleanupReport(CleanupReport cleanupReport)
        {
            // A Completed report that carries errors is stored as CompletedWithErrors, so callers
            // may pass Completed regardless of errors.
            if (cleanupReport.CleanupState == CleanupReport.CleanupStates.Completed &&
                cleanupReport.ErrorList != null && cleanupReport.ErrorList.Count > 0)
            {
                cleanupReport.CleanupState = CleanupReport.CleanupStates.CompletedWithErrors;
            }
            // The report is saved before its snapshots are purged. SourceMachine must be set, or
            // an exception is thrown after the report is already saved and nothing is purged.
            _cleanupDataAccess.AddCleanupReport(cleanupReport);
            int machineAgentId = cleanupReport.SourceMachine.ID; 
            PurgeSnapshots(machineAgentId, cleanupReport.PurgedSnapshotIds);
        }

        /// <summary>
        /// Get the list of Queued cleanups
        /// </summary>
        /// <param name="machineAgentId">Id of machine agent</param>
        /// <returns>List of cleanup reports queued</returns>
        public List<CleanupReport> GetQueuedCleanups(int machineAgentId)
        {
            return _cleanupDataAccess.GetQueuedCleanups(machineAgentId);
        }

        /// <summary>
        /// Get the list of Running cleanups
        /// </summary>
        /// <param name="machineAgentId">Id of machine agent</param>
        /// <returns>List of cleanup reports running</returns>
        public List<CleanupReport> GetRunningCleanups(int machineAgentId)
        {
            return _cleanupDataAccess.GetRunningCleanups(machineAgentId);
        }
    }

}

/*
 * Manages cleanup jobs for a machine agent: it creates them, starts and stops them, changes their
 * state and records their reports. Start and stop look up the job's machine agent and notify that
 * agent through RSEDataAccess. Every state change first resolves the job's machine ID and then
 * writes the state for that pair. Recording a report can downgrade its state and then purges the
 * snapshots it lists. Completed reports have their error details blanked unless the API visibility
 * setting is "internal".
 */
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Utility;
using System.Collections.Generic;

namespace Dorrevio.Net.Managers.Cleanup
{
    public class CleanupManager : ICleanupManager
    {
        private readonly ICleanupDataAccess _cleanupDataAccess;
        private readonly IMachineAgentDataAccess _machineAgentDataAccess;
        private readonly IAuthorizationManager _authorizationManager;


        public CleanupManager(
            ICleanupDataAccess cleanupDataAccess,
            IMachineAgentDataAccess machineAgentDataAccess,
            IAuthorizationManager authorizationManager)
        {
            _cleanupDataAccess = cleanupDataAccess;
            _machineAgentDataAccess = machineAgentDataAccess;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Null or empty snapshot arrays return without touching data access.
        /// </summary>
        public void PurgeSnapshots(int machineAgentId, int[ ] snapshotIds)
        {
            if (null == snapshotIds || ( null != snapshotIds && 0 == snapshotIds.Length ))
                return;
            _cleanupDataAccess.PurgeSnapshots(machineAgentId, snapshotIds, true);
        }

        /// <summary>
        /// Returns the identifier that data access assigns to the new NEW_CLEANUP row.
        /// </summary>
        public int CreateCleanup(int machineAgentId)
        {
            using (var logScope = new ScopeLog())
            {
                return _cleanupDataAccess.CreateCleanup(machineAgentId, CleanupReport.CleanupStates.NEW_CLEANUP);
            }
        }

        public void StartCleanup(int cleanupId, string encryptedPassword)
        {
            using (var logScope = new ScopeLog())
            {
                // The state is reset to NEW_CLEANUP before the agent is told to start.
                this.SetCleanupState(CleanupReport.CleanupStates.NEW_CLEANUP, cleanupId);

                int machineAgentId = _cleanupDataAccess.GetCleanupMachine(cleanupId);
                AgentManager am = new AgentManager(_machineAgentDataAccess, _authorizationManager);
                MachineAgent machineAgent = am.GetMachineAgent(machineAgentId);
                string agentKey = machineAgent.AgentKey;

                ConfigurationManager cm = new ConfigurationManager(_authorizationManager);
                List<VolumeConfiguration> list = cm.GetVolumes(machineAgent);
                // Only the first volume is sent, and its password is replaced with the given
                // encrypted one. A machine with no volumes makes this indexing throw before the
                // agent is notified.
                list[0].Password = encryptedPassword;

                RSEDataAccess.NotifyStartCleanup(agentKey, cleanupId, list[0]);
            }
        }

        public void StopCleanup(int cleanupId)
        {
            using (var logScope = new ScopeLog())
            {
                // The state is changed first; a synthetic report is then stored, and the agent is
                // notified only after that.
                SetCleanupState(CleanupReport.CleanupStates.CLOUDUSER_REQUESTED, cleanupId);

                int machineAgentId = _cleanupDataAccess.GetCleanupMachine(cleanupId);
                AgentManager am = new AgentManager(_machineAgentDataAccess, _authorizationManager);
                MachineAgent machineAgent = am.GetMachineAgent(machineAgentId);

                CleanupReport report = new CleanupReport();
                report.CleanupReportId = cleanupId;
                report.CleanupState = CleanupReport.CleanupStates.CLOUDUSER_REQUESTED;
                report.Reason = "CloudUser cancelled.";
                // Zero byte counts and identical start and end times mark this as a cancellation
                // record rather than a measured run.
                report.FileBytesAfter = 0;
                report.FileBytesBefore = 0;
                report.SourceMachine = machineAgent;
                report.StartedTime = System.DateTime.UtcNow;
                report.EndedTime = System.DateTime.UtcNow;

                this.AddCleanupReport(report);
                // The stop request and the stopped event both use the agent's key, so the machine
                // agent must resolve for the stop to go through.
                RSEDataAccess.NotifyStopCleanup(machineAgent.AgentKey, cleanupId);
                RSEDataAccess.RaiseCleanupStopped(machineAgent.AgentKey, cleanupId);
            }
        }


        public void QueueCleanup(int cleanupId)
        {
            using (var logScope = new ScopeLog())
            {
                this.SetCleanupState(CleanupReport.CleanupStates.QUEUED, cleanupId);
            }
        }

        public void CleanupInProgress(int cleanupId)
        {
            using (var logScope = new ScopeLog())
            {
                this.SetCleanupState(CleanupReport.CleanupStates.IN_PROGRESS, cleanupId);
            }
        }

        /// <summary>
        /// Each state change costs an extra lookup, because the data access call needs the machine
        /// ID as well as the cleanup ID.
        /// </summary>
        private void SetCleanupState(CleanupReport.CleanupStates cleanupState, int cleanupId)
        {
            using (var logScope = new ScopeLog())
            {
                int machineAgentId = _cleanupDataAccess.GetCleanupMachine(cleanupId);
                _cleanupDataAccess.SetCleanupState(cleanupState, cleanupId, machineAgentId);
            }
        }


        public CleanupReport GetCompletedCleanupReport(int cleanupId)
        {
            var report = _cleanupDataAccess.GetCompletedCleanupReport(cleanupId);
            if (report == null)
            {
                return null;
            }

            // Any value other than "internal", in any letter case, strips the exception code,
            // description and details from every error on the returned object.
            if (YamlConfManager.GetScalarValue("appSetting", "APIVisibility").ToLowerInvariant() != "internal")
            {
                if (report.ErrorList != null && report.ErrorList.Count > 0)
                {
                    foreach (var error in report.ErrorList)
                    {
                        error.ExceptionCode = default(int);
                        error.ExceptionDesc = default(string);
                        error.ExceptionDetails = default(string);
                    }
                }
            }
            return report;
        }

        public void AddCleanupReport(CleanupReport cleanupReport)
        {
            // A report marked COMPLETE_SUCCESS that still carries errors is stored as
            // COMPLETE_ERROR. For example, a success with two errors is saved as an error result.
            if (cleanupReport.CleanupState == CleanupReport.CleanupStates.COMPLETE_SUCCESS && cleanupReport.ErrorList != null && cleanupReport.ErrorList.Count > 0)
            {
                cleanupReport.CleanupState = CleanupReport.CleanupStates.COMPLETE_ERROR;
            }
            _cleanupDataAccess.AddCleanupReport(cleanupReport);
            // SourceMachine must be set, because its ID picks the machine whose snapshots get
            // purged after the report is saved.
            int srcMachineAgentId = cleanupReport.SourceMachine.ID;
            PurgeSnapshots(srcMachineAgentId, cleanupReport.PurgedSnapshotIds);
        }

        public List<CleanupReport> GetQueuedCleanups(int machineAgentId)
        {
            return _cleanupDataAccess.GetQueuedCleanups(machineAgentId);
        }

        public List<CleanupReport> GetRunningCleanups(int machineAgentId)
        {
            return _cleanupDataAccess.GetRunningCleanups(machineAgentId);
        }

        
    }
}

using System;
using System.Collections.Generic;

using Dorrevio.Net.DataAccess;

using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.MachineAgents;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.DataAccess.AgentCommunication;
using System.Net;
using Dorrevio.Net.Models.AgentCommunication;
using Dorrevio.Net.ExternalAPIs;
using log4net;
using Dorrevio.Net.SiblingAPIs;
using Dorrevio.Net.Managers.Agent;

namespace Dorrevio.Net.Managers.Restores {
    /// <summary>
    /// Creates, updates and starts restores. The source machine may live in this datacenter or in
    /// another one.
    /// </summary>
    public class Restore2Manager : IRestore2Manager {

        private readonly IRestore2DataAccess restoreDataAccess;

        public Restore2Manager(IRestore2DataAccess _restoreDataAccess) {
            this.restoreDataAccess = _restoreDataAccess;
        }

        public Restore GetRestore(int restoreId) {
            return restoreDataAccess.GetRestore(restoreId);
        }

        public Restore GetRestoreRemoteAgent(int restoreId) {
            return restoreDataAccess.GetRestoreRemoteAgent(restoreId);
        }

        public List<Restore> GetQueuedRestores(int machineAgentId) {
            return restoreDataAccess.GetQueuedRestores(machineAgentId);
        }

        public List<Restore> GetRunningRestores(int machineAgentId) {
            return restoreDataAccess.GetRunningRestores(machineAgentId);
        }

        /// <summary>
        /// The local path is taken only when the source datacenter matches this one. A null source
        /// datacenter always takes the remote path.
        /// </summary>
        public void StartRestore(int restoreId, string encryptedPassword, string sourceDatacenter = null) {
            Restore restoreToWorkWith=null;
            string currentDatacenter = DorrevioUtil.GetWhereAmI();
            if (sourceDatacenter != null && sourceDatacenter == currentDatacenter)
            {
                restoreToWorkWith = GetRestore(restoreId);
                // Only ammend the restore if it is in the "Creating" state.
                // This should prevent the password from being included in the
                // xml message multiple times.
                if (restoreToWorkWith.RestoreState == RestoreState.Creating) {
                    restoreToWorkWith.EncryptedPassword = encryptedPassword;
                    UpdateRestore(restoreToWorkWith);
                }
            }
            else 
            {
                restoreToWorkWith = GetRestoreRemoteAgent(restoreId);
                restoreToWorkWith.SourceDatacenter = sourceDatacenter;

                if (restoreToWorkWith.RestoreState == RestoreState.Creating)
                {
                    restoreToWorkWith.EncryptedPassword = encryptedPassword;
                    UpdateRestoreRemoteAgent(restoreToWorkWith);
                }
            }

            // A restore to a different machine needs an explicit destination path. An empty path
            // means the original location, which only exists on the source machine.
            if(restoreToWorkWith.DestinationMachine.ID != restoreToWorkWith.SourceMachine.ID && String.IsNullOrEmpty(restoreToWorkWith.DestinationPath))
            {
                string msg="You cannot restore to the original location when restoring to a different system.";
                throw DorrevioException.LogException(msg,
                                       ERROR_CODE.GENERIC,
                                       ERROR_SEVERITY.WARNING,
                                       new Exception());
            }

            AgentManager agentManager = new AgentManager(restoreToWorkWith.DestinationMachine.AgentKey);
            //We need to send the sourceMachine data center information; the notion of currentDatacenter can throw a wrench in the works if we're operating on a global level.
            agentManager.StartRestore2(restoreId, encryptedPassword, sourceDatacenter);
        }

        //To not break the creation path of restores during an edit, updates will callinto these two methods to perform the update
        private void UpdateRestore(Restore rj) {
            // Both machines must be set, or the update would store incomplete restore parameters.
            if (rj.SourceMachine == null || rj.DestinationMachine == null) {
                string msg = "Missing Source/Destination Restore Parameters for Updating a Restore";
                throw DorrevioException.LogException(msg, ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, new Exception());
            }

            // The state is read again from the store, so a restore that moved past Creating since
            // it was loaded is not overwritten.
            if (GetRestore(rj.ID).RestoreState == RestoreState.Creating)
            {
                restoreDataAccess.UpdateRestore(rj);
                return;
            }

            // This only logs and does not throw, so the caller carries on to start the restore.
            DorrevioException.LogException("Cannot update a restore that is past creation state.", ERROR_CODE.INVALID_STATE, ERROR_SEVERITY.WARNING, new Exception());
        }

        // to not break the cross-datacenter creation path for restores during an edit, updates will callinto this method to perform the update cross-datacenter
        private void UpdateRestoreRemoteAgent(Restore rj) {
            // The source machine is not checked here, since for cross-datacenter restores it
            // belongs to another datacenter.
            if (rj.DestinationMachine == null) {
                string msg = "Missing Destination Restore Parameters for Updating a Restore";
                throw DorrevioException.LogException(msg, ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, new Exception());
            }

            if (GetRestoreRemoteAgent(rj.ID).RestoreState == RestoreState.Creating)
            {
                restoreDataAccess.UpdateRestoreRemoteAgent(rj);
                return;
            }

            DorrevioException.LogException("Cannot update a restore that is past creation state.", ERROR_CODE.INVALID_STATE, ERROR_SEVERITY.WARNING, new Exception());
        }

        public int CreateRestoreFile(BackupRestoreFile rf) {
            return restoreDataAccess.InsertRestoreFile(rf);
        }

        /// <summary>
        /// Inclusions must not be null. Exclusions may be null. Files are stored before
        /// StartRestore so the agent sees the complete file list.
        /// </summary>
        public Restore CreateRestore(Models.Restores.Restore restore,
                                     IEnumerable<Models.BackupsAndRestores.BackupRestoreFile> inclusions,
                                     IEnumerable<Models.BackupsAndRestores.BackupRestoreFile> exclusions,
                                     string sourceDatacenter = null)
        {
            using (new ScopeLog())
            {
                string currentDatacenter = DorrevioUtil.GetWhereAmI();
                
                if (restore.SourceMachine == null || restore.DestinationMachine == null)
                {
                    string msg = "Invalid Restore Parameters for Creating a Restore";
                    throw DorrevioException.LogException(msg,
                                                    ERROR_CODE.GENERIC,
                                                    ERROR_SEVERITY.CRITICAL,
                                                    new Exception());
                }
                //Inserting the main record into the restore grid.
                //add a record in restores
                int restoreId = -1;
                // A null source datacenter never matches, so it is treated as remote and the
                // configuration and machine names are stored with the restore.
                if (sourceDatacenter == currentDatacenter)
                {
                    restoreId =(int) restoreDataAccess.CreateRestore(restore, null, null);
                }
                else
                {
                    restoreId = (int)restoreDataAccess.CreateRestore(restore, restore.BackupConfigurationName, restore.SourceMachine.MachineName);
                }

                foreach (BackupRestoreFile brf in inclusions)
                {
                    brf.Filter = FileEnum.Inclusion;
                    brf.JobId = restoreId;
                    CreateRestoreFile(brf);
                }

                if (exclusions != null)
                {
                    foreach (BackupRestoreFile brf in exclusions)
                    {
                        brf.Filter = FileEnum.Exclusion;
                        brf.JobId = restoreId;
                        CreateRestoreFile(brf);
                    }
                }

                // StartRestore fetches the stored restore by its new id, so the restore record
                // must already be inserted by this point.
                StartRestore(restoreId, restore.EncryptedPassword, sourceDatacenter);

                if (sourceDatacenter == currentDatacenter)
                {
                    return GetRestore(restoreId);
                }
                else
                {
                    return GetRestoreRemoteAgent(restoreId);
                }
            }
        }

        // This is not as dumb as it looks.  We want to get exactly one MachineAgent (which is linked to a CS agent)
        // for use later in the restore process.  Otherwise, the datacenter is at play and you don't know which way
        // sourceMachine/destinationMachine are linked.
        //
        // This is TWO out of a possible four permutations of the machine/datacenter space.
        // If we have to load a source machine, we know it is remote because the query returning the source machineagent
        // comes from a different data center than we are running in.
        // If we already have a sourceMachine, it MUST be local.
        public Restore SetupRestore(Restore restore, int BackupMachineId, int DestinationMachineId, MachineAgent sourceMachine = null) {
            using (new ScopeLog()) {
                Restore retVal = restore;
                AgentManager am = new AgentManager(new MachineAgentDataAccess(), new Authorization.AuthorizationManager(new DataAccess.Security.Authorization.AuthorizationDataAccess()));

                // A source machine passed in is taken as local. Otherwise it is loaded from the
                // source datacenter when that differs from this one.
                if (sourceMachine != null)
                {
                    retVal.SourceMachine = sourceMachine;
                }
                else if (restore.SourceDatacenter != DorrevioUtil.GetWhereAmI())
                {
                        retVal.SourceMachine = CloudBackup.GetMachineAgentRemote(BackupMachineId,restore.SourceDatacenter);
                }
                else
                {
                    retVal.SourceMachine = am.GetMachineAgent(BackupMachineId);
                }

                // The destination machine is always loaded locally.
                retVal.DestinationMachine = am.GetMachineAgent(DestinationMachineId);

                return retVal;
            }
        }

        public void UpdateRestoreState(int restoreId, RestoreState currentState) {
            restoreDataAccess.UpdateRestoreState(restoreId, currentState);
        }

        public List<BackupRestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter) {
            return restoreDataAccess.GetRestoreFilesForRestore(restoreId, filter);
        }
    }
}

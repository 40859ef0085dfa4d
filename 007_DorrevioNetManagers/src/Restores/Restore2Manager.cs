/*
 * Creates, sets up and starts file restores, mostly by delegating to an injected
 * IRestore2DataAccess. A restore's backup source may be in this datacenter or another, as found by
 * comparing the source datacenter with DorrevioUtil.GetWhereAmI(); local restores use the plain
 * data-access calls and remote ones the RemoteAgent variants. The usual order is SetupRestore to
 * fill in the source and destination machines, then CreateRestore. CreateRestore saves the restore
 * and its include/exclude file records, calls StartRestore to store the encrypted password while
 * the restore is still Created, and returns a fresh copy from the store. Starting ends by handing
 * the restore to the destination machine's agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Restores;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;
using Dorrevio.Net.Utility;
using Dorrevio.Net.SiblingAPIs;

namespace Dorrevio.Net.Managers.Restores
{
    public class Restore2Manager : IRestore2Manager
    {
        /// <summary>
        /// Injected store for all restore records and restore file records.
        /// </summary>
        private readonly IRestore2DataAccess restoreDataAccess;

        public Restore2Manager(IRestore2DataAccess _restoreDataAccess)
        {
            this.restoreDataAccess = _restoreDataAccess;
        }

        public Restore GetRestore(int restoreId)
        {
            return restoreDataAccess.GetRestore(restoreId);
        }

        public Restore GetRestoreRemoteAgent(int restoreId)
        {
            return restoreDataAccess.GetRestoreRemoteAgent(restoreId);
        }

        public List<Restore> GetQueuedRestores(int machineAgentId)
        {
            return restoreDataAccess.GetQueuedRestores(machineAgentId);
        }

        public List<Restore> GetRunningRestores(int machineAgentId)
        {
            return restoreDataAccess.GetRunningRestores(machineAgentId);
        }

        //Restore methods below
        public void StartRestore(int restoreId, string encryptedPassword, string sourceDatacenter = null)
        {
            // The password is saved only while the loaded state is Created, but the agent call at
            // the end runs whatever the state. A null sourceDatacenter takes the remote branch,
            // since the local branch needs a non-null match with GetWhereAmI().
            Restore rj = null;
            var whereAmI = DorrevioUtil.GetWhereAmI();
            if ((sourceDatacenter != null) && (sourceDatacenter == whereAmI))
            {
                rj = GetRestore(restoreId);
                //Before we change the restore state to validating credentials in the database, we have to make sure the restore state is not progressed.
                if (rj.RestoreState == RestoreState.Created)
                {
                    rj.EncryptedPassword = encryptedPassword;
                    UpdateRestore(rj);
                }
            }
            else
            {
                rj = GetRestoreRemoteAgent(restoreId);
                // The remotely loaded record gets the caller's datacenter set on it before it is
                // saved.
                rj.SourceDatacenter = sourceDatacenter;
                //Before we change the restore state to validating credentials in the database, we have to make sure the restore state is not progressed.
                if (rj.RestoreState == RestoreState.Created)
                {
                    rj.EncryptedPassword = encryptedPassword;
                    UpdateRestoreRemoteAgent(rj);
                }
            }

            // When source and destination machines differ, a destination path is required, because
            // an empty path means the original location. For example, source ID 5, destination ID
            // 7 and an empty DestinationPath throws INVALID_ARGUMENT.
            if (rj.DestinationMachine.ID != rj.SourceMachine.ID)
            {
                if (string.IsNullOrEmpty(rj.DestinationPath))
                {
                    throw DorrevioException.LogException("You cannot restore to the original location when restoring to a different system.", 
                        ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.INFO, new Exception());
                }
            }

            MachineAgent machine = rj.DestinationMachine;
            // The agent is addressed by the destination machine's AgentKey, since the files are
            // restored onto that machine.
            AgentManager man = new AgentManager(machine.AgentKey);
            man.StartRestore2(restoreId, encryptedPassword, sourceDatacenter);
        }

        /// <summary>
        /// Update a restore that is still in the created state.
        /// </summary>
        private void UpdateRestore(Restore rj)
        {
            // Both machines must be set. The stored record, not rj, is checked for the Created
            // state; a later state is logged and thrown, leaving the stored restore unchanged.
            if ((rj.SourceMachine == null) || (rj.DestinationMachine == null))
            {
                throw DorrevioException.LogException("Missing Source/Destination Restore Parameters for Updating a Restore", 
                    ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.ERROR, new Exception());
            }

            Restore oldDbRestore = GetRestore(rj.ID);
            if (oldDbRestore.RestoreState == RestoreState.Created)
            {
                restoreDataAccess.UpdateRestore(rj);
            }
            else
            {
                throw DorrevioException.LogException("Cannot update a restore that is past creation state.", 
                    ERROR_CODE.UPDATE_FAILURE, ERROR_SEVERITY.INFO, new Exception());
            }
        }

        private void UpdateRestoreRemoteAgent(Restore rj)
        {
            // Remote counterpart of UpdateRestore: only the destination machine is required, and a
            // stored state past Created is logged and thrown.
            if (rj.DestinationMachine == null)
            {
                throw DorrevioException.LogException("Missing Destination Restore Parameters for Updating a Restore", 
                    ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.ERROR, new Exception());
            }

            Restore oldDbRestore = GetRestoreRemoteAgent(rj.ID);
            if (oldDbRestore.RestoreState == RestoreState.Created)
            {
                restoreDataAccess.UpdateRestoreRemoteAgent(rj);
            }
            else
            {
                throw DorrevioException.LogException("Cannot update a restore that is past creation state.", 
                    ERROR_CODE.UPDATE_FAILURE, ERROR_SEVERITY.INFO, new Exception());
            }
        }

        /// <summary>
        /// Create restore file record (filter/unfilter)
        /// </summary>
        /// <param name="rf">details of included/excluded restore file</param>
        public int CreateRestoreFile(BackupRestoreFile rf)
        {
            // Returns the ID produced by the insert; the Filter and JobId already set on rf decide
            // whether the record includes or excludes files, and for which restore.
            return restoreDataAccess.InsertRestoreFile(rf);
        }

        /// <summary>
        /// Creates and saves the restore object, with sources, filters and a destination.
        /// </summary>
        /// <param name="restore">Restore with details on creating the entry. Including things like source machine, sourcedatacenter, 
        /// destinationmachine, backupset. Does NOT need start/finish time or destination path</param>
        /// <param name="inclusions">the entries to restore that will be recursed down.</param>
        /// <param name="exclusions">The entries whose subtree to exclude from the restore.</param>
        /// <returns>Full details of the restore saved in the database. returns the source as well
        /// to allow for caching source between restore view request and finalizing restore start</returns>
        public Restore CreateRestore(Restore restore,
            IEnumerable<BackupRestoreFile> inclusions,
            IEnumerable<BackupRestoreFile> exclusions,
            string sourceDatacenter = null)
        {
            using (new ScopeLog())
            {
                // Read once, so the create branch and the final re-read agree on local versus
                // remote.
                var whereAmI = DorrevioUtil.GetWhereAmI();

                // Validation is based on objects, not IDs.
                if ((restore.SourceMachine == null) || (restore.DestinationMachine == null))
                {
                    throw DorrevioException.LogException("Invalid Restore Parameters for Creating a Restore", ERROR_CODE.INVALID_ARGUMENT, ERROR_SEVERITY.ERROR, new Exception());
                }

                // -1 is only a placeholder; both branches overwrite it with the created ID.
                int restoreId = -1;
                if (sourceDatacenter == whereAmI)
                {
                    // A local restore passes no configuration or machine name; a remote one stores
                    // the backup configuration name and the source machine name with the record.
                    restoreId = restoreDataAccess.CreateRestore(restore, null, null);
                }
                else
                {
                    restoreId = restoreDataAccess.CreateRestore(restore, restore.BackupConfigurationName, restore.SourceMachine.MachineName);
                }

                // Now create the restore inclusion filters. 
                foreach (BackupRestoreFile inclusion in inclusions)
                {
                    // Inclusions must be non-null, since they are enumerated directly; each
                    // becomes an Include record tied to the new restore ID.
                    inclusion.Filter = FileEnum.Include;
                    inclusion.JobId = restoreId;
                    CreateRestoreFile(inclusion);
                }

                // Now create the restore exclusion filters. 
                if (exclusions != null)
                {
                    // Exclusions may be null; each one becomes an Exclude record for the new
                    // restore.
                    foreach (BackupRestoreFile exclusion in exclusions)
                    {
                        exclusion.Filter = FileEnum.Exclude;
                        exclusion.JobId = restoreId;
                        CreateRestoreFile(exclusion);
                    }
                }

                // The restore's own EncryptedPassword is passed through, so StartRestore stores it
                // while the new record is still Created and then sends the restore to the
                // destination agent.
                StartRestore(restoreId, restore.EncryptedPassword, sourceDatacenter);

                // returned restore object now includes source info. Cache it to save a lookup later when restore view is requested
                if (sourceDatacenter == whereAmI)
                {
                    return GetRestore(restoreId);
                }
                else
                {
                    return GetRestoreRemoteAgent(restoreId);
                }
            }
        }

        /// <summary>
        /// Populates the source and destination machines of the restore.
        /// </summary>
        /// <param name="restore">Restore to be set up.</param>
        /// <param name="BackupMachineId">Id of the backup machine in the restore.</param>
        /// <param name="DestinationMachineId">Id of the destination machine in the restore.</param>
        /// <param name="sourceMachine">Cached source machine</param>
        public Restore SetupRestore(Restore restore, int BackupMachineId, int DestinationMachineId, MachineAgent sourceMachine = null)
        {
            using (new ScopeLog())
            {
                // Before we can actually do anything we have to populate the restore.
                Restore setupRestore = restore;
                // setupRestore is the same object as restore, so the caller's restore is changed
                // in place and also returned. This AgentManager is built from a data access and an
                // authorization manager, unlike the key-based one in StartRestore.
                AgentManager man = new AgentManager(new MachineAgentDataAccess(), new AuthorizationManager(new AuthorizationDataAccess()));
                // A cached source machine skips the lookup. Otherwise a source in another
                // datacenter is fetched through CloudBackup.GetMachineAgentRemote and a local one
                // through the AgentManager, so restore.SourceDatacenter must be set before this
                // call.
                if (sourceMachine != null)
                {
                    setupRestore.SourceMachine = sourceMachine;
                }
                else
                {
                    if (restore.SourceDatacenter != DorrevioUtil.GetWhereAmI())
                        setupRestore.SourceMachine = CloudBackup.GetMachineAgentRemote(BackupMachineId, restore.SourceDatacenter);
                    else
                        setupRestore.SourceMachine = man.GetMachineAgent(BackupMachineId);
                }
                // The destination machine is always read from this datacenter, whichever
                // datacenter holds the source.
                setupRestore.DestinationMachine = man.GetMachineAgent(DestinationMachineId);
                return setupRestore;
            }
        }


        /// <summary>
        /// Updates the restore state for an in progress restore.
        /// </summary>
        /// <param name="restoreId">Restore id in progress.</param>
        /// <param name="currentState">Current restore state of the in progress restore.</param>
        public void UpdateRestoreState(int restoreId, RestoreState currentState)
        {
            // Writes the new state directly, with none of the Created-state checks that
            // UpdateRestore applies.
            restoreDataAccess.UpdateRestoreState(restoreId, currentState);
        }

        /// <summary>
        /// Return collection of BackupRestoreFile records of included or excluded files for this restore
        /// </summary>
        /// <param name="restoreId">The restore id.</param>
        /// <param name="filter">Filtered (exclude) or unfiltered (include)</param>
        public List<BackupRestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter)
        {
            // Exclude returns the exclusion records and Include the inclusion records,
            // matching how CreateRestore tags them.
            return restoreDataAccess.GetRestoreFilesForRestore(restoreId, filter);
        }
    }
}

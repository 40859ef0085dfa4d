/*
 * Declares restore operations: creating and setting up a restore, starting it with an encrypted
 * password and source datacenter, updating its state, and reading it or its files.
 */
using Dorrevio.Net.Models.Restores;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using System.Collections.Generic;

namespace Dorrevio.Net.Managers.Restores
{
    public interface IRestore2Manager
    {
        Restore CreateRestore(Restore restore, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions, string sourceDatacenter);
        int CreateRestoreFile(BackupRestoreFile rf);
        Restore GetRestore(int restoreId);
        Restore GetRestoreRemoteAgent(int restoreId);

        void StartRestore(int restoreId, string encryptedPassword, string sourceDatacenter);
        void UpdateRestoreState(int restoreId, RestoreState currentState);
        List<BackupRestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum filter);
        Restore SetupRestore(Restore restore, int backupMachineId, int destinationMachineId, MachineAgent sourceMachine);
    }
}

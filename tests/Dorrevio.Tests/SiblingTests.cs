// A restore from a backup made in another data centre (LON) onto an agent of this one (DFW): the LON records are
// read through 004 SiblingAPIs/CloudBackup from that data centre's API (stubs/SiblingApi).
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Utility;
using Newtonsoft.Json;
using Xunit;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;

namespace Dorrevio.Tests;

/// <summary>
/// A LON backup is restored onto DFW agent 1. The test checks the start message, the completion,
/// the mail and the listings.
/// </summary>
public class SiblingTests
{
    public SiblingTests()
    {
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
    }

    [Fact]
    public void RestoreOfALonBackupOntoADfwAgentStartsCompletesAndIsListed()
    {
        var backups = new BackupManager(new AuthorizationManager(new AuthorizationDataAccess()));
        // Configuration 2 belongs to the LON agent. Snapshot 4242 is what the start message is
        // expected to name.
        int backupId = backups.InsertBackup(2, Backup.BackupState.InProgress);
        backups.CompleteBackup(new BackupReport
        {
            BackupId = backupId, BackupConfigurationId = 2, SnapshotId = 4242, CurrentState = Backup.BackupState.COMPLETED,
            StartedTime = DateTime.UtcNow.AddMinutes(-3), EndedTime = DateTime.UtcNow, ErrorList = new List<BackupReportErrorList>(),
        });
        var restores = new Restore2Manager(new Restore2DataAccess());
        // The source agent is 2 and the destination agent is 1.
        var setup = restores.SetupRestore(new Restore
            { BackupId = backupId, BackupConfigurationId = 2, SourceDatacenter = "LON", DestinationPath = "/srv/from-lon", EncryptedPassword = "" }, 2, 1);
        Assert.Equal("alice-db-lon", setup.SourceMachine.MachineName);
        // The restore is stored directly with a name and the source machine name, and its files
        // are added after it.
        int id = new Restore2DataAccess().CreateRestore(setup, "Agent 2 backup", setup.SourceMachine.MachineName);
        foreach (var path in new[] { "/var/lib/db/a.ibd", "/var/lib/db/b.ibd" })
            restores.CreateRestoreFile(new BackupRestoreFile { FilePath = path, Filter = FileEnum.Include, JobId = id });

        // The key belongs to destination agent 1, and its events are read through it.
        string key = new AgentManager((string)null).GetMachineAgent(1).AgentKey;
        var destination = new AgentManager(key);
        destination.StartRestore2(id, "enc-lon", "LON");
        var start = destination.GetEvents(key, new RSERequestParameters { Echo = true })
            .Select(e => JsonConvert.SerializeObject(e.data)).First(e => e.Contains($"\"RestoreId\":{id},"));
        Assert.Contains("\"RestoreFromSnapshotId\":4242", start);
        Assert.Contains("dorrevio_vault_6f1c2a10-0002", start);

        var authorization = new AuthorizationManager(new AuthorizationDataAccess());
        // The completed-restore notification is turned on for configuration 2, to an address that
        // is unique for this restore.
        new BackupConfigurationManager(authorization).InsertUpdateEmailPreferences(
            new EmailPreferences { BackupConfigurationId = 2, CompletedNotification = true, EmailAddress = $"lon-{id}@example.test" });
        var restoreManager = new RestoreManager();
        restoreManager.CompleteRestore(new RestoreReport
        {
            RestoreId = id, CurrentState = RestoreState.COMPLETED, StartedTime = DateTime.UtcNow.AddMinutes(-1), EndedTime = DateTime.UtcNow,
            NumFilesRestored = 2, NumBytesRestored = 2048, ErrorList = new List<RestoreReportErrorList>(),
        });
        Assert.Equal(RestoreState.Completed, restoreManager.GetRestoreState(id));
        Assert.Equal("alice-db-lon", restoreManager.GetCompletedRestoreReport(id).SourceMachine.MachineName);
        // Exactly one mail should go to the address. Its subject names the DFW destination
        // machine.
        var mail = Assert.Single(Harness.MailsTo($"lon-{id}@example.test"));
        Assert.Contains("Restore to alice-web-dfw: Completed", (string)mail["subject"]);

        Assert.Equal(2, new ActivityManager().GetActivityItemForRestore(id).SourceMachine.ID);
        // An unknown backup ID in LON should raise an exception, while the backup made here should
        // be found there.
        Assert.Throws<DorrevioException>(() => backups.GetBackup(999999, "LON"));
        Assert.Equal(backupId, backups.GetBackup(backupId, "LON").ID);
    }
}

// Activity feed, container audit, Kronos events, dashboard database status and the data eraser.
using System.Net.Http;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.DataAccess.Kronos;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.ContainerAudit;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Managers.Kronos;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Xunit;

namespace Dorrevio.Tests;

public class AuditTests
{
    /// <summary>
    /// One authorization manager is shared by the managers each test builds; xUnit makes a new
    /// instance, so a new sign-in as alice, for every test.
    /// </summary>
    private readonly AuthorizationManager authorization = new AuthorizationManager(new AuthorizationDataAccess());

    public AuditTests()
    {
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
    }

    [Fact]
    public void AgentActivityListsItsBackupAndRestore()
    {
        var backups = new BackupManager(authorization);
        int backupId = backups.InsertBackup(2, Backup.BackupState.Completed);
        var restores = new Restore2Manager(new Restore2DataAccess());
        // The restore is set up from the completed backup under configuration 2 for a single file
        // and created in DFW.
        var restore = restores.CreateRestore(restores.SetupRestore(new Restore { BackupId = backupId, BackupConfigurationId = 2, SourceDatacenter = "DFW", EncryptedPassword = "" }, 2, 2),
            new[] { new BackupRestoreFile { FilePath = "/var/lib/db" } }, null, "DFW");

        // Agent 2's feed must list the backup and a restore that refers back to that same backup
        // ID.
        var feed = new ActivityManager().GetSystemActivity(2);
        Assert.Contains(feed, a => a.Type == ActivityType.Backup && a.ID == backupId);
        Assert.Contains(feed, a => a.Type == ActivityType.Restore && a.ID == restore.ID && a.BackupId == backupId);

        // The cast to string picks the key-taking constructor, since a bare null could also match
        // the other constructor overload.
        var agent = new AgentManager((string)null).GetMachineAgent(AgentManager.Register(Harness.NewAgent("act")).ID);
        int configId = Harness.NewConfiguration(agent, "Activity");
        int newBackupId = backups.InsertBackup(configId, Backup.BackupState.Completed);
        Assert.Contains(new ActivityManager().GetSystemActivity(agent.ID), a => a.Type == ActivityType.Backup && a.ID == newBackupId);
        // Asking for agent 3's activity is refused with DorrevioException, the same agent the
        // Kronos test treats as another user's.
        Assert.Throws<DorrevioException>(() => new ActivityManager().GetSystemActivity(3));
    }

    [Fact]
    public void ContainerSnapshotRecordsTheVaultsSizeFromCloudFiles()
    {
        var agent = new AgentManager((string)null).GetMachineAgent(1);
        var volumes = new DorrevioVolumeManager("DFW");
        // A backup volume is registered for the vault only when none is returned, so rerunning the
        // test does not add it twice.
        if (volumes.GetBackupVolume(agent.VaultGuid) == string.Empty)
            volumes.AddBackupVolume(agent.VaultGuid);
        string files = LoginTicketDataAccess.GetCurrent().GetCloudFilesStorageUrl("DFW").PublicURL;
        // Writes one 1000-byte object into the agent's container; repeating the PUT with the same
        // name replaces it, so one object is expected.
        Harness.Http.PutAsync($"{files}/{agent.ContainerName}/audit-object", new ByteArrayContent(new byte[1000])).Result.EnsureSuccessStatusCode();

        var audit = new ContainerAuditManager(new ContainerAuditDataAccess());
        // The snapshot sets TotalStorage and TotalObjectsInVolume on the passed agent from what
        // Cloud Files reports for its container.
        audit.RecordContainerSnapshot(agent);
        Assert.True(agent.TotalStorage > 0);
        Assert.Equal(1, agent.TotalObjectsInVolume);
        // Alice may not list all agents; this call needs the qbilling sign-in below.
        Assert.Throws<UnauthorizedAccessException>(() => audit.GetMachineAgentsNotDeleted());

        // The container audit service (signed in to the cloud, so that it has object storage) lists every
        // account's agents and records each snapshot.
        AuthenticationManager.Authenticate(new CloudAuthCredentials("qbilling", "qbilling-pass"));
        // Filtered to the two test accounts, since the list spans every account.
        var listed = audit.GetMachineAgentsNotDeleted().Where(a => a.CloudAccountId is 900001 or 900002).ToList();
        Assert.Contains(listed, a => a.ID == 1);
        Assert.Contains(listed, a => a.ID == 3);
        foreach (var each in listed)
            audit.RecordContainerSnapshot(each);
    }

    [Fact]
    public void KronosEventIsRefusedForAnotherUsersAgent()
    {
        var kronos = new KronosManager(authorization, new KronosDataAccess(new LoginTicketDataAccess()), new AuthorizationDataAccess());
        // Agent 1 is accepted for user 10001, while agent 3 is rejected with DorrevioException.
        kronos.PostEvent(new KronosEvent { DomainUsernameId = 10001, MachineAgentId = 1, EventType = KronosEventType.AgentShutdown });
        Assert.Throws<DorrevioException>(() => kronos.PostEvent(new KronosEvent { DomainUsernameId = 10001, MachineAgentId = 3, EventType = KronosEventType.AgentShutdown }));
    }

    [Fact]
    public void DashboardReportsEachDatabaseConnection()
    {
        var dashboard = new DashboardDataAccess();
        // A known connection name reports OK and an unknown one reports Error rather than
        // throwing.
        Assert.Equal("OK", dashboard.GetDbConnectionStatus("Backup").Status);
        Assert.Equal("Error", dashboard.GetDbConnectionStatus("Missing").Status);
    }

    [Fact]
    public void InactiveAgentMarkedDeletedIsListedForDataDeletionAndItsScheduleStops()
    {
        int id = AgentManager.Register(Harness.NewAgent("er")).ID;
        int configId = Harness.NewConfiguration(new AgentManager((string)null).GetMachineAgent(id), "Eraser");
        // The new configuration is scheduled before the agent is deactivated, so its later absence
        // comes from the deletion.
        Assert.Contains(new BackupConfigurationDataAccess().GetAllScheduledBackups(), s => s.BackupConfigurationId == configId);
        new AgentManager(new MachineAgentDataAccess(), authorization).UpdateActive(id, false);

        // Signs in as qbilling through app-user credentials on an instance, which the eraser reads
        // need.
        new AuthenticationManager().Authenticate(new AppUserCredentials { Username = "qbilling", Password = "qbilling-pass" });
        var eraser = new DataEraserDataAccess();
        // The inactive agent shows up exactly once, but not for data deletion until it is flagged.
        var inactive = Assert.Single(eraser.GetInactiveAgents(), a => a.ID == id);
        Assert.DoesNotContain(eraser.GetMachineAgentsMarkedForDataDeletion(), a => a.ID == id);
        inactive.IsDeleted = true;
        // IsDeleted is set on the object first, then saved with a reason text.
        eraser.UpdateAgentAsDeleted(inactive, "DataEraser test");
        Assert.Contains(eraser.GetMachineAgentsMarkedForDataDeletion(), a => a.ID == id);
        var scheduled = new BackupConfigurationDataAccess().GetAllScheduledBackups();
        // Only the deleted agent's schedule is removed; configuration 1's schedule must remain.
        Assert.DoesNotContain(scheduled, s => s.BackupConfigurationId == configId);
        Assert.Contains(scheduled, s => s.BackupConfigurationId == 1);
    }
}

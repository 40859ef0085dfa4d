// Backup configurations and backups through BackupConfigurationManager and BackupManager, signed
// in as alice, for an agent registered here.
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Cleanup;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Models.Restores;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;
using FileItemType = Dorrevio.Net.Models.BackupsAndRestores.FileItemType;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Backups;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Xunit;

namespace Dorrevio.Tests;

/// <summary>
/// Each test signs in again in the constructor, because xUnit creates a new instance of the class
/// for every test. The tests build their managers on the shared authorization field, and they
/// register their own agents so their records stay apart from the seeded ones.
/// </summary>
public class BackupTests
{
    /// <summary>
    /// This one authorization manager is passed to every BackupConfigurationManager and
    /// BackupManager the tests create.
    /// </summary>
    private readonly AuthorizationManager authorization = new AuthorizationManager(new AuthorizationDataAccess());

    /// <summary>
    /// Runs before every test. The sign-in comes after Init, so the configuration is loaded before
    /// the session is opened.
    /// </summary>
    public BackupTests()
    {
        // Init is empty, but calling it forces Harness's static constructor to run, and that
        // constructor loads the YAML configuration.
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
    }

    /// <summary>
    /// Registers a new agent and reads it back by its new ID, so callers get the agent as it was
    /// stored rather than the object that was sent. The (string)null cast selects the AgentManager
    /// constructor that takes a string.
    /// </summary>
    private static MachineAgent RegisterAgent() =>
        new AgentManager((string)null).GetMachineAgent(AgentManager.Register(Harness.NewAgent("bk")).ID);

    [Fact]
    public void ConfigurationIsCreatedScheduledAndItsBackupQueuedRunAndReported()
    {
        var agent = RegisterAgent();
        var configs = new BackupConfigurationManager(authorization);
        // Returns the new configuration's ID, which every later step of this test uses as its key.
        int configId = configs.CreateBackupConfiguration(new BackupConfiguration { SourceMachine = agent, BackupConfigurationName = "Nightly", IsActive = true, NumVersionRetenDays = 30 });
        // Sets one folder inclusion. The last argument is passed as null, and the test still
        // expects exactly one inclusion back at the assertion below.
        configs.SetBackupConfigurationFiles(configId, new[] { new BackupRestoreFile { FilePath = "/etc", FileItemType = FileItemType.Folder } }, null);
        // A daily slot at 01:30 UTC, starting at today's UTC midnight.
        configs.CreateBackupConfigurationSchedule(new BackupConfigurationSchedule
        {
            BackupConfigurationId = configId, Frequency = ScheduleFrequency.Daily, TimeOfDay = "01:30",
            MissedBackupAction = ScheduleMissedBackupAction.ASAP, InitialScheduledTime = DateTime.UtcNow.Date, TimeZoneId = "UTC",
        });
        var details = configs.GetBackupConfiguration(configId);
        Assert.Equal("Nightly", details.Config.BackupConfigurationName);
        Assert.Equal("/etc", Assert.Single(details.Inclusions).FilePath);
        Assert.Equal(ScheduleFrequency.Daily, details.Schedule.Frequency);
        // The agent is read again here, because the local copy was loaded before the configuration
        // existed. The stored agent is expected to have a vault once it has a configuration.
        Assert.False(string.IsNullOrEmpty(new AgentManager((string)null).GetMachineAgent(agent.ID).VaultGuid));

        var backups = new BackupManager(authorization);
        // The backup starts in Queued, so it should be listed among the agent's queued backups
        // until its state changes.
        int backupId = backups.InsertBackup(configId, Backup.BackupState.Queued);
        Assert.Contains(backups.GetQueuedBackups(agent.ID), b => b.ID == backupId);
        // Moving the backup to InProgress makes it show up among the agent's running backups.
        backups.UpdateBackupState(backupId, Backup.BackupState.InProgress);
        Assert.Contains(backups.GetRunningBackups(agent.ID), b => b.ID == backupId);
        // The report says COMPLETED but carries TotalErrors = 2. The assertion below expects the
        // stored state to be CompletedWithErrors, so a nonzero error count changes the state that
        // is kept.
        backups.CompleteBackup(new BackupReport
        {
            BackupId = backupId, BackupConfigurationId = configId, CurrentState = Backup.BackupState.COMPLETED, TotalErrors = 2,
            StartedTime = DateTime.UtcNow.AddMinutes(-1), EndedTime = DateTime.UtcNow, FilesBackedUp = 3, BytesBackedUp = 300,
            ErrorList = new List<BackupReportErrorList>(),
        });
        Assert.Equal(Backup.BackupState.CompletedWithErrors, backups.GetCompletedBackupReport(backupId).CurrentState);
        Assert.Contains(backups.GetCompletedBackups(configId), b => b.BackupId == backupId);
        Assert.Contains(backups.GetBackupsAvailableForRestore(), r => r.BackupConfigurationId == configId);

        // Renames the configuration through the Config object loaded earlier, then saves that same
        // object.
        details.Config.BackupConfigurationName = "Nightly renamed";
        configs.UpdateBackupConfiguration(details.Config);
        Assert.Equal("Nightly renamed", configs.GetBackupConfiguration(configId).Config.BackupConfigurationName);

        var restores = new Restore2Manager(new Restore2DataAccess());
        // The registered agent is both source and destination. Two paths are passed, and both are
        // expected back as Include files.
        var restore = restores.CreateRestore(restores.SetupRestore(new Restore { BackupId = backupId, BackupConfigurationId = configId, SourceDatacenter = "DFW", EncryptedPassword = "" }, agent.ID, agent.ID),
            new[] { new BackupRestoreFile { FilePath = "/etc/hosts" }, new BackupRestoreFile { FilePath = "/etc/passwd" } }, null, "DFW");
        Assert.Equal(2, restores.GetRestoreFilesForRestore(restore.ID, FileEnum.Include).Count);
        new RestoreManager().CompleteRestore(new RestoreReport
        {
            RestoreId = restore.ID, CurrentState = RestoreState.COMPLETED, NumFilesRestored = 2, NumBytesRestored = 900,
            StartedTime = DateTime.UtcNow, EndedTime = DateTime.UtcNow, ErrorList = new List<RestoreReportErrorList>(),
        });
        Assert.Equal(2, new RestoreManager().GetCompletedRestoreReport(restore.ID).NumFilesRestored);

        // After the delete, the configuration should no longer be listed for its agent.
        configs.DeleteBackupConfiguration(configId);
        Assert.DoesNotContain(configs.GetBackupConfigurationsForMachineAgent(agent.ID), c => c.Config.ID == configId);
    }

    [Fact]
    public void CleanupIsQueuedStartedReportedAndPurgesSnapshots()
    {
        var agent = RegisterAgent();
        // The agent is read again, as in the first test, once its configuration exists.
        int configId = Harness.NewConfiguration(agent, "Weekly");
        agent = new AgentManager((string)null).GetMachineAgent(agent.ID);
        var backups = new BackupManager(authorization);
        // Makes two backups, each inserted InProgress and then completed, with snapshots 7 and 9.
        foreach (int snapshot in new[] { 7, 9 })
            backups.CompleteBackup(new BackupReport
            {
                BackupId = backups.InsertBackup(configId, Backup.BackupState.InProgress), BackupConfigurationId = configId, SnapshotId = snapshot,
                CurrentState = Backup.BackupState.COMPLETED, StartedTime = DateTime.UtcNow, EndedTime = DateTime.UtcNow, ErrorList = new List<BackupReportErrorList>(),
            });
        Assert.Equal(new[] { 7, 9 }, backups.GetMachineSnapshots(agent.ID));
        // The cleanup manager gets its own data access objects plus the shared authorization.
        var cleanups = new CleanupManager(new CleanupDataAccess(new AuthorizationDataAccess()), new MachineAgentDataAccess(), authorization);

        // Each step is one stage of the cleanup: create it, queue it, start it (with an empty
        // string as the second argument), then mark it in progress.
        int cleanupId = cleanups.CreateCleanup(agent.ID);
        cleanups.QueueCleanup(cleanupId);
        Assert.Contains(cleanups.GetQueuedCleanups(agent.ID), c => c.CleanupReportId == cleanupId);
        cleanups.StartCleanup(cleanupId, "");
        cleanups.CleanupInProgress(cleanupId);
        Assert.Contains(cleanups.GetRunningCleanups(agent.ID), c => c.CleanupReportId == cleanupId);
        // The report purges 7 and 8, but only 7 and 9 exist. The final assertion expects {7, 9}
        // minus {7, 8}, which is {9}, so the snapshot 8 that was never there changes nothing.
        cleanups.AddCleanupReport(new CleanupReport
        {
            CleanupReportId = cleanupId, SourceMachine = agent, CleanupState = CleanupReport.CleanupStates.Completed,
            FileBytesBefore = 1000, FileBytesAfter = 400, StartedTime = DateTime.UtcNow.AddMinutes(-1), EndedTime = DateTime.UtcNow,
            PurgedSnapshotIds = new[] { 7, 8 }, ErrorList = new List<CleanupReportErrorList>(),
        });
        var report = cleanups.GetCompletedCleanupReport(cleanupId);
        Assert.Equal(CleanupReport.CleanupStates.Completed, report.CleanupState);
        Assert.Equal(400, report.FileBytesAfter);
        // Once a completed report is added, the cleanup should no longer be listed as running.
        Assert.DoesNotContain(cleanups.GetRunningCleanups(agent.ID), c => c.CleanupReportId == cleanupId);
        Assert.Equal(new[] { 9 }, backups.GetMachineSnapshots(agent.ID));
    }

    [Fact]
    public void ScheduleWhosePreviousSlotPassedUnqueuedIsMissedAndAConfigurationNeedsAnAgent()
    {
        var backups = new BackupManager(authorization);
        // Builds the schedule in memory with no configuration ID and no LastQueuedTime. Its daily
        // slot is one hour ago and it started three days ago.
        var schedule = new BackupConfigurationSchedule
        {
            Frequency = ScheduleFrequency.Daily, TimeOfDay = DateTime.UtcNow.AddHours(-1).ToString("HH:mm"),
            MissedBackupAction = ScheduleMissedBackupAction.Back, InitialScheduledTime = DateTime.UtcNow.AddDays(-3), TimeZoneId = "UTC",
        };
        // Worked example: at 12:00 the slot is 11:00. The second assertion needs the missed time
        // to be earlier than 13:00 yesterday, so the slot reported is yesterday's 11:00, not the
        // one an hour ago.
        Assert.True(backups.IsScheduledBackupMissed(schedule, out var missed));
        Assert.True(missed < DateTime.UtcNow.AddHours(-23));
        // Queuing 30 minutes ago, which is after the slot of an hour ago, makes the schedule count
        // as not missed.
        schedule.LastQueuedTime = DateTime.UtcNow.AddMinutes(-30);
        Assert.False(backups.IsScheduledBackupMissed(schedule, out _));

        // A configuration with no SourceMachine is expected to be refused with a
        // DorrevioException.
        Assert.Throws<DorrevioException>(() => new BackupConfigurationManager(authorization).CreateBackupConfiguration(new BackupConfiguration { BackupConfigurationName = "Orphan" }));
    }

    [Fact]
    public void WeeklyFormWithoutExclusionsIsStoredInUtcAndLoadsBackInItsZone()
    {
        var agent = RegisterAgent();
        // This form has no Exclusions list at all, and the test checks how that missing list comes
        // through.
        var form = new BackupConfigurationViewModel
        {
            MachineAgentId = agent.ID, BackupConfigurationName = "Late weekly", IsActive = true, VersionRetention = 30,
            MissedBackupActionId = (int)ScheduleMissedBackupAction.ASAP, Frequency = "Weekly", DayOfWeekId = (int)DayOfWeek.Monday, StartTimeHour = 11, StartTimeMinute = 30, StartTimeAmPm = "PM",
            TimeZoneId = "America/Chicago", NotifyRecipients = "",
            Inclusions = new List<BackupRestoreFileViewModel> { new BackupRestoreFileViewModel { FilePath = "/etc", FileItemType = "Folder" } },
        };
        // A user-defined implicit conversion turns the form into details. A form without
        // exclusions is expected to give an empty list, not null.
        BackupConfigurationDetails details = form;
        Assert.Empty(details.Exclusions);
        // 11:30 PM on Monday in Chicago, which is 5 or 6 hours behind UTC, becomes 04:30 or 05:30
        // on Tuesday in UTC. The stored weekday is therefore Tuesday.
        Assert.Equal(DayOfWeek.Tuesday, details.Schedule.DayOfWeek);
        var configs = new BackupConfigurationManager(authorization);
        details.Config.SourceMachine = agent;
        // The configuration ID returned here is written into the schedule before the schedule is
        // created.
        details.Schedule.BackupConfigurationId = configs.CreateBackupConfiguration(details.Config);
        details.Schedule.InitialScheduledTime = DateTime.UtcNow.Date;
        configs.CreateBackupConfigurationSchedule(details.Schedule);

        // Converting the details back to a form is expected to restore Monday at 11:30 PM in the
        // schedule's own zone.
        BackupConfigurationViewModel loaded = configs.GetBackupConfiguration(details.Schedule.BackupConfigurationId);
        Assert.Equal((11, 30, "PM", (int)DayOfWeek.Monday), (loaded.StartTimeHour, loaded.StartTimeMinute, loaded.StartTimeAmPm, loaded.DayOfWeekId));
    }
}

// Completion reports: a finished backup or restore is stored and, as the configuration's e-mail
// preferences ask, mailed through the XSLT views and the Mailgun client.
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Notifications;
using Dorrevio.Net.Managers.Restores;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Notification;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;
using Dorrevio.Net.Models.Restores;
using Xunit;

namespace Dorrevio.Tests;

/// <summary>
/// Completes backups and restores against the seeded configuration 1 and checks the mail log for
/// the results.
/// </summary>
public class NotificationTests
{
    public NotificationTests()
    {
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
    }

    [Fact]
    public void CompletedBackupIsStoredAndMailedWithItsAgentAndSizes()
    {
        var backups = new BackupManager(new AuthorizationManager(new AuthorizationDataAccess()));
        // The backup is inserted in progress so that it can then be completed with a report.
        int id = backups.InsertBackup(1, Backup.BackupState.InProgress);
        backups.CompleteBackup(new BackupReport
        {
            BackupId = id, BackupConfigurationId = 1, CurrentState = Backup.BackupState.COMPLETED,
            StartedTime = DateTime.UtcNow.AddMinutes(-5), EndedTime = DateTime.UtcNow,
            FilesSearched = 40, BytesSearched = 81920, FilesBackedUp = 12, BytesBackedUp = 4096,
            ErrorList = new List<BackupReportErrorList>(),
        });

        // With no errors in the report, the stored state is Completed.
        Assert.Equal(Backup.BackupState.Completed, backups.GetBackup(id).CurrentState);
        var mail = Harness.Mail();
        // The subject names the agent and its machine.
        Assert.Contains("Backup Agent 1 backup on alice-web-dfw: Completed", mail);
        // 4096 bytes is shown as "4 KB".
        Assert.Contains("4 KB", mail);
    }

    [Fact]
    public void CompletedRestoreIsStoredAndMailedWithItsSizes()
    {
        var backups = new BackupManager(new AuthorizationManager(new AuthorizationDataAccess()));
        // The backup is inserted already Completed, so a restore can be set up from it.
        int backupId = backups.InsertBackup(1, Backup.BackupState.Completed);
        var restores = new Restore2Manager(new Restore2DataAccess());
        var restore = restores.SetupRestore(new Restore
        {
            BackupId = backupId, BackupConfigurationId = 1, SourceDatacenter = "DFW",
            DestinationPath = "/srv/restored", EncryptedPassword = "",
        }, 1, 1);
        restore = restores.CreateRestore(restore, new[] { new BackupRestoreFile { FilePath = "/var/www" } }, null, "DFW");

        // The restore's mail is expected to show 3 * 1024 * 1024 = 3145728 bytes as the full
        // number.
        new RestoreManager().CompleteRestore(new RestoreReport
        {
            RestoreId = restore.ID, CurrentState = RestoreState.COMPLETED,
            StartedTime = DateTime.UtcNow.AddMinutes(-2), EndedTime = DateTime.UtcNow,
            NumFilesRestored = 7, NumBytesRestored = 3 * 1024 * 1024, ErrorList = new List<RestoreReportErrorList>(),
        });

        Assert.Equal(RestoreState.Completed, new RestoreManager().GetRestoreState(restore.ID));
        var mail = Harness.Mail();
        Assert.Contains("Restore to alice-web-dfw: Completed", mail);
        Assert.Contains("3145728", mail);
    }

    [Fact]
    public void RestoreOfTwoFilesStartsThroughBothManagersAndItsReportMailsEachRecipientOnce()
    {
        int backupId = new BackupManager(new AuthorizationManager(new AuthorizationDataAccess())).InsertBackup(1, Backup.BackupState.Completed);
        var restores = new Restore2Manager(new Restore2DataAccess());
        // Creates the restore through the data access directly, then adds two Include files tied
        // to it by JobId.
        int NewRestore()
        {
            // A restore still being created, as Restore2Manager.CreateRestore stores it before it starts it.
            int id = new Restore2DataAccess().CreateRestore(restores.SetupRestore(new Restore
                { BackupId = backupId, BackupConfigurationId = 1, SourceDatacenter = "DFW", DestinationPath = "/srv/restored", EncryptedPassword = "" }, 1, 1), null, null);
            foreach (var path in new[] { "/var/www/index.html", "/var/www/app.js" })
                restores.CreateRestoreFile(new BackupRestoreFile { FilePath = path, Filter = FileEnum.Include, JobId = id });
            return id;
        }
        int first = NewRestore(), second = NewRestore();
        // The two restores are started through different managers. Each is expected to end in
        // StartRequested with its own password and both of its files.
        new RestoreManager().StartRestore(first, "enc-first");
        restores.StartRestore(second, "enc-second", "DFW");
        foreach (var (id, password) in new[] { (first, "enc-first"), (second, "enc-second") })
        {
            Assert.Equal(password, restores.GetRestore(id).EncryptedPassword);
            Assert.Equal(RestoreState.StartRequested, restores.GetRestore(id).RestoreState);
            Assert.Equal(2, restores.GetRestoreFilesForRestore(id, FileEnum.Include).Count);
        }

        // The restore ID in each address keeps these recipients unique, because MailsTo searches
        // every mail sent so far, including mails from earlier runs.
        var recipients = new List<string> { $"one-{second}@example.test", $"two-{second}@example.test" };
        NotificationManager.NotifyRestoreReport(recipients, new RestoreReport
        {
            RestoreId = second, CurrentState = RestoreState.COMPLETED, StartedTime = DateTime.UtcNow, EndedTime = DateTime.UtcNow,
            ErrorList = new List<RestoreReportErrorList>(),
        }, NotificationChannel.Email);
        // Each recipient should get exactly one mail, not one per address in the list.
        foreach (var recipient in recipients)
            Assert.Single(Harness.MailsTo(recipient));
    }
}

// Completion reports: a finished backup or restore is stored and, as the configuration's e-mail
// preferences ask, mailed through the XSLT views and the Mailgun client.
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models.Backups;
using Xunit;

namespace Dorrevio.Tests;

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
        int id = backups.InsertBackup(1, Backup.BackupState.InProgress);
        backups.CompleteBackup(new BackupReport
        {
            BackupId = id, BackupConfigurationId = 1, CurrentState = Backup.BackupState.COMPLETED,
            StartedTime = DateTime.UtcNow.AddMinutes(-5), EndedTime = DateTime.UtcNow,
            FilesSearched = 40, BytesSearched = 81920, FilesBackedUp = 12, BytesBackedUp = 4096,
            ErrorList = new List<BackupReportErrorList>(),
        });

        Assert.Equal(Backup.BackupState.Completed, backups.GetBackup(id).CurrentState);
        var mail = Harness.Mail();
        Assert.Contains("Backup Agent 1 backup on alice-web-dfw: Completed", mail);
        Assert.Contains("4 KB", mail);
    }
}

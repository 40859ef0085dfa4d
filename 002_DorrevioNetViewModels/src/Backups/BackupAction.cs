namespace Dorrevio.Net.ViewModels.Backups
{
    /// <summary>
    /// The actions a BackupActionRequestViewModel may name; BackupManager's StopBackup is the one it has.
    /// </summary>
    public enum BackupAction
    {
        StopBackup = 1
    }
}

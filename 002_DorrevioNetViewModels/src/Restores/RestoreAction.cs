namespace Dorrevio.Net.ViewModels.Restores
{
    /// <summary>
    /// The actions a RestoreActionRequestViewModel may name, after RestoreManager's StartRestore and StopRestore.
    /// </summary>
    public enum RestoreAction
    {
        StartRestore = 1,
        StopRestore = 2
    }
}

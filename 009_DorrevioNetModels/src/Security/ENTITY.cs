namespace Dorrevio.Net.Models.Security
{
    public enum ENTITY
    {
        /// <summary>
        /// Starts at 1 and counts up implicitly to Backup=9.
        /// </summary>
        OnlineDisk = 1,

        MachineAgent,

        BackupConfiguration,

        Company,

        Domain,

        User,

        Restore,

        Cleanup,

        Backup,
        BACKUPCONFIGURATION,
        DORREVIO_AGENT,
        MACHINEAGENT,
        RESTORE,
        RestoreConfiguration,
        SM_AGENT,
        USER,
        USER_DOMAIN,
        eMachine,
        eRestore,
    }
}

/*
 * Entity kinds numbered 1 to 9, from OnlineDisk to Backup. Aliases only reuse those numbers: four
 * names equal MachineAgent (2), three equal Restore (7) and two equal User (6).
 */
namespace Dorrevio.Net.Models.Security
{
    public enum ENTITY
    {
        OnlineDisk = 1,

        MachineAgent,

        BackupConfiguration,

        Company,

        Domain,

        User,

        Restore,

        Cleanup,

        Backup,
        BACKUPCONFIGURATION = BackupConfiguration,
        DORREVIO_AGENT = MachineAgent,
        MACHINEAGENT = MachineAgent,
        RESTORE = Restore,
        RestoreConfiguration = Restore,
        SM_AGENT = MachineAgent,
        USER = User,
        USER_DOMAIN = User,
        eMachine = MachineAgent,
        eRestore = Restore,
    }
}

/*
 * Feature ids come in numbered blocks: 100 to 113 from GetBackupConfiguration to DeleteAgent,
 * volumes at 200 and 201, reporting at 300, and 400 to 407 from UpdateMachineAgent on.
 * FeatureAccess casts stored ids straight to this enum, so inserting or reordering members shifts
 * what each id means.
 */
namespace Dorrevio.Net.Models.Security
{
    public enum FEATURE
    {
        GetBackupConfiguration = 100,

        StartBackup,

        CreateBackupConfiguration,

        SearchBackup,

        ConfigureBackupConfiguration,

        ScheduleBackup,

        DuplicateBackupConfiguration,

        DeleteBackupConfiguration,

        RestoreBackup,

        ConfigureFilesForBackupConfiguration,

        ReportMissedBackup,

        GetMissedBackups,

        GetAllScheduledBackups,

        DeleteAgent,

        CreateVolume = 200,

        DeleteVolume,

        CloudReporting = 300,

        UpdateMachineAgent = 400,
        AccessAdminSite,
        AccessToSnapshotDiffMerge,
        AdminSystemsAndAgents,
        DORREVIO_AGENT_SERVER,
        ERASE_AGENTS,
        IS_WIN_SERVICE,
        SYS0028_GETMACHINEAGENTALL,
    }
}

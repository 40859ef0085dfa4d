/*
 * Defines two enums, AgentPollingMode and RSEEventType. RSEData's constructors turn an
 * RSEEventType into its Event string with ToString(). That makes each member's exact spelling the
 * value that is sent, and the value that RSEManager.GetMessages compares with case-sensitive
 * Equals.
 */
using System;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Enum for active/idle machine states.
    /// </summary>
    public enum AgentPollingMode
    {
        Idle = 0,
        Active = 1,
        RealTime = 2,
        /// <summary>
        /// ALL and REALTIME take the implicit values 3 and 4, continuing after RealTime = 2.
        /// REALTIME is a separate value from RealTime, and its ToString() differs from RealTime's
        /// only by case.
        /// </summary>
        ALL,
        REALTIME,
    }

    /// <summary>
    /// Enum for RSE Event types.
    /// </summary>
    public enum RSEEventType
    {
        /// <summary>
        /// Members are numbered implicitly from 0 in declaration order, so inserting or reordering
        /// a member renumbers every later one. Their ToString() names do not change.
        /// </summary>
        ActivateAccount,
        AgentRegistered,
        Heartbeat,
        Shutdown,
        RequestLogs,
        LogUploadStarted,
        LogUploadFinished,
        ConfigurationChanged,
        BrowseBackup,
        BrowseFolder,
        FolderBrowsed,
        StartBackup,
        StopBackup,
        PauseBackup,
        BackupProgress,
        BackupCompleted,
        BackupFailed,
        BackupStopped,
        BackupSkipped,
        StartRestore,
        StopRestore,
        PauseRestore,
        RestoreProgress,
        RestoreCompleted,
        RestoreFailed,
        RestoreStopped,
        BrowseSnapshots,
        SnapshotsBrowsed,
        StartCleanup,
        StopCleanup,
        CleanupStopped,
        EnableVolumeEncryption,
        VolumeEncryptionEnabled,
        ChangeVolumePassword,
        VolumePasswordChanged,
        VerifyVolumePassword,
        VolumePasswordVerified,
        /// <summary>
        /// These upper-case names are distinct values with their own strings. Because Event strings
        /// are compared case-sensitively, an event named STARTBACKUP never matches a filter on
        /// StartBackup.
        /// </summary>
        ACTIVATED,
        AGENTREGISTERED,
        AGENT_STATUS,
        BACKUPSKIPPED,
        BACKUPSTOPPED,
        BROWSEBACKUP,
        BROWSEFOLDER,
        CHANGEVOLUMEPASSWORD,
        CLEANUPSTOPPED,
        CONFIGURATIONCHANGED,
        ENABLEVOLUMEENCRYPTION,
        LOGUPLOADFINISHED,
        LOGUPLOADSTARTED,
        REQUESTLOGS,
        RESTORESTOPPED,
        SHUTDOWN,
        STARTBACKUP,
        STARTCLEANUP,
        STARTRESTORE,
        STOPBACKUP,
        STOPCLEANUP,
        STOPRESTORE,
        VERIFYVOLUMEPASSWORD,
        VOLUMEENCRYPTIONENABLED,
        VOLUMEPASSWORDCHANGED,
    }
}

/*
 * Defines the payload shapes carried in the Data property of RSEData when commands and status
 * events are posted to the event service. Every payload derives from the empty abstract
 * RSEDataObject, so one property can hold any of them. The class chosen, together with the event
 * name set on RSEData, decides what a message means. The types hold only settable properties and
 * no logic, so any validation or defaulting is up to the code that fills them. Replies read back
 * through RSEResponseData expose their payload as a plain object, not as one of these types.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Has no members; RSEData.Data is typed to it, so only classes deriving from it can be
    /// attached as a payload.
    /// </summary>
    public abstract class RSEDataObject
    {
    }
    public class BackupCommand : RSEDataObject
    {
        public int BackupConfigurationId { get; set; }
        public int BackupId { get; set; }
    }
    /// <summary>
    /// Has the same three fields as BackupSkipped, so only the class and the Event string on the
    /// enclosing RSEData tell a stopped backup from a skipped one.
    /// </summary>
    public class BackupStopped : RSEDataObject
    {
        public int BackupConfigurationId { get; set; }
        public int BackupId { get; set; }
        public DateTime StoppedTime { get; set; }
    }
    public class BackupSkipped : RSEDataObject
    {
        public int BackupConfigurationId { get; set; }
        public int BackupId { get; set; }
        public DateTime StoppedTime { get; set; }
    }
    public class StartRestoreFileItem : RSEDataObject
    {
        public string Pattern { get; set; }
        public string Type { get; set; }
        public string Module { get; set; }
        public string Args { get; set; }
    }
    /// <summary>
    /// No constructor creates the Inclusions or Exclusions lists, so both start as null; code
    /// filling this payload must assign them before adding items.
    /// </summary>
    public class StartRestore : RSEDataObject
    {
        public int RestoreId { get; set; }
        public int RestoreBackupConfigurationId { get; set; }
        public int RestoreFromSnapshotId { get; set; }
        public bool OverwriteFiles { get; set; }
        public List<StartRestoreFileItem> Inclusions { get; set; }
        public List<StartRestoreFileItem> Exclusions { get; set; }
        public string Destination { get; set; }
        public VolumeConfiguration VolumeSource { get; set; }
    }
    /// <summary>
    /// Carries no fields, so the message it sends rests entirely on the Event string of the
    /// enclosing RSEData.
    /// </summary>
    public class ShutdownMessage : RSEDataObject
    {
    }
    public class CreateVolumePasswordMessage : RSEDataObject
    {
        /// <summary>
        /// The password is held only as a hex string that the caller has already encrypted; nothing
        /// in this class encrypts, decodes or checks it.
        /// </summary>
        public string EncryptedPasswordHex { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
    }
    public class ActivateAccount : RSEDataObject
    {
        public string Mode { get; set; }
    }
    public class AgentRegistered : RSEDataObject
    {
        public string MachineName { get; set; }
        public string Datacenter { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string Architecture { get; set; }
        public string Status { get; set; }
    }
    public class BrowseFolder : RSEDataObject
    {
        public string Pattern { get; set; }
    }
    public class BrowseBackup : RSEDataObject
    {
        public int BackupConfigurationId { get; set; }
        public int SnapshotId { get; set; }
        public string Pattern { get; set; }
        public VolumeConfiguration VolumeSource { get; set; }
    }
    public class StopRestore : RSEDataObject
    {
        public int RestoreId { get; set; }
        public int BackupConfigurationId { get; set; }
    }
    public class RestoreStopped : RSEDataObject
    {
        public int RestoreId { get; set; }
        public int BackupConfigurationId { get; set; }
        public DateTime StoppedTime { get; set; }
    }
    public class VerifyVolumePassword : RSEDataObject
    {
        public string EncryptedPasswordHex { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
    }
    public class ChangeVolumePasswordMessage : RSEDataObject
    {
        public string OldEncryptedPasswordHex { get; set; }
        public string NewEncryptedPasswordHex { get; set; }
        public string VolumeUri { get; set; }
        public string VolumeFailoverUri { get; set; }
    }
    public class VolumePasswordChangedMessage : RSEDataObject
    {
    }
    public class VolumeEncryptionEnabledMessage : RSEDataObject
    {
    }

    public class StartCleanup : RSEDataObject
    {
        public int CleanupId { get; set; }
        public VolumeConfiguration VolumeSource { get; set; }
    }
    public class StopCleanup : RSEDataObject
    {
        public int CleanupId { get; set; }
    }
    public class CleanupStopped : RSEDataObject
    {
        public int CleanupId { get; set; }
    }
    public class RequestLogs : RSEDataObject
    {
        public string RequestId { get; set; }
        public string UploadPath { get; set; }
    }

}

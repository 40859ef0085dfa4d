/*
 * Model of one backup run: its configuration, source machine, state, snapshot and flags.
 * IsEncrypted and EncryptionKey are not stored but read from SourceMachine on each access, so they
 * need it set. The nested BackupState enum fixes each state's number and adds upper-case aliases.
 */
using Dorrevio.Net.Models.Security;
using System;

namespace Dorrevio.Net.Models.Backups
{
    public class Backup : BaseModel
    {
        public Backup() { }

        public int BackupConfigurationId { get; set; }
        
        public BackupState CurrentState { get; set; }
        
        public string BackupConfigurationName { get; set; }

        public MachineAgent SourceMachine { get; set; }

        public DateTime StateChangeTime { get; set; }
        
        public bool IsActive { get; set; }

        /// <summary>
        /// With SourceMachine null, reading this or EncryptionKey throws NullReferenceException.
        /// </summary>
        public bool IsEncrypted { get { return SourceMachine.IsEncrypted; } }

        public RSAPublicKey EncryptionKey { get { return SourceMachine.PublicKey; } }

        public int SnapshotId { get; set; }

        public bool IsDeleted { get; set; }

        public enum BackupState
        {
            Queued = 1,

            InProgress = 2,

            Skipped = 3,

            Missed = 4,

            Stopped = 5,

            Completed = 6,

            Failed = 7,

            Preparing = 8,
            
            StartRequested = 9,

            StartScheduled = 10,

            StopRequested = 11,
            
            CompletedWithErrors = 12,
            /// <summary>
            /// Aliases share their target's number (CANCELLED and Stopped are both 5), so they
            /// compare equal and ToString may return either name.
            /// </summary>
            CANCELLED = Stopped,
            COMPLETED = Completed,
            COMPLETED_WITH_ERRORS = CompletedWithErrors,
            Deleted = 13,
            ExpiredUnread = 14,
            FAILED = Failed,
            QUEUED = Queued,
            RUN_REQUEST_SENT = StartRequested,
            SKIPPED = Skipped,
            TIMEOUT = 15,

        }

    }
}

/*
 * Report of one cleanup run on a machine, with byte counts, times, purged snapshot ids and error
 * rows. CleanupStates numbers differ from Backup.BackupState (Completed is 4 here and 6 there), so
 * the two cannot be converted by number. CleanupReportErrorList is the matching error row, keyed
 * by CleanupReportID.
 */
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Cleanup
{
    public class CleanupReport
    {
        public int CleanupReportId { get; set; }

        public MachineAgent SourceMachine { get; set; }

        public CleanupStates CleanupState { get; set; }

        public string Reason { get; set; }

        public long FileBytesBefore { get; set; }

        public long FileBytesAfter { get; set; }

        public long ProtectedBytes { get; set; }

        public DateTime StartedTime { get; set; }

        public DateTime EndedTime { get; set; }

        public int[] PurgedSnapshotIds { get; set; }

        /// <summary>
        /// ErrorList and PurgedSnapshotIds start null until assigned.
        /// </summary>
        public List<CleanupReportErrorList> ErrorList { get; set; }

        public string Diagnostics { get; set; }

        public string AccountId { get; set; }

        public enum CleanupStates
        {
            StartRequested = 1,

            Queued,

            InProgress,

            Completed,

            Failed,

            Stopped,

            CompletedWithErrors,
            /// <summary>
            /// AbortedOnRequest shares 6 with Stopped and FAILED shares 5 with Failed; Pending is
            /// set to 8 explicitly.
            /// </summary>
            AbortedOnRequest = Stopped,
            FAILED = Failed,
            Pending = 8,
        }
    }

    public class CleanupReportErrorList : BaseModel
    {
        public int CleanupReportID { get; set; }

        public int ListIndex { get; set; }

        public int ErrorType { get; set; }

        public string ErrorDesc { get; set; }

        public string ExceptionDesc { get; set; }

        public string ExceptionDetails { get; set; }

        public int ExceptionCode { get; set; }

        public string Path { get; set; }
    }
}

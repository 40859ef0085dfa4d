/*
 * Restore states with explicit numbers. Preparing is 9 though declared third, so declaration order
 * is not numeric order. Upper-case aliases share their targets' values; for example,
 * RESTORE_CANCELLED and Stopped are both 4.
 */
namespace Dorrevio.Net.Models.Restores
{
    public enum RestoreState
    {
        Creating = 0,

        Queued = 1,

        Preparing = 9,
        
        InProgress = 2,

        Completed = 3,

        Stopped = 4,

        Failed = 5,

        StartRequested = 6,

        StopRequested = 7,
        
        CompletedWithErrors = 8,
        COMPLETED = Completed,
        CREATION = Creating,
        Created = Creating,
        FAILED = Failed,
        PARTIAL_COMPLETE = CompletedWithErrors,
        RESTORE_CANCELLED = Stopped,
        RESTORE_FAILED = Failed,
        RESTORE_REQUEST_SENT = StartRequested,
        STOP_REQUESTED = StopRequested,
    }
}

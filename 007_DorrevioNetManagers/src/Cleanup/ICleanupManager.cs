/*
 * Declares the cleanup lifecycle. One call creates a cleanup from a machine agent id and returns
 * an int, and the rest take a cleanup id to queue, start, stop, track or report it.
 */
using Dorrevio.Net.Models.Cleanup;

namespace Dorrevio.Net.Managers.Cleanup
{
    public interface ICleanupManager
    {
        void AddCleanupReport(CleanupReport cr);
        void CleanupInProgress(int cleanupid);
        int CreateCleanup(int machineAgentId);
        CleanupReport GetCompletedCleanupReport(int cleanupId);
        void QueueCleanup(int cleanupid);
        void StartCleanup(int cleanupId, string encryptedPassword);
        void StopCleanup(int cleanupid);
    }
}

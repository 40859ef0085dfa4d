using System.Collections.Generic;
using Dorrevio.Net.Models.Cleanup;

namespace Dorrevio.Net.DataAccess
{
	public interface ICleanupDataAccess
	{
        /// <summary>
        /// Create a cleanup
        /// </summary>
        /// <param name="machineAgentId"></param>
        /// <param name="startRequested"></param>
        /// <returns></returns>
        int CreateCleanup( int machineAgentId, CleanupReport.CleanupStates startRequested );
        /// <summary>
        /// Add a report to a cleanup
        /// </summary>
        /// <param name="cleanupReport"></param>
        void AddCleanupReport( CleanupReport cleanupReport );
        /// <summary>
        /// Purge list of snapshot ids if is purged is true
        /// </summary>
        /// <param name="machineAgentId"></param>
        /// <param name="snapshotIds"></param>
        /// <param name="isPurged"></param>
        void PurgeSnapshots( int machineAgentId, int[] snapshotIds, bool isPurged );
        /// <summary>
        /// Get completed cleanup
        /// </summary>
        /// <param name="cleanupId"></param>
        /// <returns></returns>
        CleanupReport GetCompletedCleanupReport( int cleanupId );
        /// <summary>
        /// Get machine agent id for cleanup id
        /// </summary>
        /// <param name="cleanupId"></param>
        /// <returns></returns>
        int GetCleanupMachine( int cleanupId );
        /// <summary>
        /// Update the cleanup state in the database
        /// </summary>
        /// <param name="cleanupState"></param>
        /// <param name="cleanupId"></param>
        /// <param name="machineAgentId"></param>
        void SetCleanupState( CleanupReport.CleanupStates cleanupState, int cleanupId, int machineAgentId );
        /// <summary>
        /// Get all queued cleanups in database
        /// </summary>
        /// <returns>List of cleanups</returns>
        List<CleanupReport> GetQueuedCleanups( int machineAgentId );
        /// <summary>
        /// Get all running cleanups in database
        /// </summary>
        /// <returns>List of cleanups</returns>
        List<CleanupReport> GetRunningCleanups( int machineAgentId );
	}
}

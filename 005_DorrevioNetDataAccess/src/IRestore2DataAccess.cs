using System;
using System.Collections.Generic;
using Dorrevio.Net.Models.Restores;
using FileEnum = Dorrevio.Net.Models.BackupsAndRestores.FileEnum;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// Interface for restores data access
    /// </summary>
	public interface IRestore2DataAccess
	{
        /// <summary>
        /// When a restore is complete:
        /// create restore report, delete restore, record summary of restore report
        /// </summary>
        /// <param name="report"></param>
        void CompleteRestore( RestoreReport report );
        /// <summary>
        /// Post a restore error to the report
        /// </summary>
        /// <param name="error"></param>
        void InsertRestoreReportErrorList( RestoreReportErrorList error );
        /// <summary>
        /// Update restore job properties in database
        /// </summary>
        /// <param name="rj"></param>
        void UpdateRestore( Restore rj );
        /// <summary>
        /// Update remote agent listener fields of restore job in database
        /// </summary>
        /// <param name="rj"></param>
        void UpdateRestoreRemoteAgent( Restore rj );
        /// <summary>
        /// Update restore job only with current state (restore_state_id) 
        /// to allow casaul classes to update only state and not other entries since they are out of sync
        /// </summary>
        /// <param name="restoreId"></param>
        /// <param name="currentState"></param>
        void UpdateRestoreState( int restoreId, RestoreState currentState );
        /// <summary>
        /// Retrieves a restore job by its restore job id
        /// </summary>
        /// <param name="restoreId"></param>
        /// <returns></returns>
        Restore GetRestore( int restoreId );
        Restore GetRestoreRemoteAgent( int restoreId );

        /// <summary>
        /// Delete a restore file from job. Used when first restoring and file actually exists.
        /// </summary>
        /// <param name="restoreFileID"></param>
        /// <returns></returns>
        void DeleteRestoreFile( int restoreFileID );
        /// <summary>
        /// Inserts skipped files into database for restore job
        /// </summary>
        /// <param name="rf"></param>
        /// <returns></returns>
        int InsertRestoreFile( BackupRestoreFile rf );
        /// <summary>
        /// Inserts a restore job
        /// </summary>
        /// <param name="restore"></param>
        /// <param name="backup_config_name"></param>
        /// <param name="source_machine_name"></param>
        /// <returns></returns>
        int CreateRestore( Restore restore, string backup_config_name = null, string source_machine_name = null );
        /// <summary>
        /// Retrieve restore job id for restore file id
        /// </summary>
        /// <param name="restoreFileId"></param>
        /// <returns></returns>
        int GetRestoreIdForRestoreFileId( int restoreFileId );
        /// <summary>
        /// Retrieve restore files for restore job id
        /// </summary>
        /// <param name="restoreId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        List<BackupRestoreFile> GetRestoreFilesForRestore( int restoreId, FileEnum filter );

        /// <summary>
        /// Get completed restore report
        /// </summary>
        /// <param name="restoreId"></param>
        /// <returns></returns>
        RestoreReport GetCompletedRestoreReport( int restoreId );
        /// <summary>
        /// Get restore summaries within dates
        /// </summary>
        /// <param name="domainUserId"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        List<RestoreReport> GetCompletedRestoreReports( int domainUserId, DateTime startTime, DateTime endTime );
        /// <summary>
        /// Retrieves error logs for restore summary
        /// </summary>
        /// <param name="restoreSummaryID"></param>
        /// <returns></returns>
        List<RestoreReportErrorList> GetRestoreReportErrors( int restoreSummaryID );
        /// <summary>
        /// Get list of all restore jobs in queued state
        /// </summary>
        /// <returns></returns>
        List<Restore> GetQueuedRestores( int machineAgentId );
        /// <summary>
        /// Get list of all restore jobs in running state
        /// </summary>
        /// <returns></returns>
        List<Restore> GetRunningRestores( int machineAgentId );
	}
}

using System;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Notifies the DORREVIO Agent that the REST API has stopped the backup, either independently or
    /// at the request of the backup client because it determined that there was no changed data
    /// to be backed up.
    /// </summary>
    public class BackupSkipped : RSEDataObject
    {
        /// <summary>
        /// Backup configuration that was used to define what data would have been backed up.
        /// </summary>
        public int BackupConfigurationId { get; set; }

        /// <summary>
        /// Uniquely identifies the individual backup.
        /// </summary>
        public int BackupId { get; set; }

        /// <summary>
        /// Time that the backup was Stopped.
        /// </summary>
        public DateTime StoppedTime { get; set; }
    }
}

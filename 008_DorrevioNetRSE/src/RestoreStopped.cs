using System;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    ///  Notifies the DORREVIO Agent that the REST API has stopped the restore, either independently or 
    ///  at the request of the backup client.
    /// </summary>
    public class RestoreStopped : RSEDataObject
    {
        /// <summary>
        /// The ids match the StopRestore or StartRestore that this reply answers.
        /// </summary>
        public int RestoreId { get; set; }
        /// <summary>
        /// Defaults to zero when the sender leaves it unset.
        /// </summary>
        public int BackupConfigurationId { get; set; }
        /// <summary>
        /// Time that the restore was Stopped.
        /// </summary>
        public DateTime StoppedTime { get; set; }
    }
}

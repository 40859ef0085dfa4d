using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// SnapshotId and Pattern narrow the browse within the backup configuration given by
    /// BackupConfigurationId.
    /// </summary>
    public class BrowseBackup : RSEDataObject
    {
        /// <summary>
        /// Backup configuration that defines what data is to be backed up. This is the API value, not the DORREVIO value.
        /// </summary>
        public int BackupConfigurationId { get; set; }

        /// <summary>
        /// Snapshot Id.
        /// </summary>
        public int SnapshotId { get; set; }

        public string Pattern { get; set; }
        /// <summary>
        /// Null unless the sender sets it.
        /// </summary>
        public VolumeConfiguration VolumeSource { get; set; }
    }
}

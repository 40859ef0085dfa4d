using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Request to start a backup.
    /// </summary>
    public class BackupCommand : RSEDataObject
    {
        /// <summary>
        /// Backup configuration that defines what data is to be backed up. This is the API value, not the DORREVIO value.
        /// </summary>
        public int BackupConfigurationId { get; set; }

        /// <summary>
        /// Uniquely identifies the individual backup. This is the API value, not the DORREVIO value.
        /// </summary>
        public int BackupId { get; set; }
    }
}

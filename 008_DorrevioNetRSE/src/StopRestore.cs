namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Request to stop the restore.
    /// </summary>
    public class StopRestore : RSEDataObject
    {
        /// <summary>
        /// Both ids are API values, matching those sent in StartRestore.
        /// </summary>
        public int RestoreId { get; set; }
        public int BackupConfigurationId { get; set; }
    }
}

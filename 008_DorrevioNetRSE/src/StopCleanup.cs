namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Request to stop the cleanup.
    /// </summary>
    public class StopCleanup : RSEDataObject
    {
        /// <summary>
        /// Matches the CleanupId sent in StartCleanup.
        /// </summary>
        public int CleanupId { get; set; }
    }
}

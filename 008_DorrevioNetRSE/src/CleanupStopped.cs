namespace Dorrevio.Net.RSE
{
    /// <summary>
    ///  Notifies the DORREVIO Agent that the REST API has stopped the cleanup, either independently or 
    ///  at the request of the backup client.
    /// </summary>
    public class CleanupStopped : RSEDataObject
    {
        /// <summary>
        /// Echoes the CleanupId of the StartCleanup or StopCleanup it answers.
        /// </summary>
        public int CleanupId { get; set; }
    }
}

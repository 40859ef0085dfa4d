using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.RSE
{
	/// <summary>
	/// Request to start a cleanup.
	/// </summary>
	public class StartCleanup : RSEDataObject
	{
		/// <summary>
		/// Uniquely identifies the individual cleanup. This is the API value, not the DORREVIO value.
		/// </summary>
		public int CleanupId { get; set; }

        /// <summary>
        /// Gives the volume that the cleanup works on; null unless the sender sets it.
        /// </summary>
        public VolumeConfiguration VolumeSource { get; set; }
    }
}

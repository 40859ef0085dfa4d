namespace Dorrevio.Net.RSE
{
	/// <summary>
	/// Notifies the DORREVIOAgent that a volume's encryption has been enabled.
	/// </summary>
	public class VolumeEncryptionEnabledMessage : RSEDataObject
	{
		/// <summary>
		/// No fields; the event name in RSEData carries the meaning.
		/// </summary>
		public VolumeEncryptionEnabledMessage()
		{
		}
	}
}

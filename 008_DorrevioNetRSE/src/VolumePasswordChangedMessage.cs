namespace Dorrevio.Net.RSE
{
	/// <summary>
	/// Notifies the DORREVIOAgent that a volume's password has been changed.
	/// </summary>
	public class VolumePasswordChangedMessage : RSEDataObject
	{
		/// <summary>
		/// No fields; the event name in RSEData carries the meaning.
		/// </summary>
		public VolumePasswordChangedMessage()
		{
		}
	}
}

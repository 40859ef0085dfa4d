using System;

namespace Dorrevio.Net.RSE
{
	/// <summary>
	/// Data is typed as Object because the content type depends on Event and is not known when the
	/// JSON is read.
	/// </summary>
	public class RSEResponseData
	{
		/// <summary>
		/// The event being posted.
		/// </summary>
		public string Event { get; set; }

		/// <summary>
		/// DORREVIO's internal id of the machine agent which originated the event.
		/// </summary>
		public int MachineAgentId { get; set; }

		/// <summary>
		/// GUID identifying a request that was sent to the agent and should be responded.
		/// </summary>
		public string RequestId { get; set; }

		/// <summary>
		/// Indicates if an event was successful.
		/// </summary>
		public bool Succeeded { get; set; }

		/// <summary>
		/// Data object for a particular event type. This should be one of the RSE Data Object types.  
		/// </summary>
		public Object Data { get; set; }
	}
}

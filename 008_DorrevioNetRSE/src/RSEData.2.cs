using System;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Represents the data sent to RSE.
    /// </summary>
    public class RSEData
    {
        /// <summary>
        /// The event being posted.
        /// </summary>
        public string Event { get; set; }

        /// <summary>
        /// Guid identifying a request that should be responded.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Indicates if an event was successful.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// An RSE Data Object.
        /// </summary>
        public RSEDataObject Data { get; set; }

        /// <summary>
        /// ID of the backup target as determined by DORREVIO.
        /// </summary>
        public int MachineAgentId { get; set; }

        /// <summary>
        /// Needed for deserialization; Event and RequestId stay null, which GetMessages reads as no
        /// filter.
        /// </summary>
        public RSEData()
        {
        }

        /// <summary>
        /// Constructor for generating a new message with a guid as the RequestId.
        /// </summary>
        /// <param name="eventType">Event type.</param>
        public RSEData(RSEEventType eventType)
        {
            // The enum name becomes the event string, so renaming an RSEEventType member changes
            // what is sent.
            Event = eventType.ToString();
            // A new GUID lets replies be matched by RequestId in GetMessages.
            RequestId = Guid.NewGuid().ToString();
            // Succeeded defaults to true; failure messages must set it to false.
            Succeeded = true;
        }

        /// <summary>
        /// Constructor for generating a new message with the given guid as the RequestId.
        /// </summary>
        /// <param name="eventType">Event type.</param>
        /// <param name="requestID">GUID identifying a old request.</param>
        public RSEData(RSEEventType eventType, Guid requestID)
        {
            // Reuses the GUID of an earlier request so the reply can be matched to it.
            Event = eventType.ToString();
            RequestId = requestID.ToString();
            Succeeded = true;
        }
    }
}

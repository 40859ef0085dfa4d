/*
 * Builds the envelope posted to the event service; the same type serves as the filter passed to
 * RSEManager.GetMessages.
 */
using System;

namespace Dorrevio.Net.RSE
{
    public class RSEData
    {
        public string Event { get; set; }
        public string RequestId { get; set; }
        public bool Succeeded { get; set; }
        public RSEDataObject Data { get; set; }
        public int MachineAgentId { get; set; }

        public RSEData()
        {
        }

        /// <summary>
        /// Gives each message a new GUID request id and marks it succeeded; the parameterless
        /// constructor leaves both unset.
        /// </summary>
        public RSEData(RSEEventType eventType)
        {
            Event = eventType.ToString();
            RequestId = Guid.NewGuid().ToString();
            Succeeded = true;
        }

        public RSEData(RSEEventType eventType, Guid requestID)
        {
            Event = eventType.ToString();
            RequestId = requestID.ToString();
            Succeeded = true;
        }
    }
}

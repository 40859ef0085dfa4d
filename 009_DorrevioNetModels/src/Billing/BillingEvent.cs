/*
 * Billing event for a machine agent on a host server. ComputeEventStartTime gives the start of the
 * billed span and keeps the last known event time only when it falls on the current UTC day; the
 * end is EventTime.
 */
using System;

namespace Dorrevio.Net.Models.Billing
{
    public class BillingEvent
    {
        public int BillingQueueId { get; set; }

        public string BillingEventId { get; set; }

        public string HostServerId { get; set; }

        public string HostServerGuid { get; set; }

        public static string InvalidCloudServer = "NOT_A_VALID_CLOUD_SERVER";
        
        public string BillingEventMessage { get; set; }

        public int MachineAgentId { get; set; }

        public DateTime EventStartTime { get; set; }
        
        public DateTime EventEndTime { get; set; }

        public int DomainUsernameId { get; set; }

        public string ServerDatacenter { get; set; }

        public virtual int BillingEventType { get; set; }

        public int EventTrigger { get; set; }

        public DateTime EventTime { get; set; }

        public DateTime? LastKnownEventTime { get; set; }

        public string HostServerName { get; set; }

        public DateTime ComputeEventStartTime()
        {
            var utcNow = DateTime.UtcNow.Date;
            if (this.LastKnownEventTime.HasValue)
            {
                // Example: a LastKnownEventTime of 09:15 today returns 09:15; 23:00 yesterday, or
                // null, returns 00:00 today. The stored value's date is compared as is, with no
                // time-zone conversion.
                if (utcNow.CompareTo(this.LastKnownEventTime.Value.Date) == 0)
                {
                    return this.LastKnownEventTime.Value;
                }
            }
            return utcNow;
        }

        
        public DateTime ComputeEventEndTime()
        {
            return EventTime;
        }
    }
}

/*
 * Reads and writes the billing event queue in the "Billing" database through stored procedures.
 * Events are queued with PostBillingEvents and read back as BillingEventNotifier objects by
 * GetQueuedBillingEvents. After each delivery attempt to Atom Hopper, its outcome is written back
 * with UpdateQueueStatus.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Models.Cleanup;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Core.Security.LoginTicket;

#endregion

namespace Dorrevio.Net.Billing
{
    public class BillingDataAccess
    {

        /// <summary>
        /// Adds a billing event to the queue.
        /// </summary>
        public void PostBillingEvents(BillingEvent theEvent)
        {
            using (SqlHelper dataService = new SqlHelper("Billing"))
            {
                // Arguments are passed by position, so their order must match the procedure's
                // parameter list exactly. The reader is closed at once because the call returns no
                // rows to read. The audit name comes from the current login ticket, so a ticket
                // must be available.
                dataService.ExecuteReader("spQueueBillingEvent",
                    theEvent.HostServerId,               //0 - hostServerId
                    theEvent.HostServerGuid,             //1 - hostServerGuid
                    theEvent.ServerDatacenter,           //2 - serverDatacenter
                    theEvent.MachineAgentId,             //3 - machineAgentId
                    theEvent.DomainUsernameId,           //4 - domainUsernameId
                    theEvent.BillingEventId,             //5 - billingEventMessageId
                    theEvent.BillingEventMessage,        //6 - theEvent
                    theEvent.BillingEventType,           //7 - eventType
                    theEvent.EventStartTime,             //8 - eventStartTime
                    theEvent.EventEndTime,               //9 - eventEndTime
                    theEvent.EventTrigger,               //10 - event_trigger
                    theEvent.EventTime,                  //11 - event_time,
                    LoginTicketDataAccess.GetCurrent().AuditName  //12 - auditName
                    ).Close();
            }
        }

        /// <summary>
        /// Updates the status of a queued billing event.
        /// </summary>
        /// <param name="ahResponse">AtomHopperResponse object containing status of message (billing event) posted to Atom Hopper.</param>
        public void UpdateQueueStatus(AtomHopperResponse ahResponse)
        {
            using (SqlHelper dataService = new SqlHelper("Billing"))
            {
                // Records one delivery outcome against the queue entry and event IDs. The sixth
                // argument tags the update with the environment name from the YAML appSetting
                // section; an ApplicationEnv of "prod", for example, gives "BillingService |
                // prod".
                dataService.ExecuteReader("[spUpdateBillingQueueStatus]",
                    ahResponse.BillingQueueId,                              //0
                    ahResponse.BillingEventId,                              //1
                    ahResponse.Succeeded,                                   //2
                    ahResponse.HttpResponseCode,                            //3
                    ahResponse.HttpResponseMessage,                         //4
                    "BillingService | " + YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv")       //5
                ).Close();
            }
        }

        /// <summary>
        /// Returns a list of Billing Event Notifiers
        /// </summary>
        public List<BillingEventNotifier> GetQueuedBillingEvents()
        {
            using ScopeLog log = new ScopeLog();

            List<BillingEventNotifier> billingEvents = new List<BillingEventNotifier>();

            using (SqlHelper dataService = new SqlHelper("Billing"))
            {
                // Returns one notifier per row the procedure yields, in reader order; an empty
                // queue gives an empty list.
                SqlDataReader reader = dataService.ExecuteReader("[spGetQueuedBillingEvents]");

                while (reader.Read())
                {
                    BillingEventNotifier billingEvent = new BillingEventNotifier();

                    // Integer columns go through ToString before Convert.ToInt32, so a NULL here
                    // becomes an empty string and throws FormatException.
                    billingEvent.BillingQueueId = Convert.ToInt32(reader["billing_queue_id"].ToString());
                    billingEvent.DomainUsernameId = Convert.ToInt32(reader["domain_username_id"].ToString());
                    billingEvent.BillingEventId = reader["billing_event_message_id"].ToString();
                    billingEvent.BillingEventMessage = reader["the_event"].ToString();
                    billingEvent.BillingEventType = Convert.ToInt32(reader["event_type"].ToString());
                    // NULL server_id and host_guid are kept as null rather than being turned into
                    // empty strings.
                    billingEvent.HostServerId = reader["server_id"].Equals(DBNull.Value) ? null : reader["server_id"].ToString();
                    billingEvent.HostServerGuid = reader["host_guid"].Equals(DBNull.Value) ? null : reader["host_guid"].ToString();

                    // When server_datacenter is NULL the property is left at whatever value a new
                    // BillingEventNotifier starts with.
                    if (!reader["server_datacenter"].Equals(DBNull.Value))
                    {
                        billingEvent.ServerDatacenter = reader["server_datacenter"].ToString();
                    }

                    billingEvents.Add(billingEvent);
                }
                reader.Close();
            }
            return billingEvents;
        }
    }
}

/*
 * Queues usage-billing events, reads the queue back for delivery and records each delivery's
 * outcome, all through stored procedures on the Billing connection. Rows from
 * GetQueuedBillingEvents become BillingEventNotifier objects. Their BillingQueueId and
 * BillingEventId are what UpdateQueueStatus later sends back, together with the feed's HTTP
 * result. Each method opens and disposes its own SqlHelper, so the class holds no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.Billing
{
    public class BillingDataAccess
    {
        public void PostBillingEvents(BillingEvent theEvent)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Billing"))
            {
                // Sends the event's fields and the current login's AuditName to the queuing
                // procedure; no rows are read from the returned reader, which is only closed.
                SqlDataReader dr = sqlHelper.ExecuteReader("spQueueBillingEvent", theEvent.HostServerId, theEvent.HostServerGuid, theEvent.ServerDatacenter, theEvent.MachineAgentId, theEvent.DomainUsernameId, theEvent.BillingEventId, theEvent.BillingEventMessage, theEvent.BillingEventType, theEvent.EventStartTime, theEvent.EventEndTime, theEvent.EventTrigger, theEvent.EventTime, LoginTicketDataAccess.GetCurrent().AuditName);
                dr.Close();
            }
        }

        public void UpdateQueueStatus(AtomHopperResponse ahResponse)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Billing"))
            {
                // The last argument tags the update with its source; an ApplicationEnv value of
                // staging, for example, gives "BillingService | staging".
                SqlDataReader dr = sqlHelper.ExecuteReader("[spUpdateBillingQueueStatus]", ahResponse.BillingQueueId, ahResponse.BillingEventId, ahResponse.Succeeded, ahResponse.HttpResponseCode, ahResponse.HttpResponseMessage, "BillingService | " + YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv"));
                dr.Close();
            }
        }

        public List<BillingEventNotifier> GetQueuedBillingEvents()
        {
            using (var sc = new ScopeLog())
            {
                List<BillingEventNotifier> evts = new List<BillingEventNotifier>();
                using (SqlHelper sqlHelper = new SqlHelper("Billing"))
                {
                    // Every returned row is mapped in the order the procedure gives; an empty
                    // queue yields an empty list rather than null.
                    SqlDataReader dr = sqlHelper.ExecuteReader("[spGetQueuedBillingEvents]");
                    while (dr.Read())
                    {
                        BillingEventNotifier billingEvent = new BillingEventNotifier();
                        // Integer columns pass through ToString, so a NULL becomes an empty
                        // string, Convert.ToInt32 throws, and the whole call fails with no partial
                        // list.
                        billingEvent.BillingQueueId = Convert.ToInt32(dr["billing_queue_id"].ToString());
                        billingEvent.DomainUsernameId = Convert.ToInt32(dr["domain_username_id"].ToString());
                        // The event id comes from the billing_event_message_id column and is kept
                        // as a string.
                        billingEvent.BillingEventId = dr["billing_event_message_id"].ToString();
                        billingEvent.BillingEventMessage = dr["the_event"].ToString();
                        billingEvent.BillingEventType = Convert.ToInt32(dr["event_type"].ToString());
                        // A NULL server id or host GUID stays null instead of becoming an empty
                        // string.
                        billingEvent.HostServerId = DBNull.Value.Equals(dr["server_id"]) ? null : dr["server_id"].ToString();
                        billingEvent.HostServerGuid = DBNull.Value.Equals(dr["host_guid"]) ? null : dr["host_guid"].ToString();
                        if (!DBNull.Value.Equals(dr["server_datacenter"]))
                        {
                            billingEvent.ServerDatacenter = dr["server_datacenter"].ToString();
                        }
                        evts.Add(billingEvent);
                    }
                    dr.Close();
                }
                return evts;
            }
        }

    }
}

/*
 * Builds license billing events for machine agents and reads the queue of events waiting to be
 * sent. RaiseLicenseBillingEvent looks up the agent's user and skips users in the Customer group.
 * For the rest, it fills a LicenseBillingEvent from the agent, renders it as an Atom entry with
 * one of two XML templates chosen by the agent's flavor, and posts it through BillingDataAccess.
 * Queue reads and status updates go through the same data-access class. Datacenter codes are
 * mapped to suffixed names through a static dictionary loaded from the database on first use.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Security;
using Dorrevio.Net.DataAccess.Container;
using Dorrevio.Net.DataAccess.Core;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Billing
{
    public class BillingManager
    {
        static readonly ILog log = LogManager.GetLogger(typeof(BillingManager));

        public static List<BillingEventNotifier> GetQueuedBillingEvents()
        {
            using (new ScopeLog())
            {
                BillingDataAccess dataAccess = new BillingDataAccess();
                return dataAccess.GetQueuedBillingEvents();
            }
        }

        /// <summary>
        /// Records the result of a send, carried in the response object, against the queued events.
        /// </summary>
        public static void UpdateQueueStatus(AtomHopperResponse ahResponse)
        {
            BillingDataAccess dataAccess = new BillingDataAccess();
            dataAccess.UpdateQueueStatus(ahResponse);
        }

        /// <summary>
        /// When billingDate is null, each of the three times reads DateTime.UtcNow separately, so
        /// they can differ by a few ticks.
        /// </summary>
        public static void RaiseLicenseBillingEvent(MachineAgent agent, BillingEventTriggers trigger, DateTime? billingDate = null)
        {
            using (new ScopeLog())
            {
                var user = new UserDataAccess().GetUser(agent.UserDomainId);

                UserGroup group = user.Group;

                // Customer-group users get no event; the method returns before anything is built
                // or posted.
                if (UserGroup.Customer == group)
                {
                    // don't provision
                    return;
                }

                // A blank HostServerId is replaced by BillingEvent.InvalidCloudServer so the field
                // is never empty.
                LicenseBillingEvent oBillingEvent = new LicenseBillingEvent()
                {
                    BillingEventId = Guid.NewGuid().ToString(),
                    DomainUsernameId = user.ID,                    
                    HostServerId = string.IsNullOrWhiteSpace(agent.HostServerId) ? BillingEvent.InvalidCloudServer : agent.HostServerId,
                    EventTime = billingDate ?? DateTime.UtcNow, // NOTE: Must be UTC time as it is converted to string in service (long)
                    EventStartTime = billingDate ?? DateTime.UtcNow,
                    EventEndTime = billingDate ?? DateTime.UtcNow,
                };
                log.Debug("-----(BillingEventID: " + oBillingEvent.BillingEventId + ")");
                // Uses the same InvalidCloudServer fallback for a blank host id.
                oBillingEvent.HostServerGuid = string.IsNullOrWhiteSpace(agent.HostServerHostId) ? BillingEvent.InvalidCloudServer : agent.HostServerHostId;
                oBillingEvent.MachineAgentId = agent.ID;
                oBillingEvent.ServerDatacenter = agent.Datacenter;
                oBillingEvent.HostServerName = agent.MachineName;
                // Agents of the flavor checked here get the template with external='false' and a
                // serverID attribute. Every other flavor gets external='true' with no serverID.
                if (agent.Flavor == Flavor.Gallerel)
                {
                    oBillingEvent.BillingEventMessage = ComposeV3LicenseBillingEventForGallerelServers(oBillingEvent, user.CloudAccountId);
                }
                else
                {
                    oBillingEvent.BillingEventMessage = ComposeV3LicenseBillingEventForExternalServers(oBillingEvent, user.CloudAccountId);
                }

                // The trigger is stored as its integer value.
                oBillingEvent.EventTrigger = (int)trigger;
                BillingDataAccess billingDataAccess = new BillingDataAccess();
                billingDataAccess.PostBillingEvents(oBillingEvent);
            }
        }

        /// <summary>
        /// Fills placeholders {0} to {7}. The time uses the "s" pattern (yyyy-MM-ddTHH:mm:ss, no
        /// offset) plus a literal Z, which is correct only because EventTime is UTC. The datacenter
        /// code goes into region and its suffixed name into dataCenter. The server name is escaped,
        /// while the ids and account id are inserted as they are.
        /// </summary>
        private static string ComposeV3LicenseBillingEventForGallerelServers(BillingEvent billingEvent, string accountId)
        {
            using (new ScopeLog())
            {
                string messageTemplate = @"<atom:entry xmlns='http://docs.gallerel.com/core/event'
                                                xmlns:cb-lic='http://docs.gallerel.com/usage/cloudbackup/license'
                                                xmlns:atom='http://www.w3.org/2005/Atom'>
                                        <atom:content type='application/xml'>
                                            <event eventTime='{0}' 
                                                   region='{1}' dataCenter='{2}' type='USAGE_SNAPSHOT'
                                                   id='{3}'
                                                   resourceId='{4}'
                                                   tenantId='{5}' version='1'>
                                                <cb-lic:product version='3' serviceCode='CloudBackup'
                                                                serverName='{6}' serverID='{7}' external='false'
                                                                resourceType='AGENT'/>
                                            </event>
                                        </atom:content>
                                    </atom:entry>";

                var message = string.Format(messageTemplate,
                    string.Format("{0:s}Z", billingEvent.EventTime) /*{0}*/,
                    EncodedXml(billingEvent.ServerDatacenter),
                    EncodedXml(GetDCWithNumberSuffix(billingEvent.ServerDatacenter)),
                    billingEvent.BillingEventId,
                    billingEvent.MachineAgentId.ToString(),
                    accountId,
                    EncodedXml(billingEvent.HostServerName),
                    billingEvent.HostServerId);
                return message;
            }

        }

        /// <summary>
        /// Same layout as the other template but with seven placeholders and no serverID.
        /// MachineAgentId is passed as an int and formatted by string.Format.
        /// </summary>
        private static string ComposeV3LicenseBillingEventForExternalServers(BillingEvent billingEvent, string accountId)
        {
            using (new ScopeLog())
            {
                string messageTemplate = @"<atom:entry xmlns='http://docs.gallerel.com/core/event'
                                                xmlns:cb-lic='http://docs.gallerel.com/usage/cloudbackup/license'
                                                xmlns:atom='http://www.w3.org/2005/Atom'>
                                        <atom:content type='application/xml'>
                                            <event eventTime='{0}' 
                                                   region='{1}' dataCenter='{2}' type='USAGE_SNAPSHOT'
                                                   id='{3}'
                                                   resourceId='{4}'
                                                   tenantId='{5}' version='1'>
                                                <cb-lic:product version='3' serviceCode='CloudBackup'
                                                                serverName='{6}' external='true'
                                                                resourceType='AGENT'/>
                                            </event>
                                        </atom:content>
                                    </atom:entry>";

                var message = string.Format(messageTemplate,
                    string.Format("{0:s}Z", billingEvent.EventTime) /*{0}*/,
                    EncodedXml(billingEvent.ServerDatacenter),
                    EncodedXml(GetDCWithNumberSuffix(billingEvent.ServerDatacenter)),
                    billingEvent.BillingEventId,
                    billingEvent.MachineAgentId,
                    accountId,
                    EncodedXml(billingEvent.HostServerName));
                return message;
            }

        }

        /// <summary>
        /// Null, empty or whitespace input gives an empty string. Otherwise SecurityElement.Escape
        /// replaces &amp;, &lt;, &gt;, " and ' with entities, so "A&amp;B" becomes "A&amp;amp;B".
        /// Escaping ' matters because the templates use single-quoted attributes.
        /// </summary>
        private static string EncodedXml(string value)
        {
            string encodedString = string.Empty;
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrWhiteSpace(value))
                encodedString = SecurityElement.Escape(value);
            return encodedString;
        }

        /// <summary>
        /// A process-wide cache shared by all callers; an empty dictionary means it has not been
        /// loaded yet.
        /// </summary>
        public static Dictionary<string, string> dcs = new Dictionary<string, string>();
        

        /// <summary>
        /// Loads the map on the first call, then looks up dc. An unknown code returns null, because
        /// TryGetValue resets the out value, and EncodedXml then turns that null into an empty
        /// attribute. A null dc makes TryGetValue throw ArgumentNullException.
        /// </summary>
        private static string GetDCWithNumberSuffix(string dc)
        {
            string value = string.Empty;
            if (dcs == null || dcs.Count == 0)
            {
                dcs = new Dictionary<string, string>();
                CoreDataAccess cda = new CoreDataAccess();
                // If the database returns no rows, the dictionary stays empty and the next call
                // loads it again.
                dcs = cda.GetAllDCWithSuffix();
                if (dcs.TryGetValue(dc, out value))
                {
                    return value;
                }
            }
            else
            {
                if (dcs.TryGetValue(dc, out value))
                {
                    return value;
                }
            }
            return value;
        }
    }
}

/*
 * Turns machine agent license activity into queued billing events, and passes queue reads and
 * status updates straight through to BillingDataAccess. RaiseLicenseBillingEvent resolves the
 * agent's user, skips trial users, fills a LicenseBillingEvent from the agent, renders it as an
 * Atom entry XML message and posts it. The two composer methods build that message with
 * String.Format. They escape free-text values through EncodedXml and map the datacenter to its
 * suffixed name through GetDCWithNumberSuffix, which keeps a lazily loaded static table in dcs.
 */
using System;

using Dorrevio.Net.DataAccess.Core;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Billing;
using log4net;
using System.Collections.Generic;
using Dorrevio.Net.DataAccess.Users;
using System.Security;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.Gallerel;

namespace Dorrevio.Net.Billing
{
    /// <summary>
    /// All members are static, and the only shared mutable state is the dcs table.
    /// </summary>
    public class BillingManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BillingManager));

        public static List<BillingEventNotifier> GetQueuedBillingEvents()
        {
            using (var scopeLog = new ScopeLog())
            {
                BillingDataAccess bda = new BillingDataAccess();
                return bda.GetQueuedBillingEvents();
            }
        }

        public static void UpdateQueueStatus(AtomHopperResponse ahResponse)
        {
            BillingDataAccess bda = new BillingDataAccess();
            bda.UpdateQueueStatus(ahResponse);
        }

        /// <summary>
        /// When billingDate is given, it supplies all three event times; when it is omitted, each
        /// time reads DateTime.UtcNow separately. Users in the Trial group return early, and no
        /// event is created or posted for them.
        /// </summary>
        public static void RaiseLicenseBillingEvent(MachineAgent agent, BillingEventTriggers trigger, DateTime? billingDate = default(DateTime?))
        {
            using (var scopeLog = new ScopeLog())
            {
                User user = (new UserDataAccess()).GetUser(agent.UserDomainId);

                if (user.Group == UserGroup.Trial)
                {
                    return;
                }

                // A blank or whitespace HostServerId is replaced with
                // BillingEvent.InvalidCloudServer. HostServerGuid gets the same fallback just
                // below.
                LicenseBillingEvent licenseEvent = new LicenseBillingEvent()
                {
                    BillingEventId = Guid.NewGuid().ToString(),
                    DomainUsernameId = user.ID,
                    HostServerId = (String.IsNullOrWhiteSpace(agent.HostServerId) == false ? agent.HostServerId : BillingEvent.InvalidCloudServer),
                    EventTime = billingDate ?? DateTime.UtcNow,
                    EventStartTime = billingDate ?? DateTime.UtcNow,
                    EventEndTime = billingDate ?? DateTime.UtcNow
                };
                // Logs the new event id at Debug level, so the posted event can be matched to this
                // call.
                log.Debug("-----(BillingEventID: " + licenseEvent.BillingEventId + ")");
                licenseEvent.HostServerGuid = (string.IsNullOrWhiteSpace(agent.HostServerHostId) == false ? agent.HostServerHostId : BillingEvent.InvalidCloudServer);
                licenseEvent.MachineAgentId = agent.ID;
                licenseEvent.ServerDatacenter = agent.Datacenter;
                licenseEvent.HostServerName = agent.MachineName; 
               
                // The message layout depends on agent.Flavor. The flavor tested here gets a
                // message with a serverID attribute and external='false'; every other flavor gets
                // one without serverID and with external='true'.
                if (agent.Flavor == Flavor.Gallerel)
                { // Prepare a V3 event
                    licenseEvent.BillingEventMessage = (ComposeV3LicenseBillingEventForGallerelServers(licenseEvent, user.CloudAccountId));                    
                }
                else
                { // Prepare a V3 event
                    licenseEvent.BillingEventMessage = ComposeV3LicenseBillingEventForExternalServers(licenseEvent, user.CloudAccountId);                    
                }

                // The trigger is stored as its integer enum value. The event is posted with its
                // message already composed.
                licenseEvent.EventTrigger = (int)trigger;   
                (new BillingDataAccess()).PostBillingEvents(licenseEvent);
            }
        }
        /// <summary>
        /// Placeholders 0 to 7 are filled, in order, with the event time, region, suffixed
        /// datacenter, event id, agent id as resourceId, account as tenantId, server name and host
        /// server id. The time uses the sortable 's' pattern plus a literal Z, so a time of
        /// 14:05:09 renders as T14:05:09Z with no fraction. EventTime is therefore expected to be
        /// UTC already.
        /// </summary>
        private static string ComposeV3LicenseBillingEventForGallerelServers(BillingEvent billingEvent, String accountId)
        {
            using (var scopeLog = new ScopeLog())
            {
                string message = String.Format(@"<atom:entry xmlns='http://docs.gallerel.com/core/event'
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
                                    </atom:entry>",
                                        String.Format("{0:s}Z", billingEvent.EventTime),
                                        EncodedXml(billingEvent.ServerDatacenter),
                                        EncodedXml(GetDCWithNumberSuffix(billingEvent.ServerDatacenter)),
                                        billingEvent.BillingEventId,
                                        billingEvent.MachineAgentId.ToString(),
                                        accountId,
                                        EncodedXml(billingEvent.HostServerName),
                                        billingEvent.HostServerId
                                        );
                return message;
            }
        }
        /// <summary>
        /// Uses the same layout as the other composer but with seven placeholders. serverID is left
        /// out and external is 'true'.
        /// </summary>
        private static string ComposeV3LicenseBillingEventForExternalServers(BillingEvent billingEvent, String accountId)
        {
            using (var scopeLog = new ScopeLog())
            {
                string message = String.Format(@"<atom:entry xmlns='http://docs.gallerel.com/core/event'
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
                                    </atom:entry>", 
                                        String.Format("{0:s}Z", billingEvent.EventTime),
                                        EncodedXml(billingEvent.ServerDatacenter),
                                        EncodedXml(GetDCWithNumberSuffix(billingEvent.ServerDatacenter)),
                                        billingEvent.BillingEventId,
                                        billingEvent.MachineAgentId,
                                        accountId,
                                        EncodedXml(billingEvent.HostServerName)
                                        );
                return message;
            }
        }
        /// <summary>
        /// Returns an empty string for null, empty or whitespace input. Otherwise
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, the quote and the apostrophe with XML
        /// entities, so 'A&amp;B' becomes 'A&amp;amp;B'.
        /// </summary>
        private static string EncodedXml(string value)
        {
            string encodedXml = String.Empty;
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrWhiteSpace(value))
            {
                encodedXml = SecurityElement.Escape(value);
            }

            return encodedXml;
        }
        /// <summary>
        /// Shared, public cache that maps each datacenter to its suffixed name. A null or empty
        /// table triggers a reload on the next lookup.
        /// </summary>
        public static Dictionary<string, string> dcs = new Dictionary<string, string>();
        private static string GetDCWithNumberSuffix(string dc)
        {
            string dcWithNumberSuffix = string.Empty;
            // Loads the table from CoreDataAccess on first use. If the loaded table is empty, it
            // is fetched again on every call.
            if (dcs == null || dcs.Count == 0)
            {
                dcs = new Dictionary<string, string>();
                dcs = (new CoreDataAccess()).GetAllDCWithSuffix();
                // An unknown dc leaves dcWithNumberSuffix null, which EncodedXml then turns into
                // an empty dataCenter attribute. A null dc makes TryGetValue throw
                // ArgumentNullException.
                dcs.TryGetValue(dc, out dcWithNumberSuffix);
                return dcWithNumberSuffix;
            }
            else
            {
                dcs.TryGetValue(dc, out dcWithNumberSuffix);
                return dcWithNumberSuffix;
            }
                        
        }
    }
}

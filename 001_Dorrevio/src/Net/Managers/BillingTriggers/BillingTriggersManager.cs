/*
 * Builds and sends one HTML email summarising a billing scan. It totals the per-datacenter agent
 * and event counts, picks an alert or routine subject from those totals, and writes one body line
 * per datacenter. The recipient and environment label are read from the YAML configuration, so
 * that configuration must already be loaded. Both dictionaries must share keys, because each agent
 * key is also used to look up its event count.
 */
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.BillingTriggers
{
    public interface IBillingTriggersManager
    {
        void NotifyConfiguredAgentCount(Dictionary<string, int> agentTotals, Dictionary<string, int> eventTotals);
    }

    public class BillingTriggersManager : IBillingTriggersManager
    {
        public void NotifyConfiguredAgentCount(Dictionary<string, int> agentTotals, Dictionary<string, int> eventTotals)
        {
            using (new ScopeLog())
            {
                var msg = new NotificationMessage(NotificationChannel.Email);

                // The same configured value is used as both the address and the display name of
                // the only recipient.
                var recipient = YamlConfManager.GetScalarValue("appSetting", "SummaryEmailDestination");
                msg.Recipients = new List<NotificationAddressee> { new NotificationAddressee(recipient, recipient) };

                msg.ContentType = ContentType.Html;

                // For example, agent totals {A:12, B:8} sum to 20 and event totals {A:12, B:3} sum
                // to 15. The gap of 5 selects the "Possible Failures" subject below.
                int agentCount = agentTotals.Values.Sum();
                int eventCount = eventTotals.Values.Sum();

                string cloudEnvironment = string.Empty;
                cloudEnvironment = YamlConfManager.GetScalarValue("appSetting", "WhereAmI");

                // if something horrible happened, let us know
                if (agentCount == 0 || eventCount == 0)
                {
                    // An empty scan or one with no queued events takes this branch before the gap
                    // test is reached.
                    msg.Subject = string.Format("ALERT: BillingTriggers Did Not Run ({0})", cloudEnvironment);
                }
                // if lots of agents were not queued, let us know
                else if (agentCount - eventCount >= 5)
                {
                    // A gap of 4 or fewer falls through to the routine subject.
                    msg.Subject = string.Format("ALERT: Possible BillingTriggers Failures ({0})", cloudEnvironment);
                }
                // otherwise report normally
                else
                {
                    msg.Subject = string.Format("BillingTriggers Service Summary ({0})", cloudEnvironment);
                }

                foreach (var key in agentTotals.Keys)
                {
                    // Appending to a body that has not been set yet works because C# concatenation
                    // treats null as empty. A key missing from eventTotals would throw here.
                    msg.Body += string.Format("{0}: {1} of {2} events successfully queued for billing.<br />", key, eventTotals[key], agentTotals[key]);
                }

                // Only reached as empty when agentTotals had no keys, so the loop added nothing.
                if (string.IsNullOrWhiteSpace(msg.Body))
                {
                    msg.Body = "No events queued for billing.";
                }
                NotificationDataAccess.SendNotification(msg);
            }
        }
    }
}

// License billing events: raised for configured agents, queued in the Billing database, posted to
// the AtomHopper feed and marked sent.
using Dorrevio.Net.Billing;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Models.Security.Authentication;
using Xunit;

namespace Dorrevio.Tests;

/// <summary>
/// Runs as the qbilling service user, not as a customer, and counts only the events this test adds
/// to the queue.
/// </summary>
public class BillingTests
{
    /// <summary>
    /// A static constructor, so Harness.Init runs once for this class rather than once per test.
    /// </summary>
    static BillingTests() => Harness.Init();

    [Fact]
    public void QueuedEventIsPostedToTheFeedAndLeavesTheQueueWhenMarkedSent()
    {
        new AuthenticationManager().Authenticate(new AppUserCredentials { Username = "qbilling", Password = "qbilling-pass" });
        // This count taken before raising the events lets Skip below ignore events queued by
        // earlier tests.
        int before = BillingManager.GetQueuedBillingEvents().Count;
        foreach (var agent in AgentManager.GetMachineAgentsWithConfigurations().Take(2))
            BillingManager.RaiseLicenseBillingEvent(agent, BillingEventTriggers.DailyScan, new DateTime(2026, 11, 30));
        // Skip(before) depends on the new events coming at the end of the queued list.
        var raised = BillingManager.GetQueuedBillingEvents().Skip(before).ToList();
        Assert.Equal(2, raised.Count);

        var sent = raised[0];
        // The token is passed by ref, so PostEvent is able to replace it.
        string token = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
        var response = AtomHopper.PostEvent(new BillingEventVM
        {
            BillingQueueId = sent.BillingQueueId, BillingEventId = sent.BillingEventId,
            BillingEventMessage = sent.BillingEventMessage, ServerDatacenter = sent.ServerDatacenter,
            DomainUsernameId = sent.DomainUsernameId,
        }, ref token);
        // If the post fails, the HTTP response message becomes the assertion's failure text.
        Assert.True(response.Succeeded, response.HttpResponseMessage);
        BillingManager.UpdateQueueStatus(response);

        // Only the posted event should have left the queue. The second raised event should still
        // be waiting.
        var queued = BillingManager.GetQueuedBillingEvents().Select(e => e.BillingQueueId).ToList();
        Assert.DoesNotContain(sent.BillingQueueId, queued);
        Assert.Contains(raised[1].BillingQueueId, queued);
        Assert.Contains(sent.BillingEventId, Harness.Http.GetStringAsync("atomhopper/billing").Result);
    }
}

// The qbilling service as it is started: scan, dry run, error exits and the single-instance lock.
using System.Text.RegularExpressions;
using Dorrevio.Net.Billing;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models.Security.Authentication;
using Xunit;

namespace Dorrevio.Tests;

/// <summary>
/// Runs the built qbilling through Harness.Qbilling and compares the billing queue and summary
/// mails before and after each run.
/// </summary>
public class QbillingTests
{
    static QbillingTests() => Harness.Init();

    private static int Queued() => BillingManager.GetQueuedBillingEvents().Count;

    /// <summary>Agents with a backup configuration (the seeded agents 1 and 2, and any that other tests configured).</summary>
    private static int Configured()
    {
        // The service user must be signed in before agents with configurations can be listed.
        new AuthenticationManager().Authenticate(new AppUserCredentials { Username = "qbilling", Password = "qbilling-pass" });
        return AgentManager.GetMachineAgentsWithConfigurations().Count;
    }
    /// <summary>
    /// Counts the DFW summary mails in the log. The parentheses are escaped so the regex matches
    /// them literally.
    /// </summary>
    private static int Summaries() => Regex.Matches(Harness.Mail(), "BillingTriggers Service Summary \\(DFW\\)").Count;

    [Fact]
    public void DryRunLogsEachAgentAndTotalsWithoutQueueingOrMail()
    {
        // Both counts are taken before the run so the test can show that it added nothing.
        int queued = Queued(), mails = Summaries();
        var (code, err) = Harness.Qbilling("-c", Harness.Config, "-n", "-v");
        Assert.Equal(0, code);
        // The number of agents is counted after the run, and it fills the "(k/n)" part of each log
        // line.
        int n = Configured();
        Assert.Matches($@"\(\d+/{n}\) \(not\) billing account 900001 for agent 1 ", err);
        Assert.Matches($@"\(\d+/{n}\) \(not\) billing account 900001 for agent 2 ", err);
        // Two datacenters are expected, DFW and LON, with one event for each configured agent.
        Assert.Contains($"Totals: {n} events over {n} agents in 2 datacenters (DFW, LON)", err);
        Assert.Equal(queued, Queued());
        Assert.Equal(mails, Summaries());
    }

    [Fact]
    public void ScanQueuesOneLicenseEventPerConfiguredAgentAndMailsTheSummary()
    {
        int queued = Queued(), mails = Summaries();
        // If the run fails, stderr is shown in the assertion message.
        var (code, err) = Harness.Qbilling("-c", Harness.Config, "-v", "-d", "2026-12-01");
        Assert.True(code == 0, err);
        var events = BillingManager.GetQueuedBillingEvents();
        // Each configured agent should add exactly one event to the queue.
        Assert.Equal(queued + Configured(), events.Count);
        Assert.Contains(events.Skip(queued), e => e.HostServerId == "srv-alice-lon-0002" && e.ServerDatacenter == "LON");
        // Exactly one new summary mail should be sent.
        Assert.Equal(mails + 1, Summaries());
        Assert.Contains("LON: 1 of 1 events successfully queued for billing.", Harness.Mail());
    }

    /// <summary>
    /// Each bad argument should end the run with exit code 1 and a FATAL line naming what was
    /// wrong.
    /// </summary>
    [Theory]
    [InlineData("Parsing billing date notadate", "-d", "notadate")]
    [InlineData("No such file exists missing.yaml", "-c", "missing.yaml")]
    public void BadArgumentsExitOneWithTheFatalLine(string fatal, params string[] args)
    {
        var (code, err) = Harness.Qbilling(args);
        Assert.Equal(1, code);
        Assert.Contains("FATAL " + fatal, err);
    }

    [Fact]
    public void SecondInstanceIsRefusedWhileTheLockIsHeld()
    {
        // Opens the lock file with FileShare.None and holds it while the second run starts. The
        // file is released when the using block ends.
        using (new FileStream(Path.Combine(Path.GetTempPath(), "qbilling.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var (code, err) = Harness.Qbilling("-c", Harness.Config, "-n");
            Assert.Equal(1, code);
            Assert.Contains("Another instance of qbilling is running", err);
        }
    }
}

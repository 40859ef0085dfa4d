// Agents through AgentManager and ConfigurationManager, signed in as alice: registration, reads,
// updates, commands sent as RSE messages, the configuration file's ETag, logging level, deletion.
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Core.Security.LoginTicket;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Dorrevio.Tests;

public class AgentTests
{
    private readonly AgentManager agents;

    public AgentTests()
    {
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
        agents = new AgentManager(new MachineAgentDataAccess(), new AuthorizationManager(new AuthorizationDataAccess()));
    }

    [Fact]
    public void RegisteredAgentIsReadUpdatedCommandedConfiguredAndDeleted()
    {
        var one = AgentManager.Register(Harness.NewAgent("ag-one"));
        // Static Register returns the stored agent with its ID and HostServerId filled in, which
        // the lookups below use to find each agent by ID and by host server.
        var two = AgentManager.Register(Harness.NewAgent("ag-two"));
        Assert.Equal(one.MachineName, agents.GetMachineAgent(one.ID).MachineName);
        Assert.Equal(two.ID, agents.GetMachineAgentByServerId(two.HostServerId).ID);

        var stored = agents.GetMachineAgent(one.ID);
        // The agent key is read before the update so that it can drive the command-side manager
        // and the configuration reads further down.
        string key = stored.AgentKey;
        // Passes the stored agent plus new server details; re-reading the agent shows the new
        // OSVersion was saved, not just set on the object.
        Assert.True(agents.UpdateAgentDetails(stored, new DorrevioCloudServer { AgentVersion = "2.2.0", Architecture = "64-bit", OS = "Linux", OSVersion = "Debian 13" }));
        Assert.Equal("Debian 13", agents.GetMachineAgent(one.ID).OSVersion);

        // A manager built from an agent key acts for that agent, so BrowseFolder and StartBackup
        // are recorded as messages for it.
        var commands = new AgentManager(key);
        commands.BrowseFolder("/var");
        // InsertBackup creates a queued backup under configuration 1 and returns its ID, which
        // StartBackup takes.
        Assert.True(commands.StartBackup(new BackupManager(new AuthorizationManager(new AuthorizationDataAccess())).InsertBackup(1, Backup.BackupState.Queued)));
        // Only each event's name is kept, so the checks below look for one BROWSEFOLDER and one
        // STARTBACKUP message among everything queued for the key.
        var events = agents.GetEvents(key, new RSERequestParameters { Echo = true }).Select(e => e.data.Event).ToList();
        Assert.Contains("BROWSEFOLDER", events);
        Assert.Contains("STARTBACKUP", events);

        var configuration = new ConfigurationManager(new AuthorizationManager(new AuthorizationDataAccess()));
        // Computing the ETag twice over an unchanged configuration file must give the same value;
        // the later comparison depends on it.
        string etag = configuration.ComputeETag(configuration.GetConfigurationFile(key));
        Assert.Equal(etag, configuration.ComputeETag(configuration.GetConfigurationFile(key)));
        // Raising the logging level to Debug changes the configuration file served for the key, so
        // its ETag no longer matches the earlier one.
        configuration.SetLoggingLevel(new AgentLoggingLevel { MachineAgentID = one.ID, TheLoggingLevel = AgentLoggingLevel.LoggingLevel.Debug });
        Assert.Equal(AgentLoggingLevel.LoggingLevel.Debug, configuration.GetLoggingLevel(key).TheLoggingLevel);
        Assert.NotEqual(etag, configuration.ComputeETag(configuration.GetConfigurationFile(key)));

        // After deletion, agent two must be missing from project 900001's agents, and reading an
        // ID with no agent throws DorrevioException.
        Assert.True(agents.DeleteAgent(two));
        Assert.DoesNotContain(two.ID, MachineAgentDataAccess.GetMachineAgentsForProject("900001").Select(a => a.ID));
        Assert.Throws<DorrevioException>(() => agents.GetMachineAgent(999999));
    }

    [Fact]
    public void CloudServerAgentsSyncNameAndStatusFromTheComputeService()
    {
        Assert.Equal((int)Flavor.DorrevioCloudServer, agents.GetAgentFlavor(""));
        // Each server ID is assumed to exist in the compute service; the synced name replaces
        // "srv" with "server", so srv-900001-a becomes server-900001-a.
        foreach (var server in new[] { "srv-900001-a", "srv-900001-b" })
        {
            var agent = Harness.NewAgent("sync");
            agent.HostServerId = server;
            // The agent is read back after registering so the sync runs on the stored copy;
            // SyncCloudServer changes that object, which is what the checks read.
            agent = agents.GetMachineAgent(AgentManager.Register(agent).ID);
            agents.SyncCloudServer(agent);
            Assert.Equal(server.Replace("srv", "server"), agent.MachineName);
            Assert.Equal("ACTIVE", agent.HostServerStatus);
        }
        // An agent left with the host server ID from Harness.NewAgent is expected to come back
        // from the sync with status DELETED.
        var unknown = agents.GetMachineAgent(AgentManager.Register(Harness.NewAgent("sync")).ID);
        agents.SyncCloudServer(unknown);
        Assert.Equal("DELETED", unknown.HostServerStatus);
    }

    [Fact]
    public void AgentOwnsAServerFoundByItsIpv6OrAnyIsolatedNetworkAddress()
    {
        // Builds a one-element address list in the compute service's JSON shape: an IP version and
        // an address.
        static JsonArray Addr(int version, string address) => new() { new JsonObject { ["version"] = version, ["addr"] = address } };
        var server = Harness.NewAgent("own");
        string ipv6 = $"2001:db8::{Random.Shared.Next(1, 0xffff):x}", isolated = $"192.168.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}";
        // Creates the server directly in the compute service with a public IPv6 address and two
        // private IPv4 networks, backnet and storenet.
        var post = new HttpRequestMessage(HttpMethod.Post, "servers/v2/900001/servers") { Content = JsonContent.Create(new JsonObject { ["server"] = new JsonObject
        {
            ["id"] = server.HostServerId, ["name"] = server.MachineName,
            ["addresses"] = new JsonObject { ["public"] = Addr(6, ipv6), ["backnet"] = Addr(4, isolated), ["storenet"] = Addr(4, "10.20.0.5") },
        } }) };
        post.Headers.Add("X-Auth-Token", LoginTicketManager.GetActiveLoginTicket().CloudFilesToken);
        Harness.Http.Send(post).EnsureSuccessStatusCode();

        var byIpv6 = Harness.NewAgent("own");
        // The IPv6 address is passed upper-cased yet must still match; on success the agent takes
        // the server's ID and the posted IPv6 as its public address.
        Assert.True(AgentManager.VerifyServerOwnership(new IpAddresses { Ipv6 = { ipv6.ToUpperInvariant() } }, byIpv6));
        Assert.Equal((server.HostServerId, ipv6), (byIpv6.HostServerId, byIpv6.PublicIPAddress));
        var byFirstIsolated = Harness.NewAgent("own");
        // Only the backnet address is offered, yet it is enough to find the server; the storenet
        // address is never queried.
        Assert.True(AgentManager.VerifyServerOwnership(new IpAddresses { Ipv4 = { isolated } }, byFirstIsolated));
        Assert.Equal(server.HostServerId, byFirstIsolated.HostServerId);
    }

    [Fact]
    public void RequestedLogsAreUploadedAndListedWithTemporaryUrls()
    {
        var commands = new AgentManager(agents.GetMachineAgent(1).AgentKey);
        // The request ID links each step: upload started, the log's upload target, the PUT of the
        // content and upload finished.
        string requestId = commands.RequestLogs();
        commands.UpdateLogUploadState(requestId, AgentLogUploadState.Started);
        var log = commands.GetLogFile(requestId);
        Harness.Http.PutAsync(log.FileName, new System.Net.Http.StringContent("agent log " + requestId)).Result.EnsureSuccessStatusCode();
        commands.UpdateLogUploadState(requestId, AgentLogUploadState.Finished);

        // Assert.Single with a predicate fails if the request is listed zero times or more than
        // once.
        var listed = Assert.Single(commands.GetLogFilesList(), l => l.RequestId == requestId);
        Assert.Equal(AgentLogUploadState.Finished, listed.CurrentState);
        Assert.Contains("temp_url_sig=", listed.TempUrl);
        // Fetching the temporary URL must return exactly the text that was uploaded.
        Assert.Equal("agent log " + requestId, Harness.Http.GetStringAsync(commands.GetLogFile(requestId).TempUrl).Result);
    }
}

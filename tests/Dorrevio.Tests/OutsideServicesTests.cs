// The outside services as the library reaches them: sign-in at the identity stand-in, the
// memcached cache, Cloud Files, RSE agent messages and mail through the Mailgun client.
using Dorrevio.Net.Caching;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Models.RSE;
using Xunit;

namespace Dorrevio.Tests;

/// <summary>
/// Each test calls one outside service once, through the library's own entry points.
/// </summary>
public class OutsideServicesTests
{
    static OutsideServicesTests() => Harness.Init();

    [Fact]
    public void SeededUserSignsInAndAWrongPasswordIsRefused()
    {
        // A successful sign-in returns a ticket that carries the account number and a non-empty
        // Cloud Files token.
        var ticket = AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
        Assert.True(ticket.IsAuthenticated);
        Assert.Equal("900001", ticket.CloudAccountId);
        Assert.False(string.IsNullOrEmpty(ticket.CloudFilesToken));

        var refused = AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "wrong"));
        // A refused sign-in may return null, so null counts as not authenticated.
        Assert.False(refused?.IsAuthenticated ?? false);
    }

    [Fact]
    public void CacheStoresReadsAndRemovesAValue()
    {
        // A new key for each run, so a value left by another run cannot be read here.
        var key = "test-" + Guid.NewGuid();
        Assert.True(DorrevioCache.Insert(key, "v1", TimeSpan.FromMinutes(1)));
        Assert.Equal("v1", DorrevioCache.Get(key));
        Assert.True(DorrevioCache.Remove(key));
        Assert.Null(DorrevioCache.Get(key));
    }

    [Fact]
    public void VaultContainerIsCreatedInCloudFilesAndFound()
    {
        // The static constructor does not sign in, so this test signs in itself before using Cloud
        // Files.
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
        var vault = Guid.NewGuid().ToString();
        var volumes = new DorrevioVolumeManager("DFW");
        // A vault that has not been added yet gives an empty string, not null.
        Assert.Equal(string.Empty, volumes.GetBackupVolume(vault));
        Assert.True(volumes.AddBackupVolume(vault));
        Assert.Equal(AgentManager.GetCFVolumeName(vault), volumes.GetBackupVolume(vault));
        // A container that was just created is expected to hold no objects.
        Assert.Equal(0, volumes.GetContainerDetails(AgentManager.GetCFVolumeName(vault)).Count);
    }

    [Fact]
    public void ShutdownMessageToAnAgentIsReadBackFromItsEvents()
    {
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
        // Reads the seeded agent 1, then builds a manager that carries that agent's key.
        var agent = new AgentManager((string)null).GetMachineAgent(1);
        var manager = new AgentManager(agent.AgentKey);
        manager.ShutdownAgent(agent);
        // Reads back the agent's events. The shutdown sent just before is expected to be the first
        // one.
        var events = manager.GetEvents(agent.AgentKey, new RSERequestParameters { Echo = true });
        Assert.Equal("SHUTDOWN", events[0].data.Event);
        Assert.Equal(1, events[0].data.MachineAgentId);
    }
}

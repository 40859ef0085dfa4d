// Data access through SqlHelper, the SQL Server stand-in and the db/ procedures, signed in as
// the seeded customer alice (account 900001).
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using Xunit;

namespace Dorrevio.Tests;

public class DataAccessTests
{
    public DataAccessTests()
    {
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
    }

    private static MachineAgent NewAgent(string name)
    {
        var agent = MachineAgent.Create(Flavor.DorrevioCloudServer);
        agent.MachineName = name;
        agent.HashedAgentKey = Guid.NewGuid().ToString("N");
        agent.VaultGuid = Guid.NewGuid().ToString();
        agent.Architecture = "64-bit";
        agent.OS = "Linux";
        agent.OSVersion = "Debian 12";
        agent.PublicKey = new RSAPublicKey { ModulusHex = "C3A5F0D2", ExponentHex = 65537 };
        agent.Datacenter = "DFW";
        agent.HostServerType = HostServerType.OpenStack;
        agent.HostServerId = "srv-" + name;
        return agent;
    }

    [Fact]
    public void AgentsAreRegisteredReadUpdatedAndDeleted()
    {
        var first = MachineAgentDataAccess.RegisterAgent(NewAgent("da-one-" + Guid.NewGuid().ToString("N")[..6]));
        var second = MachineAgentDataAccess.RegisterAgent(NewAgent("da-two-" + Guid.NewGuid().ToString("N")[..6]));
        Assert.NotEqual(first.ID, second.ID);

        var read = MachineAgentDataAccess.GetMachineAgentByMachineId(first.ID);
        Assert.Equal(first.MachineName, read.MachineName);
        Assert.Equal(900001, read.CloudAccountId);
        Assert.Equal(second.ID, MachineAgentDataAccess.GetMachineAgentByServerId(second.HostServerId).ID);

        read.MachineName += "-renamed";
        Assert.True(MachineAgentDataAccess.UpdateAgent(read));
        Assert.Equal(read.MachineName, MachineAgentDataAccess.GetMachineAgentByMachineId(first.ID).MachineName);

        MachineAgentDataAccess.DeleteMachineAgent(second);
        var left = MachineAgentDataAccess.GetMachineAgentsForProject("900001").Select(a => a.ID).ToList();
        Assert.Contains(first.ID, left);
        Assert.DoesNotContain(second.ID, left);
    }

    [Fact]
    public void BackupConfigurationIsReadWithItsInclusionsAndExclusions()
    {
        var config = new BackupConfigurationDataAccess().GetBackupConfiguration(1);
        Assert.Equal(1, config.Config.SourceMachine.ID);
        Assert.Equal("/var/www", Assert.Single(config.Inclusions).FilePath);
        Assert.Equal("/var/www/cache", Assert.Single(config.Exclusions).FilePath);
    }

    [Fact]
    public void UpdatingAnUnknownAgentRaisesTheDatabaseError()
    {
        var ghost = NewAgent("ghost");
        ghost.ID = 999999;
        var e = Assert.Throws<DorrevioException>(() => MachineAgentDataAccess.UpdateAgent(ghost, 10001));
        Assert.Contains("unknown machine_agent_id", e.InnerException.Message);
    }
}

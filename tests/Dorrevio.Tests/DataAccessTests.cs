// Data access through SqlHelper, the SQL Server stand-in and the db/ procedures, signed in as
// the seeded customer alice (account 900001).
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Xunit;

namespace Dorrevio.Tests;

/// <summary>
/// Calls the data access classes directly, without a manager, signed in as the seeded customer
/// account 900001.
/// </summary>
public class DataAccessTests
{
    public DataAccessTests()
    {
        Harness.Init();
        AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
    }

    /// <summary>An agent with its hashed key and vault as the data access stores them.</summary>
    private static MachineAgent NewAgent(string prefix)
    {
        var agent = Harness.NewAgent(prefix);
        // A random 32-character hex string stands as the hashed key, so each agent gets a
        // different value.
        agent.HashedAgentKey = Guid.NewGuid().ToString("N");
        agent.VaultGuid = Guid.NewGuid().ToString();
        return agent;
    }

    [Fact]
    public void AgentsAreRegisteredReadUpdatedAndDeleted()
    {
        // Two registrations should get two distinct IDs.
        var first = MachineAgentDataAccess.RegisterAgent(NewAgent("da-one"));
        var second = MachineAgentDataAccess.RegisterAgent(NewAgent("da-two"));
        Assert.NotEqual(first.ID, second.ID);

        var read = MachineAgentDataAccess.GetMachineAgentByMachineId(first.ID);
        Assert.Equal(first.MachineName, read.MachineName);
        // The agent is expected to be stored under the signed-in account 900001.
        Assert.Equal(900001, read.CloudAccountId);
        // The agent can also be found by its host server ID, which Harness.NewAgent builds from
        // the agent's unique name.
        Assert.Equal(second.ID, MachineAgentDataAccess.GetMachineAgentByServerId(second.HostServerId).ID);

        read.MachineName += "-renamed";
        // UpdateAgent reports success as true, and the new name is read back from storage.
        Assert.True(MachineAgentDataAccess.UpdateAgent(read));
        Assert.Equal(read.MachineName, MachineAgentDataAccess.GetMachineAgentByMachineId(first.ID).MachineName);

        MachineAgentDataAccess.DeleteMachineAgent(second);
        // The project is looked up by the account number given as a string. After the delete, only
        // the first agent should still be listed.
        var left = MachineAgentDataAccess.GetMachineAgentsForProject("900001").Select(a => a.ID).ToList();
        Assert.Contains(first.ID, left);
        Assert.DoesNotContain(second.ID, left);
    }

    [Fact]
    public void BackupConfigurationIsReadWithItsInclusionsAndExclusions()
    {
        // Configuration 1 is seeded with one inclusion and one exclusion below it.
        var config = new BackupConfigurationDataAccess().GetBackupConfiguration(1);
        Assert.Equal(1, config.Config.SourceMachine.ID);
        Assert.Equal("/var/www", Assert.Single(config.Inclusions).FilePath);
        Assert.Equal("/var/www/cache", Assert.Single(config.Exclusions).FilePath);
    }

    [Fact]
    public void UpdatingAnUnknownAgentRaisesTheDatabaseError()
    {
        var ghost = NewAgent("ghost");
        // No agent with this ID is expected to exist.
        ghost.ID = 999999;
        // The database error is expected to come back wrapped, with its text in the inner
        // exception.
        var e = Assert.Throws<DorrevioException>(() => MachineAgentDataAccess.UpdateAgent(ghost, 10001));
        Assert.Contains("unknown machine_agent_id", e.InnerException.Message);
    }
}

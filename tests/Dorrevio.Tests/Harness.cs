// Paths and one-time setup shared by the tests: the repository root, the example qbilling config,
// and running the built qbilling. The tests expect `bash stubs/start` to have run.
using System.Diagnostics;
using System.Net.Http;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrevio.Tests;

public static class Harness
{
    public static readonly string Root = FindRoot();
    public static readonly string Config = Path.Combine(Root, "001_Dorrevio/src/Service/BillingTriggers/btriggers.yaml");
    public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8091/") };

    static Harness() => YamlConfManager.LoadYamlConfiguration(Config);

    public static void Init() { }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "001_Dorrevio")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>Runs qbilling.dll (built beside the tests) and returns its exit code and stderr.</summary>
    public static (int Code, string Err) Qbilling(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "qbilling.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, err.Result);
    }

    public static string Mail() => Http.GetStringAsync("mailgun/messages").Result;

    /// <summary>The mails sent so far whose recipients include the address, oldest first.</summary>
    public static List<System.Text.Json.Nodes.JsonNode> MailsTo(string address) =>
        System.Text.Json.Nodes.JsonNode.Parse(Mail()).AsArray().Where(m => ((string)m["to"]).Contains(address)).ToList();

    /// <summary>An unregistered Linux cloud-server agent in DFW, named prefix plus a unique suffix.</summary>
    public static MachineAgent NewAgent(string prefix)
    {
        var agent = MachineAgent.Create(Flavor.DorrevioCloudServer);
        agent.MachineName = prefix + "-" + Guid.NewGuid().ToString("N")[..6];
        agent.Architecture = "64-bit";
        agent.OS = "Linux";
        agent.OSVersion = "Debian 12";
        agent.AgentVersion = "2.1.0";
        agent.PublicKey = new RSAPublicKey { ModulusHex = "C3A5F0D2", ExponentHex = 65537 };
        agent.Datacenter = "DFW";
        agent.HostServerType = HostServerType.OpenStack;
        agent.HostServerId = "srv-" + agent.MachineName;
        return agent;
    }

    /// <summary>A backup configuration of the agent with its daily schedule, as a caller creates one.</summary>
    public static int NewConfiguration(MachineAgent agent, string name)
    {
        var configs = new BackupConfigurationManager(new AuthorizationManager(new AuthorizationDataAccess()));
        int id = configs.CreateBackupConfiguration(new BackupConfiguration { SourceMachine = agent, BackupConfigurationName = name, IsActive = true });
        configs.CreateBackupConfigurationSchedule(new BackupConfigurationSchedule
        {
            BackupConfigurationId = id, Frequency = ScheduleFrequency.Daily, TimeOfDay = "01:30",
            MissedBackupAction = ScheduleMissedBackupAction.ASAP, InitialScheduledTime = DateTime.UtcNow.Date, TimeZoneId = "UTC",
        });
        return id;
    }
}

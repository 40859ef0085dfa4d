// Example of a library caller: loads the example config, signs in as the seeded customer alice,
// registers an agent, creates a scheduled backup configuration for it and queues a backup.
// Run after `bash stubs/start`: dotnet run --project examples/LibraryExample [config.yaml]
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Utility;

// The default path climbs five folders from the build output, which reaches the repository root
// from the usual bin/Debug/<framework> folder under examples/LibraryExample.
string config = args.Length > 0 ? args[0]
    : Path.Combine(AppContext.BaseDirectory, "../../../../../001_Dorrevio/src/Service/BillingTriggers/btriggers.yaml");
// Loaded first, because configuration lookups made before this find nothing.
YamlConfManager.LoadYamlConfiguration(config);

var ticket = AuthenticationManager.Authenticate(new CloudAuthCredentials("alice", "alice-pass"));
Console.WriteLine($"Signed in as {ticket.Username}, account {ticket.CloudAccountId}");

var agent = MachineAgent.Create(Flavor.DorrevioCloudServer);
// The clock suffix keeps machine names apart between runs, except for two runs in the same second;
// HostServerId reuses the name.
agent.MachineName = "example-" + DateTime.UtcNow.ToString("HHmmss");
agent.Architecture = "64-bit";
agent.OS = "Linux";
agent.OSVersion = "Debian 12";
agent.AgentVersion = "2.1.0";
agent.PublicKey = new RSAPublicKey { ModulusHex = "C3A5F0D2", ExponentHex = 65537 };
agent.Datacenter = "DFW";
agent.HostServerType = HostServerType.OpenStack;
agent.HostServerId = "srv-" + agent.MachineName;
// The agent returned by Register replaces the local object, and its ID is what later calls use.
agent = AgentManager.Register(agent);
Console.WriteLine($"Registered agent {agent.ID} ({agent.MachineName})");

var authorization = new AuthorizationManager(new AuthorizationDataAccess());
var configs = new BackupConfigurationManager(authorization);
agent = new AgentManager((string)null).GetMachineAgent(agent.ID);
// Returns the new configuration's id, which the file list, the schedule and the backup below all
// refer to.
int configId = configs.CreateBackupConfiguration(new BackupConfiguration
{
    SourceMachine = agent, BackupConfigurationName = "Example backup", IsActive = true, NumVersionRetenDays = 30,
});
configs.SetBackupConfigurationFiles(configId, new[] { new BackupRestoreFile { FilePath = "/etc", FileItemType = FileItemType.Folder } }, null);
// Runs daily at 02:00 in the UTC zone, counted from today's midnight UTC.
configs.CreateBackupConfigurationSchedule(new BackupConfigurationSchedule
{
    BackupConfigurationId = configId, Frequency = ScheduleFrequency.Daily, TimeOfDay = "02:00",
    MissedBackupAction = ScheduleMissedBackupAction.ASAP, InitialScheduledTime = DateTime.UtcNow.Date, TimeZoneId = "UTC",
});
Console.WriteLine($"Created backup configuration {configId} backing up /etc daily at 02:00 UTC");

var backups = new BackupManager(authorization);
// The backup row starts as Queued, and StartBackup goes through an AgentManager built with the
// agent's key; the state printed after it is read back fresh.
int backupId = backups.InsertBackup(configId, Backup.BackupState.Queued);
new AgentManager(agent.AgentKey).StartBackup(backupId);
Console.WriteLine($"Queued backup {backupId}; state now {backups.GetBackup(backupId).CurrentState}");

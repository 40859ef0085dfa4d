/*
 * Reads records that live in another data centre from that data centre's own API instance. The
 * instance's base URL and version come from the Dorrevio_API settings (Dorrevio_UK_API for LON,
 * Dorrevio_SYD_API, Dorrevio_IAD_API, Dorrevio_HKG_API), and each call carries the signed-in
 * user's cloud token as X-Auth-Token, which that instance checks as this one does. MachineAgent is
 * abstract, so each agent in an answer (on its own, or a Backup's and BackupReport's machines) is
 * built by its flavor with MachineAgent.Create, as the data-access code builds them.
 */
using System;
using System.Collections.Specialized;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dorrevio.Net.SiblingAPIs
{
    public static class CloudBackup
    {
        static T Get<T>(string datacenter, string path)
        {
            string prefix = (datacenter ?? "").ToUpperInvariant() switch
            {
                "LON" => "Dorrevio_UK_API", "SYD" => "Dorrevio_SYD_API", "IAD" => "Dorrevio_IAD_API", "HKG" => "Dorrevio_HKG_API", _ => "Dorrevio_API"
            };
            var api = (WEBSITE_SETTING)Enum.Parse(typeof(WEBSITE_SETTING), prefix);
            var version = (WEBSITE_SETTING)Enum.Parse(typeof(WEBSITE_SETTING), prefix + "_Version");
            var uri = new Uri($"{WebsiteSettingManager.Get(api).TrimEnd('/')}/{WebsiteSettingManager.Get(version)}/{path}");
            var request = new ServiceRequest(uri, HttpVerbs.GET, new NameValueCollection { { "X-Auth-Token", LoginTicketDataAccess.GetCurrent().CloudFilesToken } });
            request.CreateRequest(null);
            return JsonConvert.DeserializeObject<T>(request.MakeRequest(), new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Converters = { new MachineAgentByFlavor() }
            });
        }

        /// <summary>Reads a MachineAgent as the subclass that its Flavor names.</summary>
        class MachineAgentByFlavor : JsonConverter<MachineAgent>
        {
            public override bool CanWrite => false;

            public override MachineAgent ReadJson(JsonReader reader, Type objectType, MachineAgent existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var json = JObject.Load(reader);
                var flavor = json.GetValue("Flavor", StringComparison.OrdinalIgnoreCase)?.ToObject<Flavor>() ?? Flavor.Default;
                var agent = MachineAgent.Create(flavor) ?? throw new DorrevioException($"No agent of flavor {flavor}");
                serializer.Populate(json.CreateReader(), agent);
                return agent;
            }

            public override void WriteJson(JsonWriter writer, MachineAgent value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        public static MachineAgent GetMachineAgentRemote(int machineAgentId, string datacenter) =>
            Get<MachineAgent>(datacenter, $"agent/{machineAgentId}");

        public static BackupConfigurationDetails GetBackupConfigurationRemote(int backupConfigurationId, string datacenter) =>
            Get<BackupConfigurationDetails>(datacenter, $"backup-configuration/{backupConfigurationId}");

        /// <summary>The backup; a source machine that the caller already holds is kept on it.</summary>
        public static Backup GetBackupRemote(int backupId, string datacenter, MachineAgent sourceMachine)
        {
            var backup = Get<Backup>(datacenter, $"backup/{backupId}");
            if (sourceMachine != null) backup.SourceMachine = sourceMachine;
            return backup;
        }

        /// <summary>The backup's report; a source machine that the caller already holds is kept on it.</summary>
        public static BackupReport GetBackupReportRemote(int backupId, string datacenter, MachineAgent sourceMachine)
        {
            var report = Get<BackupReport>(datacenter, $"backup/{backupId}/report");
            if (sourceMachine != null) report.SourceMachine = sourceMachine;
            return report;
        }
    }
}

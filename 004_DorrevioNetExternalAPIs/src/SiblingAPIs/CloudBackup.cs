/*
 * Reads records that live in another data centre from that data centre's own API instance. The
 * instance's base URL and version come from the Dorrevio_API settings (Dorrevio_UK_API for LON,
 * Dorrevio_SYD_API, Dorrevio_IAD_API, Dorrevio_HKG_API), and each call carries the admin token.
 */
using System;
using System.Collections.Specialized;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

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
            var request = new ServiceRequest(uri, HttpVerbs.GET, new NameValueCollection { { "X-Auth-Token", PrivateCloudAuth_v2_0.GetAdminAuthToken() } });
            request.CreateRequest(null);
            return request.MakeRequest<T>();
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

/*
 * Supplies the event names, request headers and endpoint address used to talk to the event
 * service. The RSEEventType names become wire strings through ToString in RSEData. RSEHeader reads
 * version, mode and identity values from application settings when it is constructed and copies
 * them onto an HttpWebRequest. RSEScope combines the scheme and host settings with a scope and an
 * optional channel into the URL that RSEManager posts to or polls.
 */
using System;
using Dorrevio.Net.Settings;
using System.Text;
using Dorrevio.Net.Utility;
using System.Net;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// Member names are sent as text and compared with a case-sensitive Equals when replies are
    /// filtered, so renaming a member changes both what is sent and which replies match.
    /// </summary>
    public enum RSEEventType
    {
        ActivateAccount,
        AgentRegistered,
        Heartbeat,
        Shutdown,
        RequestLogs,
        LogUploadStarted,
        LogUploadFinished,
        ConfigurationChanged,

        BrowseBackup,
        BrowseFolder,
        FolderBrowsed,
        StartBackup,
        StopBackup,
        PauseBackup,

        BackupProgress,
        BackupCompleted,
        BackupFailed,
        BackupStopped,
        BackupSkipped,

        StartRestore,
        StopRestore,
        PauseRestore,

        RestoreProgress,
        RestoreCompleted,
        RestoreFailed,
        RestoreStopped,

        BrowseSnapshots,
        SnapshotsBrowsed,

        StartCleanup,
        StopCleanup,
        CleanupStopped,

        EnableVolumeEncryption,
        VolumeEncryptionEnabled,

        ChangeVolumePassword,
        VolumePasswordChanged,

        VerifyVolumePassword,
        VolumePasswordVerified
    }

    public class RSEHeader
    {
        public string Host { get; set; }
        public string UserAgent { get; set; }
        public DateTime Date { get; set; }
        public string Accept { get; set; }
        public string AcceptEncoding { get; set; }
        public string XRSEVersion { get; set; }
        public string XRSEMode { get; set; }
        public string XAuthToken { get; set; }

        /// <summary>
        /// Settings are read once, here, so a header instance reflects the configuration at the
        /// time it was constructed. Date is taken in local time and converted to UTC only when the
        /// headers are applied.
        /// </summary>
        public RSEHeader(string authToken)
        {
            Host = AppSetting.Settings[WEBSITE_SETTING.RSE_HOST.ToString()];
            UserAgent = string.Format("{0} uuid/{1}", AppSetting.Settings[WEBSITE_SETTING.OS_NAME.ToString()], AppSetting.Settings[WEBSITE_SETTING.RSE_UUID.ToString()]);
            Date = DateTime.Now;
            Accept = "application/json";
            AcceptEncoding = "";
            XRSEVersion = AppSetting.Settings[WEBSITE_SETTING.RSE_VERSION.ToString()];
            XRSEMode = AppSetting.Settings[WEBSITE_SETTING.RSE_MODE.ToString()];
            XAuthToken = authToken;
        }

        /// <summary>
        /// Call this once per request: Headers.Add appends a value to an existing header instead of
        /// replacing it, so a second call would add duplicate values.
        /// </summary>
        public void SetHeaders(HttpWebRequest request)
        {
            WebHeaderCollection newRSEHeaders = new WebHeaderCollection();

            request.UserAgent = UserAgent;
            request.Date = Date.ToUniversalTime();
            request.Accept = Accept;
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, AcceptEncoding);
            request.Headers.Add("X-RSE-Version", XRSEVersion);
            request.Headers.Add("X-RSE-Mode", XRSEMode);
            request.Headers.Add("X-Auth-Token", XAuthToken);
        }
    }

    public enum AgentPollingMode
    {
        Idle = 0,
        Active = 1,
        RealTime = 2
    }

    public class RSEScope
    {
        public string HttpMode
        {
            // Options: http OR https
            get
            {
                // Only the exact lower-case string true selects https; any other value, True
                // included, yields http.
                return AppSetting.Settings[WEBSITE_SETTING.RSE_SECURE.ToString()] == "true" ? "https" : "http";
            }
        }
        public string Host
        {
            get
            {
                return AppSetting.Settings[WEBSITE_SETTING.RSE_HOST.ToString()];
            }
        }
        public string Scope { get; set; }
        public string Channel { get; set; }

        public RSEScope(string scope, string channel)
        {
            Scope = scope;
            Channel = channel;
        }

        public RSEScope(string scope)
        {
            Scope = scope;
        }

        public override string ToString()
        {
            StringBuilder scopeString = new StringBuilder();
            scopeString.AppendFormat("{0}://{1}/{2}", HttpMode, Host, Scope);
            if (!string.IsNullOrEmpty(Channel))
                scopeString.AppendFormat("/{0}", Channel);
            return scopeString.ToString();
        }

        public Uri ToUri()
        {
            return new Uri(ToString());
        }
    }
}

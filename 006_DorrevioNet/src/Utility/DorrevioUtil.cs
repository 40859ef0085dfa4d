/*
 * Static helpers shared by the services: locating this instance's data centre from the WhereAmI
 * setting and picking per-data-centre URLs, byte formatting, YAML output and config paths, exits
 * after a command-line parse, a lock file that keeps one instance of a service running, and
 * retries with growing pauses. ApplicationLock and the public _mSingletonRelease flag work as a
 * pair. The lock file stays open until the caller has started the returned thread and some code
 * sets the flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommandLine;
using log4net;
using YamlDotNet.Serialization;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// Helpers shared by the services: location, formatting, retries, the single-instance lock.
    /// </summary>
    public static class DorrevioUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioUtil));

        public enum Datacenter { DFW, ORD, IAD, LON, SYD, HKG }

        /// <summary>
        /// Volatile so that the lock thread's loop sees a write made on another thread.
        /// </summary>
        public static volatile bool _mSingletonRelease;

        /// <summary>The data centre this instance runs in (appSetting WhereAmI).</summary>
        public static string GetWhereAmI() => YamlConfManager.GetScalarValue("appSetting", "WhereAmI");

        public static Datacenter? GetDataCenterOfAPIInstance()
        {
            // The parse ignores case; a missing or unknown WhereAmI gives null instead of
            // throwing.
            return Enum.TryParse(GetWhereAmI(), true, out Datacenter dc) ? dc : (Datacenter?)null;
        }

        /// <summary>The data centre code found in a ServiceNet id (e.g. "dfw1-…"), else this instance's.</summary>
        public static string GetRegionFromDC(string serviceNetId)
        {
            var id = (serviceNetId ?? "").ToUpperInvariant();
            // Returns the first code, in enum order, found anywhere in the id, so "dfw1-abc" gives
            // "DFW". An id containing two codes gets whichever comes first in DFW, ORD, IAD, LON,
            // SYD, HKG.
            var dc = Enum.GetNames(typeof(Datacenter)).FirstOrDefault(id.Contains);
            return dc ?? GetWhereAmI();
        }

        /// <summary>Picks the URL of a data centre from a setting "DFW=url;LON=url" (a plain URL serves all).</summary>
        public static Uri SplitUri(string datacenter, string setting)
        {
            foreach (var entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                // An entry without '=' returns at once, so later entries are never checked.
                // "LON=a;b" gives a for LON and b for the rest, while "b;LON=a" gives b for all.
                if (eq < 0)
                    return new Uri(entry);
                if (string.Equals(entry.Substring(0, eq), datacenter, StringComparison.OrdinalIgnoreCase))
                    return new Uri(entry.Substring(eq + 1));
            }
            // Reached when no entry names the data centre and none is a plain URL, an empty
            // setting included.
            throw new ArgumentException("No URL for datacenter " + datacenter);
        }

        public static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double size = bytes;
            int unit = 0;
            // Math.Abs lets negative sizes scale too, and PB is the last unit. 1536 gives "1.5
            // KB", 1048576 gives "1 MB", and 1000 gives "1000 B".
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return $"{size:0.##} {units[unit]}";
        }

        /// <summary>
        /// The DisableVss flag: true only when the setting reads "true" in any case. It defaults to
        /// false.
        /// </summary>
        public static bool GetVssSetting() => YamlConfManager.Get("appSetting:DisableVss", "false").Equals("true", StringComparison.OrdinalIgnoreCase);

        public static string ToYaml(object obj) => new SerializerBuilder().Build().Serialize(obj);

        public static string GetAppConfig(string serviceName)
        {
            // For service "agent", this is .config/cbu/agent.yaml under the user's profile folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cbu", serviceName + ".yaml");
        }

        /// <summary>Exits 0 after --help/--version, else 1; the parser has printed the errors.</summary>
        public static void ParseError(IEnumerable<Error> errs)
        {
            Environment.Exit(errs.IsHelp() || errs.IsVersion() ? 0 : 1);
        }

        /// <summary>
        /// Takes the service's lock file or exits 1 when another instance holds it. The returned thread
        /// keeps the lock until _mSingletonRelease is set.
        /// </summary>
        public static Thread ApplicationLock(string serviceName)
        {
            FileStream lockFile;
            try
            {
                // FileShare.None makes a second open fail with IOException while another process
                // holds the file.
                lockFile = new FileStream(Path.Combine(Path.GetTempPath(), serviceName + ".lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                log.Fatal($"Another instance of {serviceName} is running");
                Environment.Exit(1);
                // Never reached, since Exit does not return. C# cannot tell that, and the rethrow
                // lets lockFile count as assigned below.
                throw;
            }
            // The thread is returned unstarted, and the caller must start it. The lock lasts as
            // long as the stream stays open.
            return new Thread(() =>
            {
                // Polls every 100 ms, so the lock may be released up to about 100 ms after the
                // flag is set.
                while (!_mSingletonRelease)
                    Thread.Sleep(100);
                lockFile.Dispose();
            });
        }

        /// <summary>
        /// Every exception but the last attempt's is logged and followed by a pause of 1 s, then 2
        /// s, and so on; the last one propagates unchanged. With 3 attempts: try, wait 1 s, try,
        /// wait 2 s, try, then throw. An attempts value of 1 or less means a single try.
        /// </summary>
        public static T Retry<T>(Func<T> func, int attempts = 3)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    return func();
                }
                catch (Exception e) when (i < attempts)
                {
                    log.Warn($"Attempt {i} of {attempts} failed: {e.Message}");
                    Thread.Sleep(1000 * i);
                }
            }
        }

        public static void RetryOnException(Action action, int attempts = 3)
        {
            // Wraps the action so it reuses Retry's pauses and its rethrow of the last failure.
            Retry(() => { action(); return true; }, attempts);
        }
    }
}

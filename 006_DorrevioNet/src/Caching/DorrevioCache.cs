/*
 * Wraps one shared memcached client behind static get, store and remove calls that scope every key
 * to the running application and environment. The static constructor reads all settings from
 * YamlConfManager: the key prefix parts, the server list, the transcoder name and optional socket
 * pool limits. It then builds a log4net-backed logger factory and creates the client as a
 * CustomMCClient. Each public cache method passes its key through FormatKey before calling the
 * client, so callers never see the prefix or the hashing of long keys. DebugTranscoder can be
 * selected from configuration to log a short hex preview of every value it serializes or
 * deserializes.
 */
using System;
using System.Diagnostics;
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using log4net;
using Microsoft.Extensions.Logging;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Caching
{
    public static class DorrevioCache
    {
        private static readonly ILog log;

        /// <summary>
        /// Put in front of every key by FormatKey, so applications and environments sharing the
        /// same servers do not read each other's entries.
        /// </summary>
        private static string DorrevioCachePrefix;
        /// <summary>
        /// Lifetime that Insert uses when the caller passes no validFor: 24 hours.
        /// </summary>
        private static TimeSpan ValidForTimeSpan; // default cache timespan

        /// <summary>
        /// Set once by the static constructor; every cache method goes through it, so code touching
        /// it directly bypasses the key prefix.
        /// </summary>
        public static MemcachedClient client;

        static DorrevioCache()
        {
            log = LogManager.GetLogger(typeof(DorrevioCache));

            var env= YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv");
            var app = YamlConfManager.GetScalarValue("appSetting", "ApplicationName");
            // Every environment whose name starts with LOCAL shares the BUILD prefix; for example,
            // app "X" with env "LOCAL_DEV" gives "CloudBackup_X_BUILD".
            if (env.StartsWith("LOCAL")) env = "BUILD";
            DorrevioCachePrefix = string.Format("CloudBackup_{0}_{1}", app, env);
            ValidForTimeSpan = new TimeSpan(24, 0, 0);

            var config = new MemcachedClientOptions();

            foreach (var nodeinfo in YamlConfManager.GetList("memcached", "servers")) {
                // Each entry is "host" or "host:port"; for example, "cache1" becomes cache1:11211
                // and "cache1:11311" keeps port 11311.
                var split = nodeinfo.Split(':');
                string hostname = split[0];
                string port = split.Length > 1 ? split[1] : "11211";
                log.Debug("Adding memcache node: " + hostname + ":" + port);
                config.Servers.Add(new Enyim.Caching.Configuration.Server
                {
                    Address = hostname,
                    Port = Convert.ToInt32(port)
                });
            }

            config.Transcoder =
                    YamlConfManager.Get("memcached:transcoder", "BinaryFormatterTranscoder");
            // The short name DebugTranscoder is turned into the local type's assembly-qualified
            // name so the library can find it; any other value is passed through unchanged.
            if (config.Transcoder == "DebugTranscoder") {
                config.Transcoder = typeof(DebugTranscoder).AssemblyQualifiedName;
            }
            log.Debug("using transcoder: " + config.Transcoder);
            config.Protocol = MemcachedProtocol.Binary;

            config.SocketPool = new SocketPoolOptions();
            var minPoolSize = YamlConfManager.Get("memcached:socketPool:minPoolSize");
            var maxPoolSize = YamlConfManager.Get("memcached:socketPool:maxPoolSize");
            var connectionTimeout = YamlConfManager.Get("memcached:socketPool:connectionTimeout");
            var deadTimeout = YamlConfManager.Get("memcached:socketPool:deadTimeout");

            var spo = config.SocketPool;
            // Each pool setting is applied only when it is present in configuration, otherwise the
            // library default stays; the timeouts use TimeSpan.Parse syntax, such as "00:00:10".
            if (minPoolSize != null)
                spo.MinPoolSize = Convert.ToInt32(minPoolSize);
            if (maxPoolSize != null)
                spo.MaxPoolSize = Convert.ToInt32(maxPoolSize);
            if (connectionTimeout != null)
                spo.ConnectionTimeout = TimeSpan.Parse(connectionTimeout);
            if (deadTimeout != null)
                spo.DeadTimeout = TimeSpan.Parse(deadTimeout);

            // Logging init
            var logfac = new LoggerFactory();
            var options = new Log4NetProviderOptions();
            // With this set, the provider does not configure log4net itself and uses the log4net
            // setup already in place.
            options.ExternalConfigurationSetup = true;
            Log4NetExtensions.AddLog4Net(logfac, options);

            var mccfg = new MemcachedClientConfiguration(logfac, config);
            // CustomMCClient is used instead of the base client so that KeyNode is available to
            // callers.
            client = new CustomMCClient(logfac, mccfg);
         }

        public static T Get<T>(string key)
        {
            key = FormatKey(key);
            return client.Get<T>(key);
        }

        public static object Get(string key)
        {
            key = FormatKey(key);
            return client.Get(key);
        }

        /// <summary>
        /// Returns false with default(T) on a miss; on a hit, the cast throws InvalidCastException
        /// if the stored object is not a T.
        /// </summary>
        public static bool TryGet<T>(string key, out T value)
        {
            key = FormatKey(key);
            bool found = client.TryGet(key, out object cached);
            value = found ? (T)cached : default;
            return found;
        }
        public static bool Remove(string key)
        {
            key = FormatKey(key);
            return client.Remove(key);
        }

        /// <summary>
        /// StoreMode.Set overwrites any existing entry; a null validFor falls back to the 24 hour
        /// default.
        /// </summary>
        public static bool Insert(string key, object value, TimeSpan? validFor = null)
        {
            key = FormatKey(key);
            if (!validFor.HasValue)
                validFor = ValidForTimeSpan;
            return client.Store(StoreMode.Set, key, value, validFor.Value);
        }

        /// <summary>
        /// DateTime is local time.
        /// </summary>
        public static bool Insert(string key, object value, DateTime validUntil)
        {
            // The local time is converted to UTC before subtracting, so a time one hour ahead
            // gives about 01:00:00; a past time gives a negative span, which is passed on
            // unchanged.
            var validFor = validUntil.ToUniversalTime().Subtract(DateTime.UtcNow);
            return Insert(key, value, validFor);
        }

        /// <summary>
        /// Trims the key and adds the prefix; if the UTF-8 form is 250 bytes or more, it is
        /// replaced by the SHA-512 digest as dash-separated hex (64 bytes give 191 characters),
        /// which no longer begins with the prefix.
        /// </summary>
        private static string FormatKey(string key)
        {
            key = DorrevioCachePrefix + key.Trim();
            var bytes = System.Text.Encoding.UTF8.GetBytes(key);
            if (bytes.Length < 250)
                return key;
            return BitConverter.ToString(System.Security.Cryptography.SHA512.Create().ComputeHash(bytes));
        }
    }

    public class CustomMCClient: MemcachedClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CustomMCClient));

        public CustomMCClient(ILoggerFactory logfac, IMemcachedClientConfiguration cfg): base(logfac, cfg)
        {

        }
        /// <summary>
        /// Applies the client's key transformer and asks the pool which server owns the key. It
        /// does not add DorrevioCache's prefix, so it matches stored entries only when given an
        /// already formatted key.
        /// </summary>
        public System.Net.EndPoint KeyNode(string key)
        {
            key = KeyTransformer.Transform(key);
            return this.Pool.Locate(key).EndPoint;
        }
    }

    public class DebugTranscoder : Enyim.Caching.Memcached.Transcoders.BinaryFormatterTranscoder
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DebugTranscoder));

        protected override CacheItem Serialize(object obj)
        {
            var ret = base.Serialize(obj);
            string s = BitConverter.ToString(ret.Data.ToArray()).Truncate(40);
            // Logs at most 40 characters of the hex dump, about 13 bytes, along with the item
            // flags, then returns the base result unchanged.
            log.Debug($"{obj.GetType()} {obj} serialized as {ret.Flags}:{s}[...]");
            return ret;
        }

        public override T Deserialize<T>(CacheItem item)
        {
            string s = BitConverter.ToString(item.Data.ToArray()).Truncate(40);
            log.Debug($"trying to deserialize a {typeof(T)} from {item.Flags}:{s}[...]");
            return base.Deserialize<T>(item);
        }
    }
}

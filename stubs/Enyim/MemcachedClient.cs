// Stand-in for the Enyim.Caching MemcachedClient (only the members this project uses), written for this project.
using System;
using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;

namespace Enyim.Caching
{
    public class MemcachedClient : IDisposable
    {
        private const byte OpGet = 0x00, OpSet = 0x01, OpAdd = 0x02, OpReplace = 0x03, OpDelete = 0x04, OpFlush = 0x08;
        private readonly ILogger log;

        protected IServerPool Pool { get; }
        protected IMemcachedKeyTransformer KeyTransformer { get; }
        protected ITranscoder Transcoder { get; }

        public MemcachedClient(ILoggerFactory loggerFactory, IMemcachedClientConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            log = loggerFactory?.CreateLogger<MemcachedClient>();
            // Enyim's client can also speak memcached's text protocol, but this stub sends every
            // request in the binary protocol whatever the setting, after this warning.
            if (configuration.Protocol != MemcachedProtocol.Binary) log?.LogWarning("Only the binary protocol is supported; using it");
            Pool = new DefaultServerPool(configuration, loggerFactory);
            KeyTransformer = configuration.CreateKeyTransformer();
            Transcoder = configuration.CreateTranscoder();
        }

        private BinaryResponse Run(string key, byte op, byte[] extras = null, byte[] value = null)
        {
            var hashed = KeyTransformer.Transform(key);
            return (Pool.Locate(hashed) as MemcachedNode)?.Execute(op, hashed, extras, value);
        }

        public object Get(string key) => TryGet(key, out var v) ? v : null;

        public T Get<T>(string key)
        {
            var r = Run(key, OpGet);
            return r != null && r.Success ? Transcoder.Deserialize<T>(Item(r)) : default;
        }

        public bool TryGet(string key, out object value)
        {
            var r = Run(key, OpGet);
            value = r != null && r.Success ? Transcoder.Deserialize(Item(r)) : null;
            return r != null && r.Success;
        }

        private static CacheItem Item(BinaryResponse r) =>
            new CacheItem(r.Extras.Length >= 4 ? BinaryPrimitives.ReadUInt32BigEndian(r.Extras) : 0, new ArraySegment<byte>(r.Value));

        public bool Store(StoreMode mode, string key, object value) => Store(mode, key, value, 0u);

        public bool Store(StoreMode mode, string key, object value, TimeSpan validFor)
        {
            if (validFor == TimeSpan.Zero || validFor == TimeSpan.MaxValue) return Store(mode, key, value, 0u);
            if (validFor < TimeSpan.Zero) return Store(mode, key, value, (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1));
            var secs = Math.Max(1, (long)Math.Ceiling(validFor.TotalSeconds));
            return Store(mode, key, value, secs <= 30 * 24 * 3600 ? (uint)secs : (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + secs));
        }

        public bool Store(StoreMode mode, string key, object value, DateTime expiresAt) =>
            expiresAt == DateTime.MaxValue || expiresAt == DateTime.MinValue
                ? Store(mode, key, value, 0u)
                : Store(mode, key, value, (uint)Math.Max(1, new DateTimeOffset(expiresAt.ToUniversalTime()).ToUnixTimeSeconds()));

        private bool Store(StoreMode mode, string key, object value, uint exptime)
        {
            var item = Transcoder.Serialize(value);
            var extras = new byte[8];
            BinaryPrimitives.WriteUInt32BigEndian(extras, item.Flags);
            BinaryPrimitives.WriteUInt32BigEndian(extras.AsSpan(4), exptime);
            var op = mode == StoreMode.Add ? OpAdd : mode == StoreMode.Replace ? OpReplace : OpSet;
            return Run(key, op, extras, item.Data.ToArray())?.Success == true;
        }

        public bool Remove(string key) => Run(key, OpDelete)?.Success == true;

        public void FlushAll()
        {
            foreach (var n in Pool.GetWorkingNodes()) (n as MemcachedNode)?.Execute(OpFlush, null);
        }

        public void Dispose() => Pool.Dispose();
    }
}

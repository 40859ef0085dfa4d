/*
 * Extends the Enyim memcached client so callers can ask which server a key maps to. It also
 * supplies a BinaryFormatter transcoder that logs a hex preview of each item's flags and bytes at
 * debug level around the base serializer.
 */
using System;
using System.Linq;
using System.Net;
using log4net;
using Microsoft.Extensions.Logging;
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using Enyim.Caching.Memcached.Results;
using Enyim.Caching.Memcached.Transcoders;

namespace Dorrevio.Net.Caching
{
    public class CustomMCClient : MemcachedClient
    {
        public CustomMCClient(ILoggerFactory logfac, IMemcachedClientConfiguration cfg)
            : base(logfac, cfg)
        {
        }

        public EndPoint KeyNode(string key)
        {
            // The pool locates nodes by the transformed key, so the raw key is transformed first,
            // just as the client does before storing.
            key = this.KeyTransformer.Transform(key);
            IMemcachedNode loc = this.Pool.Locate(key);
            return loc.EndPoint;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(CustomMCClient));
    }

    public class DebugTranscoder : BinaryFormatterTranscoder
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DebugTranscoder));

        protected override CacheItem Serialize(object obj)
        {
            CacheItem item = base.Serialize(obj);
            // BitConverter writes each byte as two hex digits plus a dash, so 40 characters cover
            // 13 whole bytes and half of the 14th.
            string bpeek = new string(BitConverter.ToString(item.Data.ToArray()).Take(40).ToArray());
            log.Debug($"{obj.GetType()} {obj} serialized as {item.Flags}:{bpeek}[...]");
            return item;
        }

        public override T Deserialize<T>(CacheItem item)
        {
            string bpeek = new string(BitConverter.ToString(item.Data.ToArray()).Take(40).ToArray());
            // This is logged before the base call, so the bytes are recorded even if
            // deserialization throws.
            log.Debug($"trying to deserialize a {typeof(T)} from {item.Flags}:{bpeek}[...]");
            return base.Deserialize<T>(item);
        }
    }
}

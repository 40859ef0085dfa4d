// Stand-in for the Enyim.Caching configuration API (only the members this project uses), written for this project.
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Extensions.Logging;
using Enyim.Caching.Memcached;
using Enyim.Caching.Memcached.Transcoders;

namespace Enyim.Caching.Configuration
{
    public class Server
    {
        public string Address { get; set; }
        public int Port { get; set; } = 11211;
    }

    public class SocketPoolOptions
    {
        public int MinPoolSize { get; set; } = 5;
        public int MaxPoolSize { get; set; } = 100;
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan DeadTimeout { get; set; } = TimeSpan.FromSeconds(10);
    }

    public class MemcachedClientOptions
    {
        public List<Server> Servers { get; set; } = new List<Server>();
        public SocketPoolOptions SocketPool { get; set; } = new SocketPoolOptions();
        public MemcachedProtocol Protocol { get; set; } = MemcachedProtocol.Binary;
        /// <summary>Transcoder type: a short name in Enyim.Caching.Memcached(.Transcoders) or an assembly-qualified name.</summary>
        public string Transcoder { get; set; }
        public string KeyTransformer { get; set; }
    }

    public interface IMemcachedClientConfiguration
    {
        IList<EndPoint> Servers { get; }
        SocketPoolOptions SocketPool { get; }
        MemcachedProtocol Protocol { get; }
        ITranscoder CreateTranscoder();
        IMemcachedKeyTransformer CreateKeyTransformer();
    }

    public class MemcachedClientConfiguration : IMemcachedClientConfiguration
    {
        private readonly Type transcoderType, keyTransformerType;

        public IList<EndPoint> Servers { get; } = new List<EndPoint>();
        public SocketPoolOptions SocketPool { get; }
        public MemcachedProtocol Protocol { get; }

        public MemcachedClientConfiguration(ILoggerFactory loggerFactory, MemcachedClientOptions options)
        {
            options ??= new MemcachedClientOptions();
            foreach (var s in options.Servers)
                Servers.Add(IPAddress.TryParse(s.Address, out var ip) ? new IPEndPoint(ip, s.Port) : new DnsEndPoint(s.Address, s.Port));
            SocketPool = options.SocketPool ?? new SocketPoolOptions();
            Protocol = options.Protocol;
            transcoderType = Resolve(options.Transcoder, typeof(DefaultTranscoder));
            keyTransformerType = Resolve(options.KeyTransformer, typeof(DefaultKeyTransformer));
        }

        private static Type Resolve(string name, Type fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            var asm = typeof(MemcachedClientConfiguration).Assembly;
            var t = Type.GetType(name) ?? asm.GetType("Enyim.Caching.Memcached.Transcoders." + name) ?? asm.GetType("Enyim.Caching.Memcached." + name);
            if (t == null) throw new ArgumentException("Unknown type: " + name);
            return t;
        }

        public ITranscoder CreateTranscoder() => (ITranscoder)Activator.CreateInstance(transcoderType);
        public IMemcachedKeyTransformer CreateKeyTransformer() => (IMemcachedKeyTransformer)Activator.CreateInstance(keyTransformerType);
    }
}

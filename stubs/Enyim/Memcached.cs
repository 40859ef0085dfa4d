// Stand-in for the Enyim.Caching memcached node/pool layer: memcached's binary protocol over TCP, written for this project.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Enyim.Caching.Configuration;

namespace Enyim.Caching.Memcached
{
    /// <summary>
    /// Text is accepted in the configuration, but MemcachedClient here always speaks the binary
    /// protocol, while Enyim.Caching itself also implements the text protocol.
    /// </summary>
    public enum MemcachedProtocol { Binary, Text }

    public enum StoreMode { Add = 1, Replace, Set }

    public struct CacheItem
    {
        public CacheItem(uint flags, ArraySegment<byte> data) { Flags = flags; Data = data; }
        public uint Flags { get; set; }
        public ArraySegment<byte> Data { get; set; }
    }

    public interface ITranscoder
    {
        CacheItem Serialize(object value);
        object Deserialize(CacheItem item);
        T Deserialize<T>(CacheItem item);
    }

    public interface IMemcachedKeyTransformer { string Transform(string key); }

    public class DefaultKeyTransformer : IMemcachedKeyTransformer
    {
        public virtual string Transform(string key)
        {
            if (string.IsNullOrEmpty(key) || Encoding.UTF8.GetByteCount(key) > 250) throw new ArgumentException("Key must be 1 to 250 bytes long", nameof(key));
            foreach (var c in key) if (c <= ' ' || c == 0x7f) throw new ArgumentException("Key contains space or control characters: " + key, nameof(key));
            return key;
        }
    }

    public interface IMemcachedNode : IDisposable
    {
        EndPoint EndPoint { get; }
        bool IsAlive { get; }
    }

    public interface IServerPool : IDisposable
    {
        IMemcachedNode Locate(string key);
        IEnumerable<IMemcachedNode> GetWorkingNodes();
    }

    /// <summary>A memcached binary-protocol response.</summary>
    public sealed class BinaryResponse
    {
        public ushort Status;
        public byte[] Extras, Key, Value;
        public ulong Cas;
        public bool Success => Status == 0;
    }

    public class MemcachedNode : IMemcachedNode
    {
        private readonly SocketPoolOptions opts;
        private readonly ILogger log;
        private readonly ConcurrentBag<Socket> idle = new ConcurrentBag<Socket>();
        private readonly SemaphoreSlim slots;
        private DateTime deadUntil = DateTime.MinValue;

        public MemcachedNode(EndPoint endPoint, SocketPoolOptions options, ILogger logger)
        {
            EndPoint = endPoint; opts = options ?? new SocketPoolOptions(); log = logger;
            slots = new SemaphoreSlim(Math.Max(1, opts.MaxPoolSize));
        }

        public EndPoint EndPoint { get; }
        public bool IsAlive => DateTime.UtcNow >= deadUntil;

        private Socket Connect()
        {
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            s.ReceiveTimeout = s.SendTimeout = (int)opts.ReceiveTimeout.TotalMilliseconds;
            var ar = s.BeginConnect(EndPoint, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(opts.ConnectionTimeout)) { s.Close(); throw new TimeoutException("Connecting to " + EndPoint + " timed out"); }
            s.EndConnect(ar);
            return s;
        }

        /// <summary>Sends one request and reads its response; null when the node is dead or the exchange fails.</summary>
        public BinaryResponse Execute(byte opcode, string key, byte[] extras = null, byte[] value = null, ulong cas = 0)
        {
            if (!IsAlive) return null;
            if (!slots.Wait(opts.ConnectionTimeout)) return null;
            Socket s = null;
            try
            {
                if (!idle.TryTake(out s)) s = Connect();
                var k = key == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(key);
                extras ??= Array.Empty<byte>(); value ??= Array.Empty<byte>();
                var req = new byte[24 + extras.Length + k.Length + value.Length];
                req[0] = 0x80; req[1] = opcode;
                BinaryPrimitives.WriteUInt16BigEndian(req.AsSpan(2), (ushort)k.Length);
                req[4] = (byte)extras.Length;
                BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(8), (uint)(req.Length - 24));
                BinaryPrimitives.WriteUInt64BigEndian(req.AsSpan(16), cas);
                extras.CopyTo(req, 24); k.CopyTo(req, 24 + extras.Length); value.CopyTo(req, 24 + extras.Length + k.Length);
                s.Send(req);
                var h = Read(s, 24);
                if (h[0] != 0x81) throw new InvalidOperationException("Bad response magic from " + EndPoint);
                int kl = BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2)), el = h[4];
                var body = Read(s, (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(8)));
                var r = new BinaryResponse
                {
                    Status = BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(6)),
                    Cas = BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(16)),
                    Extras = body.AsSpan(0, el).ToArray(),
                    Key = body.AsSpan(el, kl).ToArray(),
                    Value = body.AsSpan(el + kl).ToArray()
                };
                idle.Add(s); s = null;
                return r;
            }
            catch (Exception ex) when (ex is SocketException || ex is TimeoutException || ex is InvalidOperationException || ex is System.IO.IOException)
            {
                log?.LogWarning(ex, "memcached node {EndPoint} failed; marked dead", EndPoint);
                deadUntil = DateTime.UtcNow + opts.DeadTimeout;
                return null;
            }
            finally { s?.Close(); slots.Release(); }
        }

        private static byte[] Read(Socket s, int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = s.Receive(buf, got, n - got, SocketFlags.None);
                if (r == 0) throw new System.IO.IOException("Connection closed by server");
                got += r;
            }
            return buf;
        }

        public void Dispose() { while (idle.TryTake(out var s)) s.Close(); }
    }

    public class DefaultServerPool : IServerPool
    {
        private readonly List<MemcachedNode> nodes = new List<MemcachedNode>();

        public DefaultServerPool(IMemcachedClientConfiguration config, ILoggerFactory loggerFactory)
        {
            var log = loggerFactory?.CreateLogger("Enyim.Caching.Memcached.MemcachedNode");
            foreach (var ep in config.Servers) nodes.Add(new MemcachedNode(ep, config.SocketPool, log));
        }

        public IMemcachedNode Locate(string key)
        {
            if (nodes.Count == 0) return null;
            uint h = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(key)) h = (h ^ b) * 16777619;
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[(int)((h + (uint)i) % (uint)nodes.Count)];
                if (n.IsAlive) return n;
            }
            return null;
        }

        public IEnumerable<IMemcachedNode> GetWorkingNodes() => nodes.FindAll(n => n.IsAlive);

        public void Dispose() { foreach (var n in nodes) n.Dispose(); }
    }
}

namespace Enyim.Caching.Memcached.Results
{
    public interface IOperationResult
    {
        bool Success { get; }
        string Message { get; }
        int? StatusCode { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int? StatusCode { get; set; }
    }
}

// Stand-in for the Enyim.Caching transcoders, written for this project: primitives as typed binary, other objects as JSON with their type name.
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Enyim.Caching.Memcached.Transcoders
{
    public class DefaultTranscoder : ITranscoder
    {
        protected const uint RawFlag = 0xfa52, JsonFlag = 0x1000 | (uint)TypeCode.Object;
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        CacheItem ITranscoder.Serialize(object value) => Serialize(value);
        object ITranscoder.Deserialize(CacheItem item) => Deserialize(item);

        protected virtual CacheItem Serialize(object value)
        {
            if (value is ArraySegment<byte> seg) return new CacheItem(RawFlag, seg);
            if (value is byte[] raw) return new CacheItem(RawFlag, new ArraySegment<byte>(raw));
            var code = value == null ? TypeCode.DBNull : Type.GetTypeCode(value.GetType());
            if (code == TypeCode.Object || value is Enum)
            {
                var t = value.GetType();
                var data = Encoding.UTF8.GetBytes(t.AssemblyQualifiedName + "\n" + JsonSerializer.Serialize(value, t, Json));
                return new CacheItem(JsonFlag, new ArraySegment<byte>(data));
            }
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                switch (value)
                {
                    case null: case DBNull _: break;
                    case string s: w.Write(Encoding.UTF8.GetBytes(s)); break;
                    case bool b: w.Write(b); break;
                    case char c: w.Write(c); break;
                    case sbyte v: w.Write(v); break;
                    case byte v: w.Write(v); break;
                    case short v: w.Write(v); break;
                    case ushort v: w.Write(v); break;
                    case int v: w.Write(v); break;
                    case uint v: w.Write(v); break;
                    case long v: w.Write(v); break;
                    case ulong v: w.Write(v); break;
                    case float v: w.Write(v); break;
                    case double v: w.Write(v); break;
                    case decimal v: w.Write(v); break;
                    case DateTime v: w.Write(v.ToBinary()); break;
                }
            }
            return new CacheItem(0x100 | (uint)code, new ArraySegment<byte>(ms.ToArray()));
        }

        protected virtual object Deserialize(CacheItem item) => Decode(item, typeof(object));

        public virtual T Deserialize<T>(CacheItem item)
        {
            var o = Decode(item, typeof(T));
            if (o == null) return default;
            if (o is T t) return t;
            try { return (T)Convert.ChangeType(o, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)); }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) { return default; }
        }

        private static object Decode(CacheItem item, Type wanted)
        {
            var d = item.Data;
            if (d.Array == null) return null;
            if (item.Flags == RawFlag) return d.ToArray();
            if (item.Flags == JsonFlag)
            {
                var text = Encoding.UTF8.GetString(d);
                int nl = text.IndexOf('\n');
                var stored = Type.GetType(text.Substring(0, nl));
                var target = stored != null && wanted.IsAssignableFrom(stored) ? stored : wanted;
                return JsonSerializer.Deserialize(text.Substring(nl + 1), target, Json);
            }
            if ((item.Flags & 0xff00) != 0x100) return Encoding.UTF8.GetString(d);
            using var r = new BinaryReader(new MemoryStream(d.Array, d.Offset, d.Count), Encoding.UTF8);
            switch ((TypeCode)(item.Flags & 0xff))
            {
                case TypeCode.String: return Encoding.UTF8.GetString(d);
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Char: return r.ReadChar();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.Decimal: return r.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(r.ReadInt64());
                default: return null;
            }
        }
    }

    /// <summary>Named like the original binary-formatter transcoder; BinaryFormatter is gone from .NET, so it uses the encoding of <see cref="DefaultTranscoder"/>.</summary>
    public class BinaryFormatterTranscoder : DefaultTranscoder { }
}

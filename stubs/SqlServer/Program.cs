// A stand-in for a SQL Server, written for this project: speaks enough TDS 7.4 for SqlClient
// (prelogin, login7, SQL batch, transaction manager, attention, RPC) and runs every call on MariaDB.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using MySqlConnector;

int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}");
while (true)
{
    var c = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Tds(c).Run());
}

class Tds(TcpClient client)
{
    static readonly byte[] Coll = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly NetworkStream ns = client.GetStream();
    MySqlConnection db;
    MySqlTransaction tx;
    int packetSize = 4096;
    long txId;

    public async Task Run()
    {
        try
        {
            while (true)
            {
                var (type, status, msg) = await ReadMessage();
                if (msg == null) break;
                // Either reset flag (0x08 reset connection, 0x10 reset but keep the transaction)
                // only rolls back an open transaction here; SQL Server also resets the session's
                // state and, for 0x10, keeps the transaction.
                if ((status & 0x18) != 0 && tx != null) { try { tx.Rollback(); } catch { } tx = null; }
                var o = new MemoryStream();
                switch (type)
                {
                    case 18: Prelogin(o); break;
                    case 16: if (!Login(msg, o)) { Send(o); return; } break;
                    case 1: Batch(msg, o); break;
                    case 3: Rpc(msg, o); break;
                    case 14: TranMgr(msg, o); break;
                    // An attention is only acknowledged: requests are read one at a time, so the
                    // request it meant to cancel has already been answered, whereas SQL Server
                    // stops the running request.
                    case 6: Done(o, 0xFD, 0x20, 0, 0); break;
                    default: Error(o, "Unsupported request type " + type); Done(o, 0xFD, 2, 0, 0); break;
                }
                Send(o);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException) { }
        catch (Exception e) { Console.WriteLine("connection error: " + e); }
        finally { try { db?.Dispose(); } catch { } client.Dispose(); }
    }

    async Task<(int, int, byte[])> ReadMessage()
    {
        var all = new MemoryStream(); var h = new byte[8]; int type = 0, status;
        do
        {
            try { await ns.ReadExactlyAsync(h); } catch (EndOfStreamException) { return (0, 0, null); }
            type = h[0]; status = h[1];
            var body = new byte[((h[2] << 8) | h[3]) - 8];
            await ns.ReadExactlyAsync(body);
            all.Write(body);
        } while ((status & 1) == 0);
        return (type, status, all.ToArray());
    }

    void Send(MemoryStream o)
    {
        var data = o.ToArray(); int pos = 0, id = 1, max = packetSize - 8;
        do
        {
            int n = Math.Min(max, data.Length - pos);
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(pos + n >= data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[5] = 51; p[6] = (byte)id++;
            Array.Copy(data, pos, p, 8, n);
            ns.Write(p); pos += n;
        } while (pos < data.Length);
    }

    // ---- token writers ----
    static void U16(Stream o, int v) { o.WriteByte((byte)v); o.WriteByte((byte)(v >> 8)); }
    static void U32(Stream o, long v) { for (int i = 0; i < 4; i++) o.WriteByte((byte)(v >> (8 * i))); }
    static void U64(Stream o, long v) { for (int i = 0; i < 8; i++) o.WriteByte((byte)(v >> (8 * i))); }
    static void BStr(Stream o, string s) { o.WriteByte((byte)s.Length); o.Write(Encoding.Unicode.GetBytes(s)); }
    static void UsStr(Stream o, string s) { U16(o, s.Length); o.Write(Encoding.Unicode.GetBytes(s)); }

    static void Done(Stream o, byte tok, int status, int cmd, long rows)
    { o.WriteByte(tok); U16(o, status); U16(o, cmd); U64(o, rows); }

    static void Error(Stream o, string msg, int number = 50000)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        var t = new MemoryStream();
        U32(t, number); t.WriteByte(1); t.WriteByte(16); UsStr(t, msg); BStr(t, "SqlServerStandIn"); BStr(t, ""); U32(t, 1);
        o.WriteByte(0xAA); U16(o, (int)t.Length); t.WriteTo(o);
    }

    static void EnvChange(Stream o, int type, byte[] nv, byte[] old)
    {
        o.WriteByte(0xE3); U16(o, 3 + nv.Length + old.Length); o.WriteByte((byte)type);
        o.WriteByte((byte)nv.Length); o.Write(nv); o.WriteByte((byte)old.Length); o.Write(old);
    }
    static void EnvStr(Stream o, int type, string nv, string old)
    {
        var t = new MemoryStream(); t.WriteByte((byte)type); BStr(t, nv); BStr(t, old);
        o.WriteByte(0xE3); U16(o, (int)t.Length); t.WriteTo(o);
    }

    // ---- handshake ----
    void Prelogin(Stream o)
    {
        // options: VERSION(0) ENCRYPTION(1) INSTOPT(2) THREADID(3) MARS(4), terminator
        byte[] hdr = new byte[5 * 5 + 1]; int off = hdr.Length;
        int[] lens = { 6, 1, 1, 4, 1 };
        for (int i = 0; i < 5; i++)
        { hdr[i * 5] = (byte)i; hdr[i * 5 + 1] = (byte)(off >> 8); hdr[i * 5 + 2] = (byte)off; hdr[i * 5 + 4] = (byte)lens[i]; off += lens[i]; }
        hdr[25] = 0xFF;
        o.Write(hdr);
        o.Write(new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }); // version 16.0.2000
        // SQL Server can negotiate TLS at this point; here encryption is always refused, so a
        // client that requires encryption cannot connect.
        o.WriteByte(2); // ENCRYPT_NOT_SUP
        o.WriteByte(0); U32(o, 0); o.WriteByte(0);
    }

    static string LStr(byte[] m, int at, bool pwd = false)
    {
        int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2) * 2;
        var b = new byte[len]; Array.Copy(m, off, b, 0, len);
        if (pwd) for (int i = 0; i < len; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4) | (x >> 4)); }
        return Encoding.Unicode.GetString(b);
    }

    bool Login(byte[] m, MemoryStream o)
    {
        int reqSize = BitConverter.ToInt32(m, 8);
        // User, password and database go straight to MariaDB, so the accounts and rights checked
        // are MariaDB's rather than SQL Server logins.
        string user = LStr(m, 40), pwd = LStr(m, 44, true), database = LStr(m, 68);
        try
        {
            var host = Environment.GetEnvironmentVariable("MARIADB_HOST") ?? "127.0.0.1";
            var mport = Environment.GetEnvironmentVariable("MARIADB_PORT") ?? "3306";
            var cs = new MySqlConnectionStringBuilder
            {
                Server = host, Port = uint.Parse(mport), UserID = user, Password = pwd, Database = database,
                GuidFormat = MySqlGuidFormat.Char36, AllowUserVariables = true, Pooling = true
            };
            db = new MySqlConnection(cs.ConnectionString);
            db.Open();
        }
        catch (Exception e)
        {
            Error(o, $"Login failed for user '{user}'. {e.Message}", 18456);
            Done(o, 0xFD, 2, 0, 0);
            return false;
        }
        if (reqSize >= 512 && reqSize <= 32767) packetSize = reqSize;
        EnvStr(o, 1, database, "master");
        EnvChange(o, 7, Coll, Array.Empty<byte>());
        EnvStr(o, 4, packetSize.ToString(), "4096");
        var t = new MemoryStream();
        t.WriteByte(1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BStr(t, "SqlServerStandIn"); t.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        o.WriteByte(0xAD); U16(o, (int)t.Length); t.WriteTo(o);
        Done(o, 0xFD, 0, 0, 0);
        return true;
    }

    static int SkipHeaders(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

    // ---- SQL batch ----
    void Batch(byte[] m, MemoryStream o)
    {
        int p = SkipHeaders(m);
        var sql = Encoding.Unicode.GetString(m, p, m.Length - p).Trim();
        Console.WriteLine("batch: " + (sql.Length > 100 ? sql[..100] : sql));
        // Batches that start with SET are acknowledged without running, so session options never
        // reach MariaDB; SQL Server applies them.
        if (sql.Length == 0 || sql.StartsWith("set ", StringComparison.OrdinalIgnoreCase)) { Done(o, 0xFD, 0, 0, 0); return; }
        Exec(sql, new List<object>(), o, 0xFD);
    }

    // ---- transactions ----
    void TranMgr(byte[] m, MemoryStream o)
    {
        int p = SkipHeaders(m), req = BitConverter.ToUInt16(m, p);
        try
        {
            var id = BitConverter.GetBytes(txId);
            // Only begin (5), commit (7) and rollback (8) are acted on; the isolation level in a
            // begin request is ignored and any other request, such as a savepoint, is just
            // acknowledged, while SQL Server carries out both.
            if (req == 5)
            {
                tx?.Rollback();
                tx = db.BeginTransaction(); id = BitConverter.GetBytes(++txId);
                EnvChange(o, 8, id, Array.Empty<byte>());
            }
            else if (req == 7 || req == 8)
            {
                if (tx != null) { if (req == 7) tx.Commit(); else tx.Rollback(); }
                tx = null;
                EnvChange(o, req == 7 ? 9 : 10, Array.Empty<byte>(), id);
            }
            Done(o, 0xFD, 0, 0, 0);
        }
        catch (Exception e) { tx = null; Error(o, e.Message); Done(o, 0xFD, 2, 0, 0); }
    }

    // ---- RPC ----
    void Rpc(byte[] m, MemoryStream o)
    {
        int p = SkipHeaders(m);
        string name; int nl = BitConverter.ToUInt16(m, p); p += 2;
        // SQL Server maps a procedure sent by numeric id to one of its system procedures; here it
        // is called as a MariaDB procedure named sp# plus the id, e.g. id 10 gives CALL
        // `sp#10`(...).
        if (nl == 0xFFFF) { name = "sp#" + BitConverter.ToUInt16(m, p); p += 2; }
        else { name = Encoding.Unicode.GetString(m, p, nl * 2); p += nl * 2; }
        p += 2; // option flags
        var vals = new List<object>();
        try
        {
            while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF)
            {
                // Parameter names and output flags are skipped and values bind by position in the
                // CALL, so they must arrive in the procedure's order; SQL Server binds them by
                // name.
                int pn = m[p++]; p += pn * 2; p++; // name, status
                vals.Add(ReadParam(m, ref p));
            }
        }
        catch (Exception e) { Error(o, "Cannot read parameters: " + e.Message); Done(o, 0xFE, 2, 0, 0); return; }
        var proc = name.Replace("[", "").Replace("]", "");
        int dot = proc.LastIndexOf('.'); if (dot >= 0) proc = proc[(dot + 1)..];
        Console.WriteLine($"rpc: {proc}({string.Join(", ", vals.Select(v => v is DBNull ? "null" : v is byte[] b ? $"<{b.Length} bytes>" : v?.ToString()))})");
        // SQL Server fills parameters that the caller leaves out from their defaults; MariaDB
        // procedures have none, so those are sent as NULL. Counts are looked up once per procedure.
        try { for (long want = ParamCounts.GetOrAdd(db.Database + "." + proc, _ => ParamCount(proc)); vals.Count < want;) vals.Add(DBNull.Value); }
        catch (Exception) { }
        var sql = $"CALL `{proc.Replace("`", "")}`({string.Join(",", vals.Select(_ => "?"))})";
        Exec(sql, vals, o, 0xFE);
    }

    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> ParamCounts = new();

    long ParamCount(string proc)
    {
        using var q = new MySqlCommand("SELECT COUNT(*) FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @n AND ROUTINE_TYPE = 'PROCEDURE' AND PARAMETER_MODE IS NOT NULL", db, tx);
        q.Parameters.AddWithValue("@n", proc);
        return Convert.ToInt64(q.ExecuteScalar());
    }

    static object ReadParam(byte[] m, ref int p)
    {
        int t = m[p++];
        switch (t)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E: case 0x3B: // INTN BITN FLTN DATETIMN GUID MONEYN
            {
                p++; int len = m[p++]; if (len == 0) return DBNull.Value;
                var v = FixedVal(t, m, p, len); p += len; return v;
            }
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x32: case 0x3E: case 0x3D:
            {
                int len = t switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x7F or 0x3E or 0x3D => 8, _ => 4 };
                var v = FixedVal(t switch { 0x32 => 0x68, 0x3E => 0x6D, 0x3D => 0x6F, _ => 0x26 }, m, p, len); p += len; return v;
            }
            case 0x6A: case 0x6C:
            {
                p++; p++; int scale = m[p++]; int len = m[p++]; if (len == 0) return DBNull.Value;
                bool neg = m[p] == 0; var mag = new byte[len]; Array.Copy(m, p + 1, mag, 0, len - 1); p += len;
                var bi = new BigInteger(mag); var d = (decimal)bi / (decimal)BigInteger.Pow(10, scale);
                return neg ? -d : d;
            }
            case 0x2A: case 0x28: case 0x29: case 0x2B:
            {
                int scale = t == 0x28 ? 0 : m[p++]; int len = m[p++]; if (len == 0) return DBNull.Value;
                long ticks = 0; int tl = t == 0x28 ? 0 : len - (t == 0x29 ? 0 : 3) - (t == 0x2B ? 2 : 0);
                for (int i = 0; i < tl; i++) ticks |= (long)m[p + i] << (8 * i);
                for (int i = scale; i < 7; i++) ticks *= 10;
                int days = t == 0x29 ? 0 : m[p + tl] | (m[p + tl + 1] << 8) | (m[p + tl + 2] << 16);
                p += len;
                if (t == 0x29) return new TimeSpan(ticks);
                return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = BitConverter.ToUInt16(m, p); p += 2;
                bool text = t != 0xA5 && t != 0xAD; if (text) p += 5;
                byte[] b;
                if (max == 0xFFFF) b = ReadPlp(m, ref p);
                else { int len = BitConverter.ToUInt16(m, p); p += 2; if (len == 0xFFFF) b = null; else { b = m[p..(p + len)]; p += len; } }
                if (b == null) return DBNull.Value;
                return !text ? b : t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0x63: case 0x23: case 0x22: // NTEXT TEXT IMAGE
            {
                p += 4; if (t != 0x22) p += 5;
                int tn = m[p++]; p += tn * 2; // table name parts not sent for params (count)
                int len = BitConverter.ToInt32(m, p); p += 4; if (len < 0) return DBNull.Value;
                var b = m[p..(p + len)]; p += len;
                return t == 0x22 ? b : t == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0xF3: // table-valued: its rows reach MariaDB joined by commas, columns by ':'
            {
                for (int i = 0; i < 3; i++) p += 1 + m[p] * 2; // database, schema, type name
                int cols = BitConverter.ToUInt16(m, p); p += 2;
                var types = new List<byte[]>();
                for (int c = 0; c < (cols == 0xFFFF ? 0 : cols); c++)
                {
                    p += 6; int start = p, k = m[p];
                    p += k is 0x6A or 0x6C ? 4 : k is 0xE7 or 0xA7 or 0xEF or 0xAF ? 8 : k is 0xA5 or 0xAD ? 3
                        : k is 0x26 or 0x68 or 0x6D or 0x6F or 0x6E or 0x2A or 0x29 or 0x2B ? 2 : 1;
                    types.Add(m[start..p]); p += 1 + m[p] * 2; // column name
                }
                while (m[p] == 0x10 || m[p] == 0x11) { int n = BitConverter.ToUInt16(m, p + 1); p += 3 + n * (m[p] == 0x10 ? 3 : 2); }
                p++; // end of metadata
                var rows = new List<string>();
                while (m[p++] == 0x01)
                {
                    var row = new List<string>();
                    foreach (var ti in types)
                    {
                        var buf = ti.Concat(m[p..]).ToArray(); int q = 0;
                        row.Add(Convert.ToString(ReadParam(buf, ref q), System.Globalization.CultureInfo.InvariantCulture)); p += q - ti.Length;
                    }
                    rows.Add(string.Join(":", row));
                }
                return string.Join(",", rows);
            }
            default: throw new NotSupportedException($"parameter type 0x{t:X2}");
        }
    }

    static byte[] ReadPlp(byte[] m, ref int p)
    {
        ulong total = BitConverter.ToUInt64(m, p); p += 8;
        if (total == ulong.MaxValue) return null;
        var b = new MemoryStream();
        while (true) { int cl = BitConverter.ToInt32(m, p); p += 4; if (cl == 0) break; b.Write(m, p, cl); p += cl; }
        return b.ToArray();
    }

    static object FixedVal(int t, byte[] m, int p, int len) => t switch
    {
        0x26 => len switch { 1 => (object)m[p], 2 => BitConverter.ToInt16(m, p), 4 => BitConverter.ToInt32(m, p), _ => BitConverter.ToInt64(m, p) },
        0x68 => m[p] != 0,
        0x6D or 0x3B => len == 4 ? BitConverter.ToSingle(m, p) : BitConverter.ToDouble(m, p),
        0x24 => new Guid(m.AsSpan(p, 16)),
        0x6E => len == 4 ? BitConverter.ToInt32(m, p) / 10000m : ((long)BitConverter.ToInt32(m, p) << 32 | BitConverter.ToUInt32(m, p + 4)) / 10000m,
        _ => len == 4
            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, p)).AddMinutes(BitConverter.ToUInt16(m, p + 2))
            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, p)).AddTicks((long)Math.Round(BitConverter.ToUInt32(m, p + 4) * (10000000.0 / 300))),
    };

    // ---- execution and results ----
    void Exec(string sql, List<object> vals, MemoryStream o, byte doneTok)
    {
        long safe = o.Length, total = 0;
        try
        {
            using var cmd = new MySqlCommand(sql, db, tx);
            foreach (var v in vals) cmd.Parameters.Add(new MySqlParameter { Value = v ?? DBNull.Value });
            using var r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount == 0) continue;
                var cols = WriteMeta(r, o); long n = 0;
                safe = o.Length;
                while (r.Read())
                {
                    o.WriteByte(0xD1);
                    for (int i = 0; i < cols.Length; i++) WriteVal(o, cols[i], r.IsDBNull(i) ? null : r.GetValue(i));
                    n++; safe = o.Length;
                }
                Done(o, doneTok == 0xFE ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, n); safe = o.Length;
            } while (r.NextResult());
            total = r.RecordsAffected;
        }
        catch (Exception e)
        {
            o.SetLength(safe);
            if (e is not MySqlException) Console.WriteLine("error: " + e);
            // Every MariaDB error reaches the client as number 50000, severity 16, so a check for
            // a SQL Server error number such as 2627 (duplicate key) sees 50000 instead.
            Error(o, e.Message);
            if (e is MySqlException me && me.SqlState != "45000" && tx != null && (me.ErrorCode == MySqlErrorCode.LockDeadlock)) tx = null;
            Done(o, doneTok, 2, 0, 0);
            return;
        }
        // An RPC always ends with return status 0 and no output parameter values, where SQL Server
        // returns the procedure's return code and its output parameters.
        if (doneTok == 0xFE) { o.WriteByte(0x79); U32(o, 0); }
        Done(o, doneTok, total > 0 ? 0x10 : 0, 0xC1, Math.Max(0, total));
    }

    // column kinds: 0 int1,1 int2,2 int4,3 int8,4 bit,5 string,6 datetime2,7 guid,8 decimal,9 float,10 binary,11 time
    int[] WriteMeta(MySqlDataReader r, MemoryStream o)
    {
        var schema = r.GetColumnSchema();
        int n = r.FieldCount; var kinds = new int[n];
        o.WriteByte(0x81); U16(o, n);
        for (int i = 0; i < n; i++)
        {
            var ft = r.GetFieldType(i);
            // Column types follow the CLR type MariaDB returns, not the declared type: any other
            // type, TimeSpan and DateTimeOffset included, becomes nvarchar(max), dates
            // datetime2(7), single and double float, decimals precision 38; SQL Server reports
            // each column's own type and size.
            int k = ft == typeof(byte) ? 0 : ft == typeof(short) || ft == typeof(sbyte) ? 1 : ft == typeof(int) || ft == typeof(ushort) ? 2
                : ft == typeof(long) || ft == typeof(uint) || ft == typeof(ulong) ? 3 : ft == typeof(bool) ? 4 : ft == typeof(DateTime) ? 6
                : ft == typeof(Guid) ? 7 : ft == typeof(decimal) ? 8 : ft == typeof(double) || ft == typeof(float) ? 9
                : ft == typeof(byte[]) ? 10 : 5;
            kinds[i] = k;
            U32(o, 0); U16(o, 0x0009);
            switch (k)
            {
                case 0: case 1: case 2: case 3: o.WriteByte(0x26); o.WriteByte((byte)(k == 0 ? 1 : k == 1 ? 2 : k == 2 ? 4 : 8)); break;
                case 4: o.WriteByte(0x68); o.WriteByte(1); break;
                case 5: o.WriteByte(0xE7); U16(o, 0xFFFF); o.Write(Coll); break;
                case 6: o.WriteByte(0x2A); o.WriteByte(7); break;
                case 7: o.WriteByte(0x24); o.WriteByte(16); break;
                case 8: o.WriteByte(0x6A); o.WriteByte(17); o.WriteByte(38); o.WriteByte((byte)Math.Min(38, schema[i].NumericScale ?? 0)); break;
                case 9: o.WriteByte(0x6D); o.WriteByte(8); break;
                case 10: o.WriteByte(0xA5); U16(o, 0xFFFF); break;
            }
            var cn = r.GetName(i); if (cn.Length > 128) cn = cn[..128];
            BStr(o, cn);
            if (k == 8) kinds[i] = 100 + Math.Min(38, schema[i].NumericScale ?? 0);
        }
        return kinds;
    }

    static void WritePlp(Stream o, byte[] b)
    {
        if (b == null) { U64(o, -1); return; }
        U64(o, b.Length); if (b.Length > 0) { U32(o, b.Length); o.Write(b); } U32(o, 0);
    }

    static void WriteVal(Stream o, int k, object v)
    {
        if (k >= 100)
        {
            if (v == null) { o.WriteByte(0); return; }
            int scale = k - 100; var d = Convert.ToDecimal(v);
            var bi = (BigInteger)Math.Abs(d); var frac = Math.Abs(d) - Math.Truncate(Math.Abs(d));
            bi = bi * BigInteger.Pow(10, scale) + (BigInteger)Math.Round(frac * (decimal)Math.Pow(10, scale));
            var mag = new byte[16]; var bb = bi.ToByteArray(); Array.Copy(bb, mag, Math.Min(16, bb.Length));
            o.WriteByte(17); o.WriteByte((byte)(d < 0 ? 0 : 1)); o.Write(mag); return;
        }
        switch (k)
        {
            case 5: WritePlp(o, v == null ? null : Encoding.Unicode.GetBytes(v is DateTimeOffset or TimeSpan ? v.ToString() : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))); return;
            case 10: WritePlp(o, (byte[])v); return;
        }
        if (v == null) { o.WriteByte(0); return; }
        switch (k)
        {
            case 0: o.WriteByte(1); o.WriteByte(Convert.ToByte(v)); break;
            case 1: o.WriteByte(2); U16(o, Convert.ToInt16(v)); break;
            case 2: o.WriteByte(4); U32(o, Convert.ToInt32(v)); break;
            case 3: o.WriteByte(8); U64(o, Convert.ToInt64(v)); break;
            case 4: o.WriteByte(1); o.WriteByte((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
            case 6:
            {
                var dt = (DateTime)v; o.WriteByte(8);
                long t = dt.TimeOfDay.Ticks; for (int i = 0; i < 5; i++) o.WriteByte((byte)(t >> (8 * i)));
                int days = (int)(dt.Date.Ticks / TimeSpan.TicksPerDay); for (int i = 0; i < 3; i++) o.WriteByte((byte)(days >> (8 * i)));
                break;
            }
            case 7: o.WriteByte(16); o.Write(((Guid)v).ToByteArray()); break;
            case 9: o.WriteByte(8); o.Write(BitConverter.GetBytes(Convert.ToDouble(v))); break;
        }
    }
}

// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// The TDS 7.4 server side as Mono's managed System.Data.SqlClient uses it: PRELOGIN (no
// encryption), LOGIN7, SQL batch, RPC (sp_executesql and procedure calls), transaction-manager
// requests and attention; results as COLMETADATA/ROW/DONE* tokens, failures as ERROR tokens.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

// Builds one tabular response; every DONE* is written with DONE_MORE, cleared on the last one.
sealed class TokenWriter : ISink
{
    readonly MemoryStream ms = new(); readonly BinaryWriter b;
    int lastDone = -1; byte lastToken; public bool Error; public long TxId;
    public List<string> Errors = new();
    public TokenWriter() { b = new BinaryWriter(ms, Encoding.Unicode); }
    public bool Empty => ms.Length == 0;
    public bool EndsWithDone => lastDone >= 0 && lastDone + 13 == ms.Length && lastToken == 0xFD;

    void BVar(string s) { s ??= ""; b.Write((byte)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVar(string s) { b.Write((ushort)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    public void EnvChange(byte type, string nv, string ov)
    {
        b.Write((byte)0xE3); b.Write((ushort)(3 + 2 * ((nv ?? "").Length + (ov ?? "").Length))); b.Write(type); BVar(nv); BVar(ov);
    }
    void EnvBytes(byte type, byte[] nv, byte[] ov)
    {
        b.Write((byte)0xE3); b.Write((ushort)(3 + nv.Length + ov.Length)); b.Write(type);
        b.Write((byte)nv.Length); b.Write(nv); b.Write((byte)ov.Length); b.Write(ov);
    }
    public void LoginAck(string db, int packetSize)
    {
        EnvChange(1, db, "master");
        EnvBytes(7, Collation, Array.Empty<byte>());
        EnvChange(2, "us_english", "");
        const string prog = "Microsoft SQL Server";
        b.Write((byte)0xAD); b.Write((ushort)(1 + 4 + 1 + 2 * prog.Length + 4));
        b.Write((byte)1); b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVar(prog); b.Write(new byte[] { 12, 0, 0x07, 0xD0 });
        EnvChange(4, packetSize.ToString(), packetSize.ToString());
        Done(false, false, "", 0);
    }

    public void Done(byte token, ushort status, ushort cmd, long count)
    {
        lastDone = (int)ms.Position; lastToken = token;
        b.Write(token); b.Write((ushort)(status | 1)); b.Write(cmd); b.Write(count);
    }
    public void Done(bool inProc, bool count, string verb, long rows)
    {
        ushort cmd = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        Done(inProc ? (byte)0xFF : (byte)0xFD, (ushort)(count ? 0x10 : 0), cmd, count ? rows : 0);
    }
    public void ProcEnd(int status, List<(int ord, string name, Val v)> outs)
    {
        b.Write((byte)0x79); b.Write(status);
        foreach (var (ord, name, v) in outs ?? new())
        {
            var val = Conv.To(v.V, v.T ?? "nvarchar"); var m = Meta(v.T ?? "nvarchar", new[] { val });
            b.Write((byte)0xAC); b.Write((ushort)ord); BVar(name); b.Write((byte)1); b.Write(0); b.Write((ushort)0x0009);
            TypeInfo(m); Value(m, val);
        }
        Done(0xFE, (ushort)(Error ? 2 : 0), 0xE0, 0);
    }
    public void TranChange(int kind)
    {
        var d = BitConverter.GetBytes(TxId);
        if (kind == 8) EnvBytes(8, d, Array.Empty<byte>()); else EnvBytes((byte)kind, Array.Empty<byte>(), d);
    }
    public void Fail(int number, string msg, bool inProc)
    {
        Error = true; Errors.Add(msg);
        const string server = "localhost";
        b.Write((byte)0xAA); b.Write((ushort)(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 4));
        b.Write(number); b.Write((byte)1); b.Write((byte)16); UsVar(msg); BVar(server); BVar(""); b.Write(1);
        Done(inProc ? (byte)0xFF : (byte)0xFD, 2, 0, 0);
    }
    public void Attention() => Done(0xFD, 0x20, 0, 0);

    public byte[] Finish()
    {
        var a = ms.ToArray();
        if (lastDone >= 0) a[lastDone + 1] &= 0xFE;
        return a;
    }

    // ---- result sets ----
    public void Rows(ResultSet rs)
    {
        var info = rs.Cols.Select((c, i) => Meta(c.Type, rs.Rows.Select(r => r[i]))).ToList();
        b.Write((byte)0x81); b.Write((ushort)rs.Cols.Count);
        for (int i = 0; i < rs.Cols.Count; i++)
        {
            var m = info[i];
            b.Write(0); b.Write((ushort)0x0009); TypeInfo(m);
            BVar(rs.Cols[i].Name);
        }
        foreach (var row in rs.Rows)
        {
            b.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++) Value(info[i], row[i]);
        }
    }

    void TypeInfo(M m)
    {
        b.Write(m.type);
        switch (m.type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: b.Write(m.len); break;
            case 0x6A: b.Write((byte)17); b.Write(m.prec); b.Write(m.scale); break;
            case 0x29: b.Write((byte)7); break;
            case 0xE7: b.Write(m.plp ? (ushort)0xFFFF : (ushort)8000); b.Write(Collation); break;
            case 0xA5: b.Write(m.plp ? (ushort)0xFFFF : (ushort)8000); break;
        }
    }

    sealed class M { public byte type, len, prec, scale; public bool plp; }
    static M Meta(string t, IEnumerable<object> values)
    {
        var m = new M();
        switch (Translator.Base(t))
        {
            case "int": m.type = 0x26; m.len = 4; break;
            case "bigint": m.type = 0x26; m.len = 8; break;
            case "smallint": m.type = 0x26; m.len = 2; break;
            case "tinyint": m.type = 0x26; m.len = 1; break;
            case "bit": m.type = 0x68; m.len = 1; break;
            case "float": case "real": m.type = 0x6D; m.len = 8; break;
            case "decimal": case "numeric": case "money": case "smallmoney":
                var p = t.Split('(', ',', ')'); m.type = 0x6A; m.prec = 38;
                m.scale = Translator.Base(t).Contains("money") ? (byte)4 : p.Length > 2 && byte.TryParse(p[2], out var sc) ? sc : (byte)0; break;
            case "datetime": case "smalldatetime": case "datetime2": case "date": case "datetimeoffset": m.type = 0x6F; m.len = 8; break;
            case "time": m.type = 0x29; break;
            case "uniqueidentifier": m.type = 0x24; m.len = 16; break;
            case "varbinary": case "binary": case "image": m.type = 0xA5; m.plp = values.Any(v => v is byte[] x && x.Length > 8000); break;
            default: m.type = 0xE7; m.plp = values.Any(v => v is string s && s.Length > 4000); break;
        }
        return m;
    }

    void Value(M m, object v)
    {
        switch (m.type)
        {
            case 0x26:
                if (v == null) { b.Write((byte)0); break; }
                b.Write(m.len);
                switch (m.len) { case 1: b.Write(Convert.ToByte(v)); break; case 2: b.Write(Convert.ToInt16(v)); break; case 4: b.Write(Convert.ToInt32(v)); break; default: b.Write(Convert.ToInt64(v)); break; }
                break;
            case 0x68: if (v == null) b.Write((byte)0); else { b.Write((byte)1); b.Write((bool)v ? (byte)1 : (byte)0); } break;
            case 0x6D: if (v == null) b.Write((byte)0); else { b.Write((byte)8); b.Write(Convert.ToDouble(v)); } break;
            case 0x6A:
                if (v == null) { b.Write((byte)0); break; }
                var dv = Math.Round(Convert.ToDecimal(v), m.scale);
                var mag = new BigInteger(Math.Abs(dv) * (decimal)Math.Pow(10, m.scale));
                var bytes = new byte[16]; mag.ToByteArray(true).CopyTo(bytes, 0);
                b.Write((byte)17); b.Write(dv < 0 ? (byte)0 : (byte)1); b.Write(bytes); break;
            case 0x6F:
                if (v == null) { b.Write((byte)0); break; }
                var d = (DateTime)v; var days = (d.Date - Dates.Base).Days;
                b.Write((byte)8); b.Write(days); b.Write((uint)Math.Round((d - d.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond)); break;
            case 0x29:
                if (v == null) { b.Write((byte)0); break; }
                var tk = ((TimeSpan)v).Ticks; b.Write((byte)5); for (int i = 0; i < 5; i++) b.Write((byte)(tk >> (8 * i))); break;
            case 0x24: if (v == null) b.Write((byte)0); else { b.Write((byte)16); b.Write(((Guid)v).ToByteArray()); } break;
            default:
                byte[] data = v == null ? null : v is byte[] bb ? bb : Encoding.Unicode.GetBytes((string)v);
                if (m.plp)
                {
                    if (data == null) { b.Write(ulong.MaxValue); break; }
                    b.Write((ulong)data.Length); if (data.Length > 0) { b.Write((uint)data.Length); b.Write(data); } b.Write(0u);
                }
                else if (data == null) b.Write((ushort)0xFFFF);
                else { b.Write((ushort)data.Length); b.Write(data); }
                break;
        }
    }
}

sealed class TdsSession
{
    readonly NetworkStream s; int packetSize = 4096; Engine eng; long txCounter;
    readonly Dictionary<long, string> prepared = new(); long handles;
    public TdsSession(TcpClient c) { s = c.GetStream(); c.NoDelay = true; }

    public void Run()
    {
        try
        {
            while (true)
            {
                var msg = Read(out byte type, out byte status);
                if (msg == null) return;
                if ((status & 0x08) != 0 && eng != null && eng.InTx) { try { eng.Rollback(new TokenWriter()); } catch { } }
                switch (type)
                {
                    case 0x12: Send(PreLogin()); break;
                    case 0x10: Login(msg); break;
                    case 0x06: { var w = new TokenWriter(); w.Attention(); Send(w.Finish()); break; }
                    case 0x01: Request(msg, (w, r) => Batch(w, r)); break;
                    case 0x03: Request(msg, (w, r) => Rpc(w, r)); break;
                    case 0x0E: Request(msg, (w, r) => Tm(w, r)); break;
                    default: return;
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine("session error: " + e); }
        finally { eng?.Dispose(); s.Dispose(); }
    }

    byte[] Read(out byte type, out byte status)
    {
        var body = new MemoryStream(); var h = new byte[8]; type = 0; status = 0;
        while (true)
        {
            if (!Fill(h)) return null;
            type = h[0]; status = h[1]; int len = (h[2] << 8) | h[3];
            var p = new byte[len - 8]; if (!Fill(p)) return null;
            body.Write(p);
            if ((status & 1) != 0) return body.ToArray();
        }
    }
    bool Fill(byte[] a)
    {
        for (int o = 0; o < a.Length;) { int n = s.Read(a, o, a.Length - o); if (n <= 0) return false; o += n; }
        return true;
    }
    void Send(byte[] payload)
    {
        int max = packetSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - off); bool last = off + n >= payload.Length;
            var pk = new byte[n + 8];
            pk[0] = 4; pk[1] = (byte)(last ? 1 : 0); pk[2] = (byte)((n + 8) >> 8); pk[3] = (byte)(n + 8); pk[6] = id++;
            Array.Copy(payload, off, pk, 8, n); s.Write(pk); off += n;
        } while (off < payload.Length);
        s.Flush();
    }

    static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS; then the data.
        var opts = new (byte tok, byte[] data)[] { (0, new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        var ms = new MemoryStream(); int off = opts.Length * 5 + 1;
        foreach (var (tok, data) in opts) { ms.WriteByte(tok); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte(0); ms.WriteByte((byte)data.Length); off += data.Length; }
        ms.WriteByte(0xFF);
        foreach (var (_, data) in opts) ms.Write(data);
        return ms.ToArray();
    }

    void Login(byte[] m)
    {
        int ps = BitConverter.ToInt32(m, 8);
        packetSize = ps is >= 512 and <= 32767 ? ps : 4096;
        int dbOff = BitConverter.ToUInt16(m, 68), dbLen = BitConverter.ToUInt16(m, 70);
        string db = dbLen > 0 ? Encoding.Unicode.GetString(m, dbOff, dbLen * 2) : "ThreeDLab";
        var w = new TokenWriter();
        eng = new Engine();
        w.LoginAck(db, packetSize);
        Send(w.Finish());
    }

    void Request(byte[] msg, Action<TokenWriter, BinaryReader> handler)
    {
        var w = new TokenWriter { TxId = txCounter };
        var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
        int hdr = msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0;
        if (hdr >= 4 && hdr <= msg.Length) r.BaseStream.Position = hdr; // ALL_HEADERS
        handler(w, r);
        Send(w.Finish());
    }

    static void Guard(TokenWriter w, bool inProc, Action a)
    {
        try { a(); }
        catch (SqlError e) { w.Fail(e.Number, e.Message, inProc); }
        catch (SqliteException e) { w.Fail(Number(e), Clean(e.Message), inProc); }
        catch (Exception e) when (e is not IOException) { w.Fail(50000, e.Message, inProc); Console.Error.WriteLine(e); }
    }
    static int Number(SqliteException e)
    {
        string m = e.Message;
        if (m.Contains("Conversion failed")) return 241;
        return e.SqliteExtendedErrorCode switch { 2067 or 1555 => 2627, 1299 => 515, 787 => 547, _ => m.Contains("no such") ? 208 : m.Contains("syntax") ? 102 : 50000 };
    }
    static string Clean(string m)
    {
        var x = System.Text.RegularExpressions.Regex.Match(m, @"^SQLite Error \d+: '(.*)'\.?$", System.Text.RegularExpressions.RegexOptions.Singleline);
        return x.Success ? x.Groups[1].Value : m;
    }

    void Batch(TokenWriter w, BinaryReader r)
    {
        string sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
        Tx(w); Guard(w, false, () => eng.Batch(sql, null, w, false));
        if (!w.EndsWithDone && !w.Error) w.Done(0xFD, 0, 0, 0);
    }

    void Tx(TokenWriter w) { if (!eng.InTx) w.TxId = ++txCounter; else w.TxId = txCounter; }

    void Tm(TokenWriter w, BinaryReader r)
    {
        ushort req = r.ReadUInt16();
        Guard(w, false, () =>
        {
            switch (req)
            {
                case 5: Tx(w); eng.Begin(w); break;
                case 7: w.TxId = txCounter; eng.Commit(w); if (Flags(r)) { Tx(w); eng.Begin(w); } break;
                case 8: w.TxId = txCounter; eng.Rollback(w); if (Flags(r)) { Tx(w); eng.Begin(w); } break;
            }
        });
        w.Done(0xFD, 0, 0, 0);
    }
    static bool Flags(BinaryReader r)
    {
        try { int n = r.ReadByte(); r.ReadBytes(n * 2); return (r.ReadByte() & 1) != 0; } catch (EndOfStreamException) { return false; }
    }

    void Rpc(TokenWriter w, BinaryReader r)
    {
        Tx(w);
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            ushort nl = r.ReadUInt16(); string name; int procId = 0;
            if (nl == 0xFFFF) { procId = r.ReadUInt16(); name = ""; } else name = Encoding.Unicode.GetString(r.ReadBytes(nl * 2));
            r.ReadUInt16(); // option flags
            var args = new List<(string name, Val v)>(); var outs = new List<int>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                if (msgByte(r) is 0x80 or 0xFF) { r.ReadByte(); break; }
                int pl = r.ReadByte(); string pn = Encoding.Unicode.GetString(r.ReadBytes(pl * 2));
                if ((r.ReadByte() & 1) != 0) outs.Add(args.Count);
                try { args.Add((pn, ReadValue(r))); }
                catch (SqlError e) { w.Fail(e.Number, e.Message, false); return; }
            }
            if (procId == 0) procId = name.ToLowerInvariant().Split('.')[^1].Trim('[', ']') switch { "sp_executesql" => 10, "sp_prepare" => 11, "sp_execute" => 12, "sp_prepexec" => 13, "sp_unprepare" => 15, _ => 0 };
            Guard(w, true, () =>
            {
                Dictionary<string, Val> Named(int skip) => args.Skip(skip).Where(a => a.name.Length > 0).ToDictionary(a => a.name.ToLowerInvariant(), a => a.v);
                Dictionary<string, Val> vars = null; int status = 0;
                switch (procId)
                {
                    case 0: (status, vars) = eng.CallProc(name, args, w); break;
                    case 10: eng.Batch(Conv.Str(args[0].v.V), vars = Named(2), w, true); break;
                    case 11: case 13:
                        prepared[++handles] = Conv.Str(args[2].v.V); args[0].v.V = handles; args[0].v.T = "int";
                        if (procId == 13) eng.Batch(prepared[handles], vars = Named(3), w, true);
                        break;
                    case 12:
                        if (!prepared.TryGetValue(Convert.ToInt64(args[0].v.V), out var sql)) throw new SqlError(8179, "Could not find prepared statement with handle " + args[0].v.V + ".");
                        eng.Batch(sql, vars = Named(1), w, true); break;
                    case 15: prepared.Remove(Convert.ToInt64(args[0].v.V)); break;
                    default: throw new SqlError(2812, $"Unsupported system procedure id {procId}.");
                }
                w.ProcEnd(status, outs.Select(i => (i, args[i].name, vars != null && args[i].name.Length > 0 && vars.TryGetValue(args[i].name.ToLowerInvariant(), out var v) ? v : args[i].v)).ToList());
            });
            if (w.Error) { w.Done(0xFE, 2, 0xE0, 0); break; }
        }
    }
    static int msgByte(BinaryReader r) { var st = r.BaseStream; int v = st.ReadByte(); st.Position--; return v; }

    // One RPC parameter value (TYPE_INFO + data) -> storage value and T-SQL type.
    static Val ReadValue(BinaryReader r)
    {
        byte t = r.ReadByte();
        int fixedLen = t switch { 0x1F => 0, 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3A or 0x3B or 0x7A => 4, 0x3C or 0x3D or 0x3E or 0x7F => 8, _ => -1 };
        if (fixedLen >= 0) return Decode(t, fixedLen == 0 ? null : r.ReadBytes(fixedLen), 0);
        switch (t)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                { r.ReadByte(); int n = r.ReadByte(); return Decode(t, n == 0 ? null : r.ReadBytes(n), 0); }
            case 0x6A: case 0x6C:
                { r.ReadByte(); r.ReadByte(); byte scale = r.ReadByte(); int n = r.ReadByte(); return Decode(t, n == 0 ? null : r.ReadBytes(n), scale); }
            case 0x28: { int n = r.ReadByte(); return Decode(t, n == 0 ? null : r.ReadBytes(n), 0); }
            case 0x29: case 0x2A: case 0x2B: { byte scale = r.ReadByte(); int n = r.ReadByte(); return Decode(t, n == 0 ? null : r.ReadBytes(n), scale); }
            case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
                {
                    ushort max = r.ReadUInt16(); if (t is 0xA7 or 0xAF or 0xE7 or 0xEF) r.ReadBytes(5);
                    byte[] data;
                    if (max == 0xFFFF) data = Plp(r);
                    else { ushort n = r.ReadUInt16(); data = n == 0xFFFF ? null : r.ReadBytes(n); }
                    return Decode(t, data, 0);
                }
            case 0x22: case 0x23: case 0x63:
                {
                    r.ReadInt32(); if (t != 0x22) r.ReadBytes(5);
                    int n = r.ReadInt32(); return Decode(t, n < 0 ? null : r.ReadBytes(n), 0);
                }
            case 0x62:
                {
                    r.ReadInt32(); int n = r.ReadInt32(); if (n == 0) return new Val(null, null);
                    byte bt = r.ReadByte(); var props = r.ReadBytes(r.ReadByte());
                    byte sc = bt is 0x6A or 0x6C ? props[1] : bt is 0x29 or 0x2A or 0x2B ? props[0] : (byte)0;
                    return Decode(bt, r.ReadBytes(n - 2 - props.Length), sc);
                }
            case 0xF1: { if (r.ReadByte() != 0) { r.ReadBytes(r.ReadByte() * 2); r.ReadBytes(r.ReadByte() * 2); r.ReadBytes(r.ReadUInt16() * 2); } return Decode(0xE7, Plp(r), 0); }
        }
        throw new SqlError(8009, $"Unsupported parameter type 0x{t:X2}.");
    }
    static byte[] Plp(BinaryReader r)
    {
        ulong total = r.ReadUInt64(); if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)n));
        return ms.ToArray();
    }
    static Val Decode(byte t, byte[] d, byte scale)
    {
        string type = t switch
        {
            0x30 => "tinyint", 0x34 => "smallint", 0x38 => "int", 0x7F => "bigint", 0x26 => d?.Length == 8 ? "bigint" : "int",
            0x32 or 0x68 => "bit", 0x3B or 0x3E or 0x6D => "float", 0x3C or 0x7A or 0x6E => "money", 0x6A or 0x6C => $"decimal(38,{scale})",
            0x3A or 0x3D or 0x6F or 0x2A or 0x2B => "datetime", 0x28 => "date", 0x29 => "time", 0x24 => "uniqueidentifier",
            0xA5 or 0xAD or 0x22 => "varbinary", _ => "nvarchar"
        };
        if (d == null) return new Val(null, type);
        object v;
        switch (t)
        {
            case 0x30: v = (long)d[0]; break;
            case 0x32: case 0x68: v = d[0] != 0 ? 1L : 0L; break;
            case 0x34: case 0x38: case 0x7F: case 0x26:
                v = d.Length switch { 1 => (long)d[0], 2 => (long)BitConverter.ToInt16(d), 4 => (long)BitConverter.ToInt32(d), _ => BitConverter.ToInt64(d) }; break;
            case 0x3B: case 0x3E: case 0x6D: v = d.Length == 4 ? BitConverter.ToSingle(d) : BitConverter.ToDouble(d); break;
            case 0x3C: case 0x7A: case 0x6E:
                v = (d.Length == 4 ? BitConverter.ToInt32(d) : ((long)BitConverter.ToInt32(d, 0) << 32 | BitConverter.ToUInt32(d, 4))) / 10000.0; break;
            case 0x6A: case 0x6C: v = (double)new BigInteger(d.AsSpan(1), true) / Math.Pow(10, scale) * (d[0] == 1 ? 1 : -1); break;
            case 0x3A: v = Dates.ToDays(Dates.Base.AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2))); break;
            case 0x3D: case 0x6F:
                if (d.Length == 4) goto case 0x3A;
                v = Dates.ToDays(Dates.Base.AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0))); break;
            case 0x28: v = Dates.ToDays(DateTime.MinValue.AddDays(d[0] | d[1] << 8 | d[2] << 16)); break;
            case 0x29: v = Conv.ToSqlite(new TimeSpan(TimeTicks(d, d.Length, scale))); break;
            case 0x2A: case 0x2B:
                {
                    int tl = d.Length - 3 - (t == 0x2B ? 2 : 0);
                    var dt = DateTime.MinValue.AddDays(d[tl] | d[tl + 1] << 8 | d[tl + 2] << 16).AddTicks(TimeTicks(d, tl, scale));
                    if (t == 0x2B) dt = dt.AddMinutes(BitConverter.ToInt16(d, tl + 3));
                    v = Dates.ToDays(dt); break;
                }
            case 0x24: v = new Guid(d).ToString().ToUpperInvariant(); break;
            case 0xA5: case 0xAD: case 0x22: v = d; break;
            case 0xA7: case 0xAF: case 0x23: v = Encoding.Latin1.GetString(d); break;
            default: v = Encoding.Unicode.GetString(d); break;
        }
        return new Val(v, type);
    }
    static long TimeTicks(byte[] d, int n, byte scale)
    {
        long x = 0; for (int i = 0; i < n; i++) x |= (long)d[i] << (8 * i);
        for (int i = scale; i < 7; i++) x *= 10;
        return x;
    }
}

// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// The TDS 7.4 server side as Mono's managed System.Data.SqlClient uses it: PRELOGIN (no
// encryption), LOGIN7, SQL batch, RPC (sp_executesql and procedure calls), transaction-manager
// requests (begin, commit, rollback) and attention; results as COLMETADATA/ROW/DONE* tokens,
// failures as ERROR tokens.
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
        // The login answer always reports TDS 7.4, server version 12.0.2000, us_english and
        // SQL_Latin1_General_CP1_CI_AS in the ENVCHANGEs above, where SQL Server reports its own
        // version, language and collation.
        b.Write((byte)1); b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVar(prog); b.Write(new byte[] { 12, 0, 0x07, 0xD0 });
        EnvChange(4, packetSize.ToString(), packetSize.ToString());
        Done(0xFD, 0, 0, 0);
    }

    public void Done(byte token, ushort status, ushort cmd, long count)
    {
        lastDone = (int)ms.Position; lastToken = token;
        b.Write(token); b.Write((ushort)(status | 1)); b.Write(cmd); b.Write(count);
    }
    // DONE / DONEINPROC with the row count.
    public void Done(bool inProc, string verb, long rows)
    {
        ushort cmd = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        Done(inProc ? (byte)0xFF : (byte)0xFD, 0x10, cmd, rows);
    }
    // RETURNSTATUS 0 and DONEPROC.
    public void ProcEnd()
    {
        // The return status is always 0 in this stub, while SQL Server sends the value the
        // procedure returned.
        b.Write((byte)0x79); b.Write(0);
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
            b.Write(0); b.Write((ushort)0x0009); TypeInfo(info[i]);
            BVar(rs.Cols[i].Name);
        }
        foreach (var row in rs.Rows)
        {
            b.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++) Value(info[i], row[i]);
        }
    }

    void TypeInfo(ColumnMeta m)
    {
        b.Write(m.type);
        switch (m.type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: b.Write(m.len); break;
            // Decimals are always described as precision 38 with 17-byte values, while SQL Server
            // sends the column's declared precision and the matching value length.
            case 0x6A: b.Write((byte)17); b.Write((byte)38); b.Write(m.scale); break;
            case 0xE7: b.Write(m.plp ? (ushort)0xFFFF : (ushort)8000); b.Write(Collation); break;
        }
    }

    // int, bit, float, decimal(38,s), datetime, and nvarchar (PLP as nvarchar(max) past 4000 chars).
    sealed class ColumnMeta { public byte type, len, scale; public bool plp; }
    static ColumnMeta Meta(string t, IEnumerable<object> values)
    {
        var m = new ColumnMeta();
        switch (Translator.Base(t))
        {
            case "int": m.type = 0x26; m.len = 4; break;
            case "bit": m.type = 0x68; m.len = 1; break;
            case "float": m.type = 0x6D; m.len = 8; break;
            case "decimal": m.type = 0x6A; m.scale = byte.Parse(t.Split('(', ',', ')')[2]); break;
            case "datetime": m.type = 0x6F; m.len = 8; break;
            default: m.type = 0xE7; m.plp = values.Any(v => v is string s && s.Length > 4000); break;
        }
        return m;
    }

    void Value(ColumnMeta m, object v)
    {
        switch (m.type)
        {
            case 0x26: if (v == null) b.Write((byte)0); else { b.Write((byte)4); b.Write((int)v); } break;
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
            default:
                byte[] data = v == null ? null : Encoding.Unicode.GetBytes((string)v);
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
    readonly NetworkStream stream; int packetSize = 4096; Engine eng; long txCounter;
    public TdsSession(TcpClient c) { stream = c.GetStream(); c.NoDelay = true; }

    public void Run()
    {
        try
        {
            while (true)
            {
                var msg = Read(out byte type, out byte status);
                if (msg == null) return;
                // Reset-connection only rolls back an open transaction here, while SQL Server also
                // resets the rest of the session state.
                if ((status & 0x08) != 0 && eng != null && eng.InTx) { try { eng.Rollback(new TokenWriter()); } catch { } }
                switch (type)
                {
                    case 0x12: Send(PreLogin()); break;
                    case 0x10: Login(msg); break;
                    // Attention is read only after the previous request has been answered, so this
                    // acknowledges it and cancels nothing, unlike SQL Server, which stops the
                    // running request.
                    case 0x06: { var w = new TokenWriter(); w.Attention(); Send(w.Finish()); break; }
                    case 0x01: Request(msg, (w, r) => Batch(w, r)); break;
                    case 0x03: Request(msg, (w, r) => Rpc(w, r)); break;
                    case 0x0E: Request(msg, (w, r) => TransactionManagerRequest(w, r)); break;
                    default: return;
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine("session error: " + e); }
        finally { eng?.Dispose(); stream.Dispose(); }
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
        for (int o = 0; o < a.Length;) { int n = stream.Read(a, o, a.Length - o); if (n <= 0) return false; o += n; }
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
            Array.Copy(payload, off, pk, 8, n); stream.Write(pk); off += n;
        } while (off < payload.Length);
        stream.Flush();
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
        // LOGIN7 is read only for packet size and database name. User name and password are
        // ignored, so any login succeeds, unlike SQL Server. The database name is not checked, and
        // when none is given the stub uses ThreeDLab rather than the login's default database.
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
        catch (SqliteException e) { w.Fail(50000, Clean(e.Message), inProc); }
        catch (Exception e) when (e is not IOException) { w.Fail(50000, e.Message, inProc); Console.Error.WriteLine(e); }
    }
    static string Clean(string m)
    {
        var x = System.Text.RegularExpressions.Regex.Match(m, @"^SQLite Error \d+: '(.*)'\.?$", System.Text.RegularExpressions.RegexOptions.Singleline);
        return x.Success ? x.Groups[1].Value : m;
    }

    void Batch(TokenWriter w, BinaryReader r)
    {
        string sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
        AssignTxId(w); Guard(w, false, () => eng.Batch(sql, null, w, false));
        if (!w.EndsWithDone && !w.Error) w.Done(0xFD, 0, 0, 0);
    }

    void AssignTxId(TokenWriter w) { if (!eng.InTx) w.TxId = ++txCounter; else w.TxId = txCounter; }

    // Transaction-manager request: 5 begin, 7 commit, 8 rollback (SqlConnection.BeginTransaction etc.).
    void TransactionManagerRequest(TokenWriter w, BinaryReader r)
    {
        ushort req = r.ReadUInt16();
        Guard(w, false, () =>
        {
            switch (req)
            {
                case 5: AssignTxId(w); eng.Begin(w); break;
                case 7: w.TxId = txCounter; eng.Commit(w); break;
                case 8: w.TxId = txCounter; eng.Rollback(w); break;
                default: throw new SqlError(50000, $"Unsupported transaction manager request {req}.");
            }
        });
        w.Done(0xFD, 0, 0, 0);
    }

    // One RPC: sp_executesql (sent by id 10: statement, declarations, values) or a stored procedure by name.
    void Rpc(TokenWriter w, BinaryReader r)
    {
        AssignTxId(w);
        ushort nl = r.ReadUInt16(); string name = null; int procId = 0;
        if (nl == 0xFFFF) procId = r.ReadUInt16(); else name = Encoding.Unicode.GetString(r.ReadBytes(nl * 2));
        r.ReadUInt16(); // option flags
        var args = new List<(string name, Val value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            int pl = r.ReadByte(); string pn = Encoding.Unicode.GetString(r.ReadBytes(pl * 2));
            r.ReadByte(); // status flags (no output parameters are used)
            try { args.Add((pn, ReadValue(r))); }
            catch (SqlError e) { w.Fail(e.Number, e.Message, false); return; }
        }
        Guard(w, true, () =>
        {
            // Procedure ids other than 10 (sp_executesql) fail with 2812, while SQL Server runs
            // the other system procedures sent by id.
            if (name != null) eng.CallProc(name, args, w);
            else if (procId == 10) eng.Batch(Conv.Str(args[0].value.Value), args.Skip(2).ToDictionary(a => a.name.ToLowerInvariant(), a => a.value), w, true);
            else throw new SqlError(2812, $"Unsupported system procedure id {procId}.");
            w.ProcEnd();
        });
        if (w.Error) w.Done(0xFE, 2, 0xE0, 0);
    }

    // One RPC parameter value (TYPE_INFO + data) -> storage value and T-SQL type. Mono's SqlClient
    // sends int, bool, DateTime and string values as intn, bitn, datetimen and nvarchar.
    static Val ReadValue(BinaryReader r)
    {
        byte t = r.ReadByte();
        switch (t)
        {
            case 0x26: case 0x68: case 0x6F:
                { r.ReadByte(); int n = r.ReadByte(); return Decode(t, n == 0 ? null : r.ReadBytes(n)); }
            case 0xE7:
                {
                    ushort max = r.ReadUInt16(); r.ReadBytes(5); // collation
                    byte[] data;
                    if (max == 0xFFFF) data = Plp(r);
                    else { ushort n = r.ReadUInt16(); data = n == 0xFFFF ? null : r.ReadBytes(n); }
                    return Decode(t, data);
                }
        }
        // Only intn, bitn, datetimen and nvarchar parameters are read. Other types, such as float
        // or decimal, fail here with 8009, while SQL Server accepts them.
        throw new SqlError(8009, $"Unsupported parameter type 0x{t:X2}.");
    }
    static byte[] Plp(BinaryReader r)
    {
        ulong total = r.ReadUInt64(); if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)n));
        return ms.ToArray();
    }
    static Val Decode(byte t, byte[] d)
    {
        string type = t switch { 0x26 => "int", 0x68 => "bit", 0x6F => "datetime", _ => "nvarchar" };
        if (d == null) return new Val(null, type);
        object v = t switch
        {
            0x26 => d.Length == 8 ? BitConverter.ToInt64(d) : (long)BitConverter.ToInt32(d),
            0x68 => d[0] != 0 ? 1L : 0L,
            0x6F => Dates.ToDays(Dates.Base.AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0))),
            _ => Encoding.Unicode.GetString(d)
        };
        return new Val(v, type);
    }
}

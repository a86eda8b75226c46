// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// Executes T-SQL batches in SQLite: DDL translation (tables, views, procedures, indexes),
// a small statement interpreter (IF, WHILE, BEGIN..END, DECLARE, SET, EXEC, transactions),
// stored procedures kept in the __procs table, and typed result sets.
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class Val { public object V; public string T; public Val(object v, string t) { V = v; T = t; } }

sealed class ColumnOut { public string Name, Type; }
sealed class ResultSet { public List<ColumnOut> Cols = new(); public List<object[]> Rows = new(); }

// What the engine reports; the TDS layer turns these into tokens.
interface ISink
{
    void Rows(ResultSet rs);
    void Done(bool inProc, bool count, string verb, long rows);
    void ProcEnd(int status, List<(int ord, string name, Val v)> outs);
    void TranChange(int kind); // 8 begin, 9 commit, 10 rollback
}

static class Schema
{
    static volatile Dictionary<string, string> cols = new(StringComparer.OrdinalIgnoreCase);
    public static string ColType(string name) => name != null && cols.TryGetValue(name, out var t) ? t : null;

    public static void Load(SqliteConnection db)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in Query(db, "SELECT tbl, col, type FROM __coltypes ORDER BY rowid"))
            if (r[2] is string t && t.Length > 0) map.TryAdd((string)r[1], t);
        foreach (var r in Query(db, "SELECT m.name, p.name, p.type FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite%' AND m.name NOT LIKE '\\_\\_%' ESCAPE '\\'"))
            if (r[2] is string t && t.Length > 0) map.TryAdd((string)r[1], t == "INTEGER" ? "int" : t.ToLowerInvariant());
        cols = map;
    }
    public static List<object[]> Query(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand(); cmd.CommandText = sql;
        using var r = cmd.ExecuteReader(); var rows = new List<object[]>();
        while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); rows.Add(a); }
        return rows;
    }
}

sealed class Engine : IDisposable
{
    public static string DbPath;
    readonly SqliteConnection db;
    public bool InTx;

    sealed class Ctx { public Dictionary<string, Val> Vars; public bool InProc, NoCount, Returned; public int Status; }

    public Engine()
    {
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, DefaultTimeout = 30, Pooling = false }.ToString());
        db.Open(); Functions.Register(db);
        Exec("PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON; CREATE TABLE IF NOT EXISTS __procs(name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT); CREATE TABLE IF NOT EXISTS __coltypes(tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT);");
    }
    public static void Init(string path)
    {
        DbPath = path;
        using var e = new Engine(); e.Exec("PRAGMA journal_mode=WAL"); Schema.Load(e.db);
    }
    public void Dispose() { try { if (InTx) Exec("ROLLBACK"); } catch { } db.Dispose(); }

    void Exec(string sql) { using var c = db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    // ---- transactions ----
    public void Begin(ISink sink) { if (!InTx) { Exec("BEGIN IMMEDIATE"); InTx = true; } sink.TranChange(8); }
    public void Commit(ISink sink) { if (InTx) { InTx = false; Exec("COMMIT"); } sink.TranChange(9); }
    public void Rollback(ISink sink) { if (InTx) { InTx = false; Exec("ROLLBACK"); } sink.TranChange(10); }

    // ---- entry points ----
    public void Batch(string sql, Dictionary<string, Val> vars, ISink sink, bool inProc)
    {
        var c = new Ctx { Vars = vars ?? new(), InProc = inProc };
        Run(Parser.Parse(sql), c, sink);
    }

    public (int status, Dictionary<string, Val> vars) CallProc(string name, List<(string name, Val v)> args, ISink sink)
    {
        name = name.Replace("[", "").Replace("]", ""); name = name.Split('.')[^1];
        var rows = Schema.Query(db, "SELECT params, body FROM __procs WHERE name = '" + name.Replace("'", "''") + "'");
        if (rows.Count == 0) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var c = new Ctx { Vars = new(), InProc = true };
        var decl = ((string)rows[0][0]).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();
        for (int i = 0; i < decl.Count; i++)
        {
            string pn = decl[i][0], pt = decl[i][1], def = decl[i][2];
            var a = args.FirstOrDefault(x => string.Equals(x.name, pn, StringComparison.OrdinalIgnoreCase));
            if (a.v == null && i < args.Count && string.IsNullOrEmpty(args[i].name)) a = args[i];
            object v;
            if (a.v != null) v = a.v.V;
            else if (def.Length > 0) v = Eval(Lexer.Tree(Lexer.Lex(def)), c);
            else throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
            c.Vars[pn.ToLowerInvariant()] = new Val(ToType(v, pt), pt);
        }
        Run(Parser.Parse((string)rows[0][1]), c, sink);
        return (c.Status, c.Vars);
    }

    // Converts a SQLite-side value to the storage form of a declared T-SQL type.
    static object ToType(object v, string t)
    {
        if (v == null || v is DBNull) return null;
        return Translator.Fam(t) switch
        {
            "date" => Dates.ToDayNumber(v) is double d && Translator.Base(t) == "date" ? Math.Floor(d) : Dates.ToDayNumber(v),
            "time" => Conv.Time(v),
            "bit" => Conv.Bit(v),
            "num" => Translator.Base(t) is "float" or "real" or "decimal" or "numeric" or "money" ? (Conv.Num(v) is long l ? (double)l : Conv.Num(v)) : Conv.Num(v) is double x ? (long)Math.Truncate(x) : Conv.Num(v),
            "str" => Conv.Str(v),
            _ => v
        };
    }

    // ---- interpreter ----
    void Run(List<Stmt> stmts, Ctx c, ISink sink)
    {
        foreach (var s in stmts) { if (c.Returned) return; RunOne(s, c, sink); }
    }

    void RunOne(Stmt s, Ctx c, ISink sink)
    {
        switch (s.Kind)
        {
            case "NOOP": return;
            case "BLOCK": Run(s.Body, c, sink); return;
            case "TRAN":
                var w = s.Toks[0].Text;
                if (w == "BEGIN") Begin(sink); else if (w == "COMMIT") Commit(sink); else Rollback(sink);
                return;
            case "IF":
                if (Truth(s.Toks, c)) Run(s.Body, c, sink); else Run(s.Else, c, sink);
                return;
            case "WHILE":
                for (int n = 0; n < 100000 && !c.Returned && Truth(s.Toks, c); n++) Run(s.Body, c, sink);
                return;
        }
        var t = s.Toks; string u = t[0].U;
        switch (u)
        {
            case "SET":
                if (t.Count > 1 && t[1].Kind == K.Param)
                {
                    var nodes = Lexer.Tree(t.GetRange(1, t.Count - 1));
                    if (nodes.Count > 2 && Lexer.IsOp(nodes[1], "=")) Assign(t[1].Text, Eval(nodes.Skip(2).ToList(), c), c);
                }
                else if (t.Count > 2 && t[1].U == "NOCOUNT") c.NoCount = t[2].U == "ON";
                return;
            case "DECLARE":
                foreach (var d in Lexer.Split(Lexer.Tree(t.GetRange(1, t.Count - 1))))
                {
                    if (d.Count < 2 || d[0] is not TokN { T.Kind: K.Param } p) continue;
                    int eq = d.FindIndex(x => Lexer.IsOp(x, "="));
                    string type = Render(eq < 0 ? d.Skip(1).ToList() : d.Skip(1).Take(eq - 1).ToList()).Replace(" ", "");
                    if (type.StartsWith("AS", StringComparison.OrdinalIgnoreCase)) type = type[2..];
                    c.Vars[p.T.Text.ToLowerInvariant()] = new Val(eq < 0 ? null : ToType(Eval(d.Skip(eq + 1).ToList(), c), type), type.ToLowerInvariant());
                }
                return;
            case "EXEC": case "EXECUTE": ExecStmt(t, c, sink); return;
            case "RETURN":
                if (t.Count > 1) c.Status = Convert.ToInt32(Conv.Num(Eval(Lexer.Tree(t.GetRange(1, t.Count - 1)), c)) ?? 0);
                c.Returned = true; return;
            case "RAISERROR": case "THROW":
                {
                    var args = Lexer.Split(Lexer.Tree(t.GetRange(1, t.Count - 1)).SelectMany(n => n is GroupN g ? g.Inner : new List<Node> { n }).ToList());
                    int msgArg = u == "THROW" ? 1 : 0;
                    string msg = args.Count > msgArg ? Conv.Str(Eval(args[msgArg], c)) : "error";
                    throw new SqlError(u == "THROW" && args.Count > 0 ? Convert.ToInt32(Conv.Num(Eval(args[0], c))) : 50000, msg);
                }
            case "PRINT": case "USE": case "GO": return;
            case "CREATE": case "ALTER": case "DROP": case "TRUNCATE": Ddl(s, sink); return;
        }
        RunSql(t, c, sink);
    }

    bool Truth(List<Tok> cond, Ctx c) => Convert.ToInt64(Eval(Lexer.Tree(cond), c, "CASE WHEN ({0}) THEN 1 ELSE 0 END") ?? 0L) != 0;

    void Assign(string name, object v, Ctx c)
    {
        var key = name.ToLowerInvariant();
        var t = c.Vars.TryGetValue(key, out var old) ? old.T : null;
        c.Vars[key] = new Val(t != null ? ToType(v, t) : v, t);
    }

    Translator Tr(Ctx c) => new(Schema.ColType, c.Vars.ToDictionary(kv => kv.Key, kv => kv.Value.T));
    static string Render(List<Node> n) => Translator.Render(n);

    object Eval(List<Node> expr, Ctx c, string wrap = "{0}")
    {
        using var cmd = Cmd("SELECT " + string.Format(wrap, Tr(c).Expr(expr)), c);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    SqliteCommand Cmd(string sql, Ctx c)
    {
        var cmd = db.CreateCommand(); cmd.CommandText = sql;
        foreach (var kv in c.Vars) cmd.Parameters.AddWithValue(kv.Key, Conv.ToSqlite(kv.Value.V));
        return cmd;
    }

    void ExecStmt(List<Tok> t, Ctx c, ISink sink)
    {
        int i = 1; string rc = null;
        if (i + 1 < t.Count && t[i].Kind == K.Param && t[i + 1].Is("=")) { rc = t[i].Text; i += 2; }
        var nameToks = new List<Tok>();
        while (i < t.Count && (t[i].Kind is K.Ident or K.QIdent || t[i].Is("."))) nameToks.Add(t[i++]);
        string name = string.Concat(nameToks.Select(x => x.Text));
        var args = new List<(string, Val)>(); var outs = new List<(int arg, string var)>();
        if (i < t.Count)
            foreach (var a in Lexer.Split(Lexer.Tree(t.GetRange(i, t.Count - i))))
            {
                var e = a.Where(n => !Lexer.IsKw(n, "OUTPUT") && !Lexer.IsKw(n, "OUT")).ToList();
                string pn = null;
                if (e.Count > 2 && e[0] is TokN { T.Kind: K.Param } p && Lexer.IsOp(e[1], "=")) { pn = p.T.Text; e = e.Skip(2).ToList(); }
                if (e.Count < a.Count && e.Count == 1 && e[0] is TokN { T.Kind: K.Param } ov) outs.Add((args.Count, ov.T.Text));
                if (e.Count == 1 && e[0] is TokN { T.Kind: K.Param } v && c.Vars.TryGetValue(v.T.Text.ToLowerInvariant(), out var val)) args.Add((pn, val));
                else if (e.Count == 1 && Lexer.IsKw(e[0], "DEFAULT")) continue;
                else args.Add((pn, new Val(Eval(e, c), Tr(c).TypeOfExpr(e))));
            }
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var vars = args.Skip(2).Where(a => a.Item1 != null).ToDictionary(a => a.Item1.ToLowerInvariant(), a => a.Item2);
            Batch(Conv.Str(args[0].Item2.V), vars, sink, true);
            return;
        }
        var (status, pv) = CallProc(name, args, new ProcSink(sink));
        sink.ProcEnd(status, null);
        if (rc != null) Assign(rc, (long)status, c);
        var decl = pv.Keys.ToList(); // procedure parameters come first, in declaration order
        foreach (var (k, v) in outs)
        {
            string pn = args[k].Item1?.ToLowerInvariant() ?? (k < decl.Count ? decl[k] : null);
            if (pn != null && pv.TryGetValue(pn, out var val)) Assign(v, val.V, c);
        }
    }

    sealed class ProcSink : ISink
    {
        readonly ISink o; public ProcSink(ISink o) { this.o = o; }
        public void Rows(ResultSet rs) => o.Rows(rs);
        public void Done(bool inProc, bool count, string verb, long rows) => o.Done(true, count, verb, rows);
        public void ProcEnd(int status, List<(int, string, Val)> outs) => o.ProcEnd(status, outs);
        public void TranChange(int kind) => o.TranChange(kind);
    }

    // ---- plain statements ----
    void RunSql(List<Tok> toks, Ctx c, ISink sink)
    {
        var nodes = Lexer.Tree(toks);
        // SELECT @a = expr, @b = expr FROM ... assigns from the last row.
        List<string> assign = null;
        if (nodes.Count > 3 && Lexer.IsKw(nodes[0], "SELECT") && nodes[1] is TokN { T.Kind: K.Param } && Lexer.IsOp(nodes[2], "="))
        {
            assign = new(); var outN = new List<Node> { nodes[0] }; bool inList = true; bool atItem = true;
            for (int i = 1; i < nodes.Count; i++)
            {
                if (inList && nodes[i] is TokN tk && tk.T.Kind == K.Ident && tk.T.U is "FROM" or "WHERE" or "GROUP" or "ORDER" or "HAVING" or "UNION") inList = false;
                if (inList && atItem && nodes[i] is TokN { T.Kind: K.Param } p && i + 1 < nodes.Count && Lexer.IsOp(nodes[i + 1], "=")) { assign.Add(p.T.Text); i++; atItem = false; continue; }
                if (inList && Lexer.IsOp(nodes[i], ",")) atItem = true; else atItem = false;
                outN.Add(nodes[i]);
            }
            nodes = outN;
        }
        var tr = Tr(c).Statement(nodes);
        using var cmd = Cmd(tr.Sql, c);
        using var r = cmd.ExecuteReader();
        if (r.FieldCount == 0)
        {
            if (tr.Verb is "INSERT" or "UPDATE" or "DELETE" or "MERGE") sink.Done(c.InProc, !c.NoCount, tr.Verb, r.RecordsAffected);
            return;
        }
        var rs = new ResultSet(); int n = r.FieldCount;
        var decl = new string[n];
        for (int i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i);
        while (r.Read()) { var row = new object[n]; r.GetValues(row); rs.Rows.Add(row); }
        if (assign != null)
        {
            if (rs.Rows.Count > 0) for (int i = 0; i < assign.Count && i < n; i++) Assign(assign[i], rs.Rows[^1][i] is DBNull ? null : rs.Rows[^1][i], c);
            return;
        }
        for (int i = 0; i < n; i++)
        {
            var item = tr.Items != null && i < tr.Items.Count ? tr.Items[i] : null;
            string name = item != null ? item.Name : r.GetName(i);
            string type = ResultType(decl[i], item?.Type, name, rs.Rows, i);
            rs.Cols.Add(new ColumnOut { Name = name, Type = type });
            foreach (var row in rs.Rows) row[i] = Conv.To(row[i], type);
        }
        sink.Rows(rs);
        sink.Done(c.InProc, !c.NoCount, tr.Verb == "SELECT" ? "SELECT" : tr.Verb, rs.Rows.Count);
    }

    // Declared type (through views too) first, then the translator's inferred type, then the values.
    static string ResultType(string decl, string inferred, string name, List<object[]> rows, int i)
    {
        string d = decl?.ToUpperInvariant();
        string t = d is null or "" or "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : d.ToLowerInvariant();
        if (t != null && Translator.Base(t) is "decimal" or "numeric")
            t = inferred != null && Translator.Base(inferred) is "decimal" or "numeric" && inferred.Contains('(') ? inferred : Schema.ColType(name) is string ct && ct.Contains('(') ? ct : "decimal(18,2)";
        if (t == null && d == "INTEGER" && Translator.Fam(inferred) is "str" or "guid") t = "int"; // identity column
        t ??= inferred;
        if (t == null && d == "INTEGER") t = "int";
        if (t == null)
        {
            var v = rows.Select(row => row[i]).FirstOrDefault(x => x is not DBNull);
            t = v switch { long => "int", double => "float", byte[] => "varbinary", string => "nvarchar", _ => "int" };
        }
        if (Translator.Base(t) == "int" && rows.Any(row => row[i] is long l && (l > int.MaxValue || l < int.MinValue))) t = "bigint";
        if (Translator.Base(t) is "decimal" or "numeric" && !t.Contains('(')) t = "decimal(18,2)";
        return t;
    }

    // ---- DDL ----
    void Ddl(Stmt s, ISink sink)
    {
        var t = s.Toks; int i = 1;
        if (t[0].U == "CREATE" && i < t.Count && t[i].U == "OR") i += 2; // CREATE OR ALTER
        string what = t[i].U; i++;
        bool unique = false;
        while (what is "UNIQUE" or "CLUSTERED" or "NONCLUSTERED") { unique |= what == "UNIQUE"; what = t[i++].U; }
        if (t[0].U == "TRUNCATE") { string tb = Name(t, ref i); Exec($"DELETE FROM {Translator.Q(tb)}; DELETE FROM sqlite_sequence WHERE name = '{tb}'"); return; }
        if (t[0].U == "DROP")
        {
            bool ifEx = i + 1 < t.Count && t[i].U == "IF" && t[i + 1].U == "EXISTS"; if (ifEx) i += 2;
            string nm = Name(t, ref i);
            if (what is "PROCEDURE" or "PROC") Exec($"DELETE FROM __procs WHERE name = '{nm}'");
            else { Exec($"DROP {(what == "VIEW" ? "VIEW" : what == "INDEX" ? "INDEX" : "TABLE")} IF EXISTS {Translator.Q(nm)}"); Exec($"DELETE FROM __coltypes WHERE tbl = '{nm}'"); }
            Schema.Load(db); return;
        }
        switch (what)
        {
            case "TABLE":
                if (t[0].U == "ALTER") { AlterTable(t, i); break; }
                CreateTable(t, i); break;
            case "VIEW":
                {
                    string nm = Name(t, ref i);
                    while (i < t.Count && !t[i].Is("AS")) i++;
                    var body = Lexer.Tree(t.GetRange(i + 1, t.Count - i - 1).Where(x => !x.Is(";")).ToList());
                    var tr = new Translator(Schema.ColType, null); var st = tr.Statement(body);
                    Exec($"DROP VIEW IF EXISTS {Translator.Q(nm)}; DELETE FROM __coltypes WHERE tbl = '{nm}'");
                    Exec($"CREATE VIEW {Translator.Q(nm)} AS {st.Sql}");
                    foreach (var it in st.Items ?? new()) if (it.Type != null && it.Name != "") Exec($"INSERT INTO __coltypes VALUES ('{nm}', '{it.Name.Replace("'", "''")}', '{it.Type}')");
                    break;
                }
            case "PROCEDURE": case "PROC":
                {
                    string nm = Name(t, ref i);
                    var ps = new StringBuilder();
                    if (i < t.Count && t[i].Is("(")) i++;
                    while (i < t.Count && t[i].Kind == K.Param)
                    {
                        string pn = t[i++].Text; var type = new StringBuilder(); var def = "";
                        if (i < t.Count && t[i].U == "AS") i++;
                        int depth = 0;
                        while (i < t.Count && (depth > 0 || !(t[i].Is(",") || t[i].Is("=") || t[i].U is "AS" or "OUTPUT" or "OUT" or "READONLY" or "WITH" || t[i].Is(")"))))
                        { if (t[i].Is("(")) depth++; if (t[i].Is(")")) depth--; type.Append(t[i++].Text); }
                        if (i < t.Count && t[i].Is("="))
                        {
                            int st = t[++i].Pos; i++;
                            while (i < t.Count && !(t[i].Is(",") || t[i].U is "AS" or "OUTPUT" or "OUT" || t[i].Is(")"))) i++;
                            def = s.Src.Substring(st, (i < t.Count ? t[i].Pos : s.Src.Length) - st).Trim();
                        }
                        while (i < t.Count && t[i].U is "OUTPUT" or "OUT" or "READONLY") i++;
                        if (i < t.Count && t[i].Is(",")) i++;
                        ps.Append(pn).Append('\t').Append(type.ToString().ToLowerInvariant()).Append('\t').Append(def.Replace('\t', ' ').Replace('\n', ' ')).Append('\n');
                    }
                    if (i < t.Count && t[i].Is(")")) i++;
                    while (i < t.Count && !t[i].Is("AS")) i++;
                    string body = s.Src.Substring(t[i].Pos + 2);
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = "INSERT OR REPLACE INTO __procs VALUES ($n, $p, $b)";
                    cmd.Parameters.AddWithValue("$n", nm); cmd.Parameters.AddWithValue("$p", ps.ToString()); cmd.Parameters.AddWithValue("$b", body);
                    cmd.ExecuteNonQuery();
                    return;
                }
            case "INDEX":
                {
                    string ix = Name(t, ref i); i++; // ON
                    string tb = Name(t, ref i);
                    var cols = new List<string>();
                    if (i < t.Count && t[i].Is("(")) for (i++; i < t.Count && !t[i].Is(")"); i++) if (t[i].Kind is K.Ident or K.QIdent && t[i].U is not ("ASC" or "DESC")) cols.Add(Translator.Q(t[i].Text));
                    Exec($"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Translator.Q(tb + "_" + ix)} ON {Translator.Q(tb)} ({string.Join(", ", cols)})");
                    break;
                }
            default:
                Console.Error.WriteLine("ignored DDL: " + string.Join(" ", t.Take(8).Select(x => x.Text)));
                break;
        }
        Schema.Load(db);
    }

    static string Name(List<Tok> t, ref int i)
    {
        string n = t[i++].Text;
        while (i + 1 < t.Count && t[i].Is(".")) { n = t[i + 1].Text; i += 2; }
        return n;
    }

    void AlterTable(List<Tok> t, int i)
    {
        string tb = Name(t, ref i);
        if (i < t.Count && t[i].U == "ADD" && i + 1 < t.Count && t[i + 1].U is not ("CONSTRAINT" or "PRIMARY" or "FOREIGN" or "UNIQUE" or "CHECK" or "DEFAULT"))
        {
            var defs = Lexer.Split(Lexer.Tree(t.GetRange(i + 1, t.Count - i - 1)));
            foreach (var d in defs)
            {
                var (sql, name, type, _, _) = ColumnDef(d);
                Exec($"ALTER TABLE {Translator.Q(tb)} ADD COLUMN {sql}");
                Exec($"INSERT INTO __coltypes VALUES ('{tb}', '{name}', '{type}')");
            }
            Triggers(tb);
        }
        else Console.Error.WriteLine("ignored DDL: ALTER TABLE " + tb + " " + string.Join(" ", t.Skip(i).Take(6).Select(x => x.Text)));
    }

    void CreateTable(List<Tok> t, int i)
    {
        string tb = Name(t, ref i);
        while (i < t.Count && !t[i].Is("(")) i++;
        var nodes = Lexer.Tree(t.GetRange(i, t.Count - i));
        var defs = Lexer.Split(((GroupN)nodes[0]).Inner);
        var cols = new List<string>(); var cons = new List<string>(); string identity = null; long seed = 1; var types = new List<(string, string)>();
        var pkCols = new List<string>();
        foreach (var d in defs)
        {
            if (d.Count == 0) continue;
            if (d[0] is TokN k && k.T.U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX")
            {
                int j = k.T.U == "CONSTRAINT" ? 2 : 0;
                if (j >= d.Count) continue;
                string kind = d[j] is TokN kk ? kk.T.U : "";
                var grp = d.Skip(j).OfType<GroupN>().FirstOrDefault();
                string colList = grp == null ? "" : string.Join(", ", Lexer.Split(grp.Inner).Select(c => Translator.Q(((NameN)c[0]).Last)));
                if (kind == "PRIMARY") { pkCols = Lexer.Split(grp.Inner).Select(c => ((NameN)c[0]).Last).ToList(); }
                else if (kind == "UNIQUE") cons.Add("UNIQUE (" + colList + ")");
                else if (kind == "FOREIGN")
                {
                    int r = d.FindIndex(x => Lexer.IsKw(x, "REFERENCES"));
                    if (r > 0 && r + 1 < d.Count && d[r + 1] is CallN rc)
                        cons.Add($"FOREIGN KEY ({colList}) REFERENCES {Translator.Q(rc.Fn.Last)} ({string.Join(", ", rc.Args.Select(a => Translator.Q(((NameN)a[0]).Last)))})" + OnActions(d, r));
                }
                continue;
            }
            var (sql, name, type, ident, sd) = ColumnDef(d);
            if (ident) { identity = name; seed = sd; }
            if (sql.Contains(" PRIMARY KEY")) pkCols = new() { name };
            cols.Add(sql); types.Add((name, type));
        }
        // IDENTITY -> INTEGER PRIMARY KEY AUTOINCREMENT; another primary key becomes UNIQUE.
        for (int c = 0; c < cols.Count; c++)
        {
            string nm = types[c].Item1;
            if (nm == identity) cols[c] = Translator.Q(nm) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL";
            else cols[c] = cols[c].Replace(" PRIMARY KEY", "");
        }
        if (pkCols.Count > 0 && !(pkCols.Count == 1 && pkCols[0] == identity))
            cons.Insert(0, (identity != null ? "UNIQUE (" : "PRIMARY KEY (") + string.Join(", ", pkCols.Select(Translator.Q)) + ")");
        Exec($"CREATE TABLE {Translator.Q(tb)} ({string.Join(", ", cols.Concat(cons))})");
        Exec($"DELETE FROM __coltypes WHERE tbl = '{tb}'");
        foreach (var (n, ty) in types) Exec($"INSERT INTO __coltypes VALUES ('{tb}', '{n}', '{ty}')");
        if (identity != null && seed != 1) Exec($"INSERT INTO sqlite_sequence (name, seq) VALUES ('{tb}', {seed - 1})");
        Triggers(tb);
    }

    static string OnActions(List<Node> d, int from)
    {
        var sb = new StringBuilder();
        for (int i = from; i + 2 < d.Count; i++)
            if (Lexer.IsKw(d[i], "ON") && d[i + 1] is TokN a && a.T.U is "DELETE" or "UPDATE")
                sb.Append(" ON " + a.T.U + " " + (d[i + 2] is NameN n ? n.Last.ToUpperInvariant() : ((TokN)d[i + 2]).T.U) switch { "NO" => "NO ACTION", "SET" => "SET NULL", var x => x });
        return sb.ToString();
    }

    // One column definition -> SQLite text, keeping the T-SQL type name as the declared type.
    (string sql, string name, string type, bool identity, long seed) ColumnDef(List<Node> d)
    {
        string name = d[0] is NameN nm ? nm.Last : ((TokN)d[0]).T.Text;
        string type = d.Count > 1 ? d[1] switch { CallN c => c.Fn.Last + "(" + string.Join(",", c.Args.Select(a => Translator.Render(a))) + ")", NameN n => n.Last, TokN k => k.T.Text, _ => "nvarchar" } : "nvarchar";
        type = type.ToLowerInvariant().Replace(" ", "");
        var sb = new StringBuilder(Translator.Q(name) + " " + type.ToUpperInvariant().Replace("(MAX)", ""));
        if (Translator.Fam(type) == "str") sb.Append(" COLLATE NOCASE");
        bool ident = false; long seed = 1;
        for (int i = 2; i < d.Count; i++)
        {
            var n = d[i];
            if (n is CallN ic && ic.U == "IDENTITY") { ident = true; if (ic.Args.Count > 0) seed = long.Parse(Translator.Render(ic.Args[0]).Replace(" ", "")); }
            else if (n is NameN idn && idn.Last.Equals("IDENTITY", StringComparison.OrdinalIgnoreCase)) ident = true;
            else if (Lexer.IsKw(n, "NOT") && i + 1 < d.Count && Lexer.IsKw(d[i + 1], "NULL")) { sb.Append(" NOT NULL"); i++; }
            else if (Lexer.IsKw(n, "PRIMARY")) { sb.Append(" PRIMARY KEY"); i++; }
            else if (Lexer.IsKw(n, "UNIQUE")) sb.Append(" UNIQUE");
            else if (Lexer.IsKw(n, "DEFAULT") && i + 1 < d.Count)
            {
                var e = new List<Node> { d[++i] };
                if (Lexer.IsOp(d[i], "-") && i + 1 < d.Count) e.Add(d[++i]);
                string def = new Translator(Schema.ColType, null).Expr(e);
                string f = Translator.Fam(type);
                if (f == "date" && !def.Contains("ms_")) def = "ms_dt(" + def + ")";
                if (f == "bit" && e[0] is TokN { T.Kind: K.Str }) def = "ms_bit(" + def + ")";
                sb.Append(" DEFAULT (" + def + ")");
            }
            else if (Lexer.IsKw(n, "REFERENCES") && i + 1 < d.Count && d[i + 1] is CallN rc)
            { sb.Append($" REFERENCES {Translator.Q(rc.Fn.Last)} ({string.Join(", ", rc.Args.Select(a => Translator.Q(((NameN)a[0]).Last)))})" + OnActions(d, i)); i++; }
        }
        return (sb.ToString(), name, type, ident, seed);
    }

    // Text written into date, time and bit columns is converted as SQL Server would on insert/update.
    void Triggers(string tb)
    {
        var conv = Schema.Query(db, $"SELECT col, type FROM __coltypes WHERE tbl = '{tb}'")
            .Select(r => ((string)r[0], (string)r[1])).Select(x => (x.Item1, f: Translator.Base(x.Item2) == "date" ? "ms_date" : Translator.Fam(x.Item2) switch { "date" => "ms_dt", "time" => "ms_time", "bit" => "ms_bit", _ => null }))
            .Where(x => x.f != null).ToList();
        if (conv.Count == 0) return;
        string q = Translator.Q(tb);
        string set = string.Join(", ", conv.Select(x => $"{Translator.Q(x.Item1)} = CASE WHEN typeof({Translator.Q(x.Item1)}) = 'text' {(x.f == "ms_date" ? $"OR {Translator.Q(x.Item1)} <> CAST({Translator.Q(x.Item1)} AS INTEGER)" : "")} THEN {x.f}({Translator.Q(x.Item1)}) ELSE {Translator.Q(x.Item1)} END"));
        string where = string.Join(" OR ", conv.Select(x => $"typeof({Translator.Q(x.Item1)}) = 'text'" + (x.f == "ms_date" ? $" OR {Translator.Q(x.Item1)} <> CAST({Translator.Q(x.Item1)} AS INTEGER)" : "")));
        Exec($"DROP TRIGGER IF EXISTS {Translator.Q("__ins_" + tb)}; DROP TRIGGER IF EXISTS {Translator.Q("__upd_" + tb)};" +
             $"CREATE TRIGGER {Translator.Q("__ins_" + tb)} AFTER INSERT ON {q} BEGIN UPDATE {q} SET {set} WHERE rowid = NEW.rowid AND ({where}); END;" +
             $"CREATE TRIGGER {Translator.Q("__upd_" + tb)} AFTER UPDATE OF {string.Join(", ", conv.Select(x => Translator.Q(x.Item1)))} ON {q} BEGIN UPDATE {q} SET {set} WHERE rowid = NEW.rowid AND ({where}); END;");
    }
}

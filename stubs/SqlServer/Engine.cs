// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// Executes T-SQL batches in SQLite: DDL translation (tables, views, procedures), EXEC of stored
// procedures kept in the __procs table, transactions, and typed result sets.
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class Val { public object Value; public string Type; public Val(object v, string t) { Value = v; Type = t; } }

sealed class ColumnOut { public string Name, Type; }
sealed class ResultSet { public List<ColumnOut> Cols = new(); public List<object[]> Rows = new(); }

// What the engine reports; the TDS layer turns these into tokens.
interface ISink
{
    void Rows(ResultSet rs);
    void Done(bool inProc, string verb, long rows);
    void ProcEnd();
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

    public Engine()
    {
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, DefaultTimeout = 30, Pooling = false }.ToString());
        db.Open(); Functions.Register(db);
        Exec("PRAGMA busy_timeout=30000; CREATE TABLE IF NOT EXISTS __procs(name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT); CREATE TABLE IF NOT EXISTS __coltypes(tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT);");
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
    // Runs a batch; vars are the parameter values (lowercase names with '@'), inProc marks an RPC.
    public void Batch(string sql, Dictionary<string, Val> vars, ISink sink, bool inProc)
    {
        vars ??= new();
        foreach (var s in Parser.Parse(sql))
            switch (s.Toks[0].Upper)
            {
                case "EXEC": ExecStmt(s.Toks, vars, sink); break;
                case "CREATE": Ddl(s); break;
                default: RunSql(s.Toks, vars, sink, inProc); break;
            }
    }

    // Runs a stored procedure; arguments match its parameters by name, or else by position.
    public void CallProc(string name, List<(string name, Val value)> args, ISink sink)
    {
        // Only the last part of the name is kept, so dbo.P and other.P find the same procedure
        // here, whereas SQL Server keeps procedures of different schemas apart.
        name = name.Replace("[", "").Replace("]", ""); name = name.Split('.')[^1];
        var rows = Schema.Query(db, "SELECT params, body FROM __procs WHERE name = '" + name.Replace("'", "''") + "'");
        if (rows.Count == 0) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var vars = new Dictionary<string, Val>();
        var decl = ((string)rows[0][0]).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();
        for (int i = 0; i < decl.Count; i++)
        {
            string pn = decl[i][0], pt = decl[i][1];
            var a = args.FirstOrDefault(x => string.Equals(x.name, pn, StringComparison.OrdinalIgnoreCase));
            if (a.value == null && i < args.Count && string.IsNullOrEmpty(args[i].name)) a = args[i];
            // Every declared parameter must be passed here, or error 201 is raised; SQL Server
            // falls back to a parameter's declared default value when it has one.
            if (a.value == null) throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
            vars[pn.ToLowerInvariant()] = new Val(ToType(a.value.Value, pt), pt);
        }
        Batch((string)rows[0][1], vars, sink, true);
    }

    // Converts a SQLite-side value to the storage form of a declared parameter type.
    static object ToType(object v, string t)
    {
        if (v == null || v is DBNull) return null;
        return Translator.Fam(t) switch
        {
            "bit" => Conv.Bit(v),
            "num" => Conv.Num(v) is double x && Translator.Base(t) == "int" ? (long)Math.Truncate(x) : Conv.Num(v),
            "str" => Conv.Str(v),
            _ => v
        };
    }

    SqliteCommand Cmd(string sql, Dictionary<string, Val> vars)
    {
        var cmd = db.CreateCommand(); cmd.CommandText = sql;
        foreach (var kv in vars) cmd.Parameters.AddWithValue(kv.Key, kv.Value.Value ?? DBNull.Value);
        return cmd;
    }

    // EXEC name @a, @b: the arguments are parameters of the batch, passed by position.
    void ExecStmt(List<Tok> t, Dictionary<string, Val> vars, ISink sink)
    {
        int i = 1;
        var nameToks = new List<Tok>();
        while (i < t.Count && (t[i].Kind is TokenKind.Ident or TokenKind.QIdent || t[i].Is("."))) nameToks.Add(t[i++]);
        var args = new List<(string, Val)>();
        for (; i < t.Count; i++)
        {
            if (t[i].Is(",")) continue;
            // Only @variables may be arguments here, always passed by position; SQL Server also
            // accepts literals and named arguments written as @param = value.
            if (t[i].Kind != TokenKind.Param) throw new SqlError(102, $"Incorrect syntax near '{t[i].Text}'.");
            if (!vars.TryGetValue(t[i].Text.ToLowerInvariant(), out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{t[i].Text}\".");
            args.Add((null, v));
        }
        CallProc(string.Concat(nameToks.Select(x => x.Text)), args, sink);
        sink.ProcEnd();
    }

    // ---- plain statements ----
    void RunSql(List<Tok> toks, Dictionary<string, Val> vars, ISink sink, bool inProc)
    {
        var tr = new Translator(Schema.ColType, vars.ToDictionary(kv => kv.Key, kv => kv.Value.Type)).Statement(Lexer.Tree(toks));
        using var cmd = Cmd(tr.Sql, vars);
        using var r = cmd.ExecuteReader();
        if (r.FieldCount == 0)
        {
            if (tr.Verb is "INSERT" or "UPDATE" or "DELETE") sink.Done(inProc, tr.Verb, r.RecordsAffected);
            return;
        }
        var rs = new ResultSet(); int n = r.FieldCount;
        var decl = new string[n];
        for (int i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i);
        while (r.Read()) { var row = new object[n]; r.GetValues(row); rs.Rows.Add(row); }
        for (int i = 0; i < n; i++)
        {
            var item = tr.Items != null && i < tr.Items.Count ? tr.Items[i] : null;
            string name = item != null ? item.Name : r.GetName(i);
            string type = ResultType(decl[i], item?.Type, rs.Rows, i);
            rs.Cols.Add(new ColumnOut { Name = name, Type = type });
            foreach (var row in rs.Rows) row[i] = Conv.To(row[i], type);
        }
        sink.Rows(rs);
        sink.Done(inProc, tr.Verb, rs.Rows.Count);
    }

    // Declared type (through views too) first, then the translator's inferred type, then the values.
    static string ResultType(string decl, string inferred, List<object[]> rows, int i)
    {
        string d = decl?.ToUpperInvariant();
        string t = d is null or "" or "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : d.ToLowerInvariant();
        if (t == null && d == "INTEGER" && Translator.Fam(inferred) == "str") t = "int"; // identity column
        t ??= inferred;
        if (t == null && d == "INTEGER") t = "int";
        if (t == null)
        {
            var v = rows.Select(row => row[i]).FirstOrDefault(x => x is not DBNull);
            t = v switch { long => "int", double => "float", string => "nvarchar", _ => "int" };
        }
        return t;
    }

    // ---- DDL: CREATE TABLE, VIEW, PROCEDURE ----
    void Ddl(Stmt s)
    {
        var t = s.Toks; int i = 2;
        string nm = Name(t, ref i);
        switch (t[1].Upper)
        {
            case "TABLE": CreateTable(nm, t, i); break;
            case "VIEW":
                {
                    while (i < t.Count && !t[i].Is("AS")) i++;
                    var st = new Translator(Schema.ColType, null).Statement(Lexer.Tree(t.GetRange(i + 1, t.Count - i - 1)));
                    Exec($"CREATE VIEW {Translator.QuoteIdent(nm)} AS {st.Sql}");
                    foreach (var it in st.Items ?? new()) if (it.Type != null && it.Name != "") Exec($"INSERT INTO __coltypes VALUES ('{nm}', '{it.Name.Replace("'", "''")}', '{it.Type}')");
                    break;
                }
            case "PROCEDURE":
                {
                    // @name type, ... AS [BEGIN] statements [END]: the statement list is kept as text.
                    var ps = new StringBuilder();
                    while (i < t.Count && t[i].Kind == TokenKind.Param)
                    {
                        string pn = t[i++].Text; var type = new StringBuilder(); int depth = 0;
                        while (i < t.Count && (depth > 0 || !(t[i].Is(",") || t[i].Is("AS"))))
                        { if (t[i].Is("(")) depth++; if (t[i].Is(")")) depth--; type.Append(t[i++].Text); }
                        if (i < t.Count && t[i].Is(",")) i++;
                        ps.Append(pn).Append('\t').Append(type.ToString().ToLowerInvariant()).Append('\n');
                    }
                    int from = t[i].Pos + 2, to = s.Src.Length; // after AS
                    if (i + 1 < t.Count && t[i + 1].Upper == "BEGIN" && t[^1].Upper == "END") { from = t[i + 1].Pos + 5; to = t[^1].Pos; }
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = "INSERT OR REPLACE INTO __procs VALUES ($n, $p, $b)";
                    cmd.Parameters.AddWithValue("$n", nm); cmd.Parameters.AddWithValue("$p", ps.ToString()); cmd.Parameters.AddWithValue("$b", s.Src[from..to]);
                    cmd.ExecuteNonQuery();
                    return;
                }
            // Any other CREATE, such as INDEX, FUNCTION or TRIGGER, fails here with error 343,
            // although SQL Server supports them.
            default: throw new SqlError(343, $"CREATE {t[1].Text} is not supported by the stand-in.");
        }
        Schema.Load(db);
    }

    // A possibly schema-qualified name; returns its last part.
    static string Name(List<Tok> t, ref int i)
    {
        string n = t[i++].Text;
        while (i + 1 < t.Count && t[i].Is(".")) { n = t[i + 1].Text; i += 2; }
        return n;
    }

    // Columns (type, IDENTITY, NOT NULL, PRIMARY KEY, DEFAULT) and a table-level PRIMARY KEY (cols).
    void CreateTable(string tb, List<Tok> t, int i)
    {
        var nodes = Lexer.Tree(t.GetRange(i, t.Count - i));
        var defs = Lexer.Split(((GroupN)nodes[0]).Inner);
        var cols = new List<string>(); string identity = null; var types = new List<(string name, string type)>();
        var pkCols = new List<string>();
        foreach (var d in defs)
        {
            if (Lexer.IsKw(d[0], "PRIMARY")) { pkCols = Lexer.Split(d.OfType<GroupN>().First().Inner).Select(c => ((NameN)c[0]).Last).ToList(); continue; }
            var (sql, name, type, ident) = ColumnDef(d);
            if (ident) identity = name;
            if (sql.Contains(" PRIMARY KEY")) pkCols = new() { name };
            cols.Add(sql); types.Add((name, type));
        }
        // IDENTITY -> INTEGER PRIMARY KEY AUTOINCREMENT; another primary key becomes a table constraint.
        for (int c = 0; c < cols.Count; c++)
        {
            string nm = types[c].name;
            // An IDENTITY column always becomes the SQLite primary key, and the key the table
            // declared on other columns is dropped; SQL Server keeps the declared key and does not
            // make the identity column the key.
            if (nm == identity) cols[c] = Translator.QuoteIdent(nm) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL";
            else cols[c] = cols[c].Replace(" PRIMARY KEY", "");
        }
        if (pkCols.Count > 0 && identity == null) cols.Add("PRIMARY KEY (" + string.Join(", ", pkCols.Select(Translator.QuoteIdent)) + ")");
        Exec($"CREATE TABLE {Translator.QuoteIdent(tb)} ({string.Join(", ", cols)})");
        foreach (var (n, ty) in types) Exec($"INSERT INTO __coltypes VALUES ('{tb}', '{n}', '{ty}')");
        Triggers(tb);
    }

    // One column definition -> SQLite text, keeping the T-SQL type name as the declared type.
    (string sql, string name, string type, bool identity) ColumnDef(List<Node> d)
    {
        string name = ((NameN)d[0]).Last;
        string type = d[1] switch { CallN c => c.Fn.Last + "(" + string.Join(",", c.Args.Select(a => Translator.Render(a))) + ")", NameN n => n.Last, _ => "nvarchar" };
        type = type.ToLowerInvariant().Replace(" ", "");
        var sb = new StringBuilder(Translator.QuoteIdent(name) + " " + type.ToUpperInvariant().Replace("(MAX)", ""));
        if (Translator.Fam(type) == "str") sb.Append(" COLLATE NOCASE");
        bool ident = false;
        // Options other than IDENTITY, NOT NULL, PRIMARY KEY and DEFAULT are skipped. UNIQUE,
        // CHECK and REFERENCES are therefore not enforced here, as SQL Server would enforce them.
        // The seed and increment given in IDENTITY(seed, increment) are never read either, so
        // SQLite's own numbering applies.
        for (int i = 2; i < d.Count; i++)
        {
            var n = d[i];
            if (n is CallN ic && ic.Upper == "IDENTITY") ident = true;
            else if (Lexer.IsKw(n, "NOT") && i + 1 < d.Count && Lexer.IsKw(d[i + 1], "NULL")) { sb.Append(" NOT NULL"); i++; }
            else if (Lexer.IsKw(n, "PRIMARY")) { sb.Append(" PRIMARY KEY"); i++; }
            else if (Lexer.IsKw(n, "DEFAULT") && i + 1 < d.Count)
                sb.Append(" DEFAULT (" + new Translator(Schema.ColType, null).Expr(new List<Node> { d[++i] }) + ")");
        }
        return (sb.ToString(), name, type, ident);
    }

    // Text written into datetime and bit columns is converted as SQL Server would on insert/update.
    void Triggers(string tb)
    {
        var conv = Schema.Query(db, $"SELECT col, type FROM __coltypes WHERE tbl = '{tb}'")
            .Select(r => (column: (string)r[0], f: Translator.Fam((string)r[1]) switch { "date" => "ms_dt", "bit" => "ms_bit", _ => null }))
            .Where(x => x.f != null).ToList();
        if (conv.Count == 0) return;
        string q = Translator.QuoteIdent(tb);
        string set = string.Join(", ", conv.Select(x => $"{Translator.QuoteIdent(x.column)} = CASE WHEN typeof({Translator.QuoteIdent(x.column)}) = 'text' THEN {x.f}({Translator.QuoteIdent(x.column)}) ELSE {Translator.QuoteIdent(x.column)} END"));
        string where = string.Join(" OR ", conv.Select(x => $"typeof({Translator.QuoteIdent(x.column)}) = 'text'"));
        Exec($"CREATE TRIGGER {Translator.QuoteIdent("__ins_" + tb)} AFTER INSERT ON {q} BEGIN UPDATE {q} SET {set} WHERE rowid = NEW.rowid AND ({where}); END;" +
             $"CREATE TRIGGER {Translator.QuoteIdent("__upd_" + tb)} AFTER UPDATE OF {string.Join(", ", conv.Select(x => Translator.QuoteIdent(x.column)))} ON {q} BEGIN UPDATE {q} SET {set} WHERE rowid = NEW.rowid AND ({where}); END;");
    }
}

// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// T-SQL tokenizer, node tree, statement parser and the T-SQL -> SQLite expression translator.
// The translator infers SQL Server types of expressions (from the schema's declared column types,
// parameter types, literals and functions) to decide date conversion, numeric conversion of text
// and '+' as string concatenation, and to type result columns.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

enum K { Ident, QIdent, Str, Num, Hex, Param, Sys, Op }

sealed class Tok
{
    public K Kind; public string Text; public string U; public int Pos;
    public Tok(K k, string t, int pos) { Kind = k; Text = t; U = t.ToUpperInvariant(); Pos = pos; }
    public bool Is(string u) => (Kind == K.Ident || Kind == K.Op) && U == u;
}

abstract class Node { }
sealed class TokN : Node { public Tok T; public TokN(Tok t) { T = t; } }
sealed class NameN : Node { public List<Tok> Parts = new(); public string Last => Parts[^1].Text; }
sealed class CallN : Node { public NameN Fn; public List<List<Node>> Args = new(); public string U => Fn.Parts[^1].U; }
sealed class GroupN : Node { public List<Node> Inner; public GroupN(List<Node> i) { Inner = i; } }
sealed class RawN : Node { public string Sql, Type; public RawN(string s, string t = null) { Sql = s; Type = t; } }

sealed class Item { public string Name = "", Type; }

sealed class Stmt
{
    public string Kind;              // SQL, IF, WHILE, BLOCK, TRAN, NOOP
    public List<Tok> Toks = new();   // statement tokens (or IF/WHILE condition)
    public List<Stmt> Body = new(), Else = new();
    public string Src;               // batch text (for procedure bodies)
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i], d = i + 1 < n ? s[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && d == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && d == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && s[i] == '/' && s[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && s[i] == '*' && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (i < n && depth > 0);
                continue;
            }
            int st = i;
            if ((c == 'N' || c == 'n') && d == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(K.Str, sb.ToString(), st)); continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(K.QIdent, sb.ToString(), st)); continue;
            }
            if (c == '@')
            {
                bool sys = d == '@'; i += sys ? 2 : 1;
                while (i < n && IsId(s[i])) i++;
                r.Add(new Tok(sys ? K.Sys : K.Param, s.Substring(st, i - st), st)); continue;
            }
            if (c == '0' && (d == 'x' || d == 'X'))
            {
                i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                r.Add(new Tok(K.Hex, s.Substring(st + 2, i - st - 2), st)); continue;
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(d)))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2]))))
                { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                r.Add(new Tok(K.Num, s.Substring(st, i - st), st)); continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#')
            {
                while (i < n && IsId(s[i])) i++;
                r.Add(new Tok(K.Ident, s.Substring(st, i - st), st)); continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=") { r.Add(new Tok(K.Op, two, st)); i += 2; continue; }
            r.Add(new Tok(K.Op, c.ToString(), st)); i++;
        }
        return r;
    }
    static bool IsId(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';

    // Words that are never function names nor aliases.
    public static readonly HashSet<string> Kw = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","FROM","WHERE","AND","OR","NOT","IN","IS","NULL","LIKE","BETWEEN","EXISTS","AS","ON","JOIN","INNER","LEFT","RIGHT",
        "FULL","OUTER","CROSS","UNION","ALL","DISTINCT","TOP","ORDER","BY","GROUP","HAVING","INSERT","INTO","VALUES","UPDATE","SET",
        "DELETE","CASE","WHEN","THEN","ELSE","END","ASC","DESC","WITH","EXEC","EXECUTE","DECLARE","IF","BEGIN","COMMIT","ROLLBACK",
        "TRAN","TRANSACTION","RETURN","CREATE","ALTER","DROP","TABLE","VIEW","PROCEDURE","PROC","INDEX","PRIMARY","KEY","FOREIGN",
        "REFERENCES","UNIQUE","CHECK","DEFAULT","CONSTRAINT","OPTION","OUTPUT","OVER","PARTITION","EXCEPT","INTERSECT","APPLY",
        "ESCAPE","COLLATE","CLUSTERED","NONCLUSTERED","WHILE","PRINT","USE","TRUNCATE","OFFSET","FETCH","ROWS","ONLY","PERCENT",
        "FOR","WORK","RAISERROR","THROW","GO","CURRENT_TIMESTAMP","ANY","SOME","NOCOUNT","RETURNING" };

    // Builds the node tree: dotted names, calls name(args) and parenthesized groups.
    public static List<Node> Tree(List<Tok> t) { int i = 0; return Tree(t, ref i); }
    static List<Node> Tree(List<Tok> t, ref int i)
    {
        var r = new List<Node>();
        while (i < t.Count)
        {
            var k = t[i];
            if (k.Is(")")) { i++; return r; }
            if (k.Is("(")) { i++; r.Add(new GroupN(Tree(t, ref i))); continue; }
            bool nameStart = k.Kind == K.QIdent || (k.Kind == K.Ident && (!Kw.Contains(k.Text) || ((k.U == "LEFT" || k.U == "RIGHT") && i + 1 < t.Count && t[i + 1].Is("("))));
            if (!nameStart) { r.Add(new TokN(k)); i++; continue; }
            var nm = new NameN(); nm.Parts.Add(k); i++;
            while (i + 1 < t.Count && t[i].Is(".") && (t[i + 1].Kind is K.Ident or K.QIdent || t[i + 1].Is("*"))) { nm.Parts.Add(t[i + 1]); i += 2; }
            if (i < t.Count && t[i].Is("(") && nm.Parts[^1].Kind == K.Ident)
            {
                i++; var inner = Tree(t, ref i);
                var call = new CallN { Fn = nm }; if (inner.Count > 0) call.Args = Split(inner);
                r.Add(call);
            }
            else r.Add(nm);
        }
        return r;
    }

    public static List<List<Node>> Split(List<Node> s)
    {
        var r = new List<List<Node>> { new() };
        foreach (var n in s) { if (n is TokN { T.Text: "," }) r.Add(new()); else r[^1].Add(n); }
        return r;
    }

    public static bool IsKw(Node n, string u) => n is TokN t && t.T.Kind == K.Ident && t.T.U == u;
    public static bool IsOp(Node n, string op) => n is TokN t && t.T.Kind == K.Op && t.T.Text == op;
}

// Splits a batch into statements: by ';' and, as T-SQL allows, where a new statement keyword starts.
static class Parser
{
    public static List<Stmt> Parse(string src)
    {
        var t = Lexer.Lex(src); int i = 0; var r = new List<Stmt>();
        while (i < t.Count) { var s = One(t, ref i, src); if (s != null) r.Add(s); }
        return r;
    }

    static Stmt One(List<Tok> t, ref int i, string src)
    {
        while (i < t.Count && t[i].Is(";")) i++;
        if (i >= t.Count) return null;
        string u = t[i].Kind == K.Ident ? t[i].U : "";
        string nx = i + 1 < t.Count ? t[i + 1].U : "";
        if (u == "BEGIN" && (nx == "TRAN" || nx == "TRANSACTION"))
            return Tran(t, ref i, "BEGIN");
        if (u == "COMMIT" || u == "ROLLBACK") return Tran(t, ref i, u);
        if (u == "SAVE") { var st = Collect(t, ref i); st.Kind = "NOOP"; return st; }
        if (u == "BEGIN")
        {
            i++; if (i < t.Count && (t[i].U == "TRY")) i++;
            var b = new Stmt { Kind = "BLOCK" };
            while (i < t.Count && !t[i].Is("END")) { var s = One(t, ref i, src); if (s != null) b.Body.Add(s); }
            i++; if (i < t.Count && t[i].U == "TRY") { i++; SkipCatch(t, ref i); }
            return b;
        }
        if (u == "IF" || u == "WHILE")
        {
            i++; var s = new Stmt { Kind = u };
            int depth = 0;
            while (i < t.Count)
            {
                if (t[i].Is("(")) depth++; else if (t[i].Is(")")) depth--;
                else if (depth == 0 && s.Toks.Count > 0 && StartsStmt(t, i, "", false, true)) break;
                s.Toks.Add(t[i++]);
            }
            var body = One(t, ref i, src); if (body != null) s.Body.Add(body);
            while (i < t.Count && t[i].Is(";")) i++;
            if (u == "IF" && i < t.Count && t[i].Is("ELSE")) { i++; var e = One(t, ref i, src); if (e != null) s.Else.Add(e); }
            return s;
        }
        if (u == "CREATE" || u == "ALTER")
        {
            // CREATE PROCEDURE / VIEW take the rest of the batch.
            int j = i + 1; if (j < t.Count && t[j].U == "OR") j += 2;
            if (j < t.Count && (t[j].U is "PROCEDURE" or "PROC" or "VIEW" or "FUNCTION" or "TRIGGER"))
            {
                var st = new Stmt { Kind = "SQL", Src = src }; while (i < t.Count) st.Toks.Add(t[i++]); return st;
            }
        }
        var stmt = Collect(t, ref i); stmt.Src = src;
        return stmt;
    }

    static void SkipCatch(List<Tok> t, ref int i)
    {
        if (i + 1 < t.Count && t[i].U == "BEGIN" && t[i + 1].U == "CATCH")
        {
            int depth = 0;
            for (; i < t.Count; i++)
            {
                if (t[i].U is "BEGIN" or "CASE") depth++;
                else if (t[i].U == "END" && --depth == 0) { i++; if (i < t.Count && t[i].U == "CATCH") i++; return; }
            }
        }
    }

    static Stmt Tran(List<Tok> t, ref int i, string what)
    {
        i++;
        while (i < t.Count && (t[i].U is "TRAN" or "TRANSACTION" or "WORK")) i++;
        if (i < t.Count && (t[i].Kind is K.Ident or K.QIdent or K.Param) && !StartsStmt(t, i, "", false, true) && !t[i].Is("ELSE") && !t[i].Is("END")) i++;
        var s = new Stmt { Kind = "TRAN" }; s.Toks.Add(new Tok(K.Ident, what, 0)); return s;
    }

    static Stmt Collect(List<Tok> t, ref int i)
    {
        var s = new Stmt { Kind = "SQL" };
        int depth = 0, caseDepth = 0;
        string first = t[i].U, eff = first; bool sawSel = false, sawMain = first != "WITH";
        while (i < t.Count)
        {
            var k = t[i];
            if (depth == 0 && s.Toks.Count > 0)
            {
                if (k.Is(";")) { i++; break; }
                if (caseDepth == 0 && (k.Is("END") || k.Is("ELSE"))) break;
                if (StartsStmt(t, i, eff, sawSel, sawMain)) break;
                if (k.Kind == K.Ident && k.U is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "VALUES")
                {
                    if (!sawMain && k.U != "VALUES") { sawMain = true; eff = k.U; }
                    if (k.U is "SELECT" or "VALUES") sawSel = true;
                }
            }
            if (k.Is("(")) depth++; else if (k.Is(")")) depth--;
            else if (k.Is("CASE")) caseDepth++; else if (k.Is("END") && caseDepth > 0) caseDepth--;
            s.Toks.Add(k); i++;
        }
        return s;
    }

    static bool StartsStmt(List<Tok> t, int i, string eff, bool sawSel, bool sawMain)
    {
        var k = t[i]; if (k.Kind != K.Ident) return false;
        string prev = i > 0 ? t[i - 1].U : "";
        switch (k.U)
        {
            case "SELECT":
                if (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" or "(") return false;
                if (!sawMain) return false;
                if (eff == "INSERT" && !sawSel) return false;
                return true;
            case "INSERT": case "UPDATE": case "DELETE":
                if (prev is "ON" or "FOR" or "OF" or "INSTEAD" or "AFTER") return false;
                return sawMain;
            case "SET": return eff != "UPDATE";
            case "WITH":
                return i + 2 < t.Count && t[i + 1].Kind is K.Ident or K.QIdent && (t[i + 2].Is("AS") || t[i + 2].Is("("));
            case "DECLARE": case "EXEC": case "EXECUTE": case "IF": case "WHILE": case "BEGIN": case "RETURN": case "PRINT":
            case "RAISERROR": case "THROW": case "CREATE": case "DROP": case "ALTER": case "TRUNCATE": case "USE": case "COMMIT": case "ROLLBACK":
                return true;
        }
        return false;
    }
}

sealed class Translated { public string Sql, Verb; public List<Item> Items; }

// Translates one statement or expression. colType maps a column name to its declared T-SQL type;
// ptypes maps a lowercase parameter name (with '@') to the T-SQL type of its value.
sealed class Translator
{
    readonly Func<string, string> colType; readonly Dictionary<string, string> ptypes;
    public Translator(Func<string, string> colType, Dictionary<string, string> ptypes) { this.colType = colType; this.ptypes = ptypes ?? new(); }

    public static string Fam(string t)
    {
        if (t == null) return null;
        string b = Base(t);
        return b switch
        {
            "datetime" or "smalldatetime" or "datetime2" or "date" or "datetimeoffset" => "date",
            "time" => "time",
            "int" or "bigint" or "smallint" or "tinyint" or "float" or "real" or "decimal" or "numeric" or "money" or "smallmoney" => "num",
            "bit" => "bit",
            "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext" or "sysname" or "xml" => "str",
            "uniqueidentifier" => "guid",
            _ => "bin"
        };
    }
    public static string Base(string t) { int p = t.IndexOf('('); return (p < 0 ? t : t[..p]).Trim().ToLowerInvariant(); }

    // ---- statements ----
    public Translated Statement(List<Node> s)
    {
        s = Pre(s);
        var tr = new Translated { Verb = Verb(s) };
        if (tr.Verb == "SELECT") tr.Items = SelectItems(s);
        var o = Seq(s, false);
        // INSERT ... OUTPUT INSERTED.x -> RETURNING x
        int oi = o.FindIndex(n => Lexer.IsKw(n, "OUTPUT"));
        if (tr.Verb == "INSERT" && oi > 0)
        {
            int e = oi + 1; var cols = new List<string>(); tr.Items = new();
            for (; e < o.Count && !Lexer.IsKw(o[e], "VALUES") && !Lexer.IsKw(o[e], "SELECT") && !Lexer.IsKw(o[e], "DEFAULT"); e++)
                if (o[e] is NameN nm) { cols.Add(Q(nm.Last)); tr.Items.Add(new Item { Name = nm.Last, Type = colType(nm.Last) }); }
            o.RemoveRange(oi, e - oi); o.Add(new RawN("RETURNING " + string.Join(", ", cols)));
        }
        tr.Sql = Render(o);
        return tr;
    }

    public string Expr(List<Node> s) => Render(Seq(Pre(s), false));
    public string TypeOfExpr(List<Node> s) => TypeSeq(s);

    static string Verb(List<Node> s)
    {
        if (s.Count == 0) return "";
        if (s[0] is TokN { T.U: "WITH" })
            foreach (var n in s) if (n is TokN t && t.T.U is "SELECT" or "INSERT" or "UPDATE" or "DELETE") return t.T.U;
        return s[0] is TokN k ? k.T.U : "";
    }

    // Sequence-level rewrites on T-SQL nodes: TOP -> LIMIT, quoted aliases, OPTION(...), table hints,
    // INSERT without INTO, DELETE without FROM, CURRENT_TIMESTAMP.
    List<Node> Pre(List<Node> src)
    {
        var s = new List<Node>(src);
        if (s.Count > 1 && Lexer.IsKw(s[0], "INSERT") && !Lexer.IsKw(s[1], "INTO")) s.Insert(1, new TokN(new Tok(K.Ident, "INTO", 0)));
        if (s.Count > 1 && Lexer.IsKw(s[0], "DELETE") && !Lexer.IsKw(s[1], "FROM")) s.Insert(1, new TokN(new Tok(K.Ident, "FROM", 0)));
        string limit = null;
        for (int i = 0; i < s.Count; i++)
        {
            if (Lexer.IsKw(s[i], "TOP") && i > 0 && (Lexer.IsKw(s[i - 1], "SELECT") || Lexer.IsKw(s[i - 1], "DISTINCT")) && i + 1 < s.Count)
            {
                limit = s[i + 1] is GroupN g ? Render(Seq(g.Inner, false)) : Render(new List<Node> { s[i + 1] });
                s.RemoveRange(i, 2); if (i < s.Count && Lexer.IsKw(s[i], "PERCENT")) s.RemoveAt(i);
                i--; continue;
            }
            if (Lexer.IsKw(s[i], "AS") && i + 1 < s.Count && s[i + 1] is TokN { T.Kind: K.Str } a)
                s[i + 1] = new RawN(Q(a.T.Text));
            else if (Lexer.IsKw(s[i], "OPTION") && i + 1 < s.Count && s[i + 1] is GroupN) { s.RemoveRange(i, 2); i--; }
            else if (Lexer.IsKw(s[i], "WITH") && i > 0 && i + 1 < s.Count && s[i + 1] is GroupN h && h.Inner.Count > 0 && h.Inner[0] is NameN hn && hn.Last.ToUpperInvariant() is "NOLOCK" or "ROWLOCK" or "UPDLOCK" or "READPAST" or "HOLDLOCK" or "TABLOCK" or "TABLOCKX" or "READUNCOMMITTED")
            { s.RemoveRange(i, 2); i--; }
            else if (Lexer.IsKw(s[i], "CURRENT_TIMESTAMP")) s[i] = new RawN("ms_now()", "datetime");
        }
        if (limit != null) s.Add(new RawN("LIMIT " + limit));
        while (NestJoin(s)) { }
        return s;
    }

    // T-SQL's "A JOIN B JOIN C ON c1 ON c2" -> "A JOIN (B JOIN C ON c1) ON c2"; true when it rewrote.
    static bool NestJoin(List<Node> s)
    {
        var open = new Stack<(int start, bool nested)>();
        for (int i = 0; i < s.Count; i++)
        {
            if (Lexer.IsKw(s[i], "JOIN") && !(i > 0 && Lexer.IsKw(s[i - 1], "CROSS")))
            {
                if (open.Count > 0) { var top = open.Pop(); open.Push((top.start, true)); }
                open.Push((i + 1, false));
            }
            else if (Lexer.IsKw(s[i], "ON") && open.Count > 0)
            {
                var j = open.Pop();
                if (!j.nested) continue;
                var g = new GroupN(s.GetRange(j.start, i - j.start));
                s.RemoveRange(j.start, i - j.start); s.Insert(j.start, g);
                return true;
            }
        }
        return false;
    }

    // Translates a sequence; comparison, BETWEEN and '+' operands are adjusted by their inferred types.
    List<Node> Seq(List<Node> s, bool pre)
    {
        if (pre) s = Pre(s);
        var o = s.Select(One).ToList();
        bool inSet = false;
        for (int i = 1; i + 1 < s.Count; i++)
        {
            if (Lexer.IsKw(s[i - 1], "SET")) inSet = true;
            else if (s[i] is TokN { T.Kind: K.Ident } kw && kw.T.U is "WHERE" or "FROM" or "OUTPUT") inSet = false;
            if (inSet && i >= 2 && Lexer.IsOp(s[i], "=") && (Lexer.IsKw(s[i - 2], "SET") || Lexer.IsOp(s[i - 2], ",")))
            {   // UPDATE ... SET col = value: only the value may be converted
                string ct = Fam(TypeOf(s[i - 1])), vt = Fam(TypeOf(s[i + 1]));
                if (ct != vt && ct is "date" or "time" or "bit" or "num") o[i + 1] = Wrap(ct switch { "date" => "ms_dt", "time" => "ms_time", "bit" => "ms_bit", _ => "ms_num" }, o[i + 1]);
                continue;
            }
            if (s[i] is not TokN { T.Kind: K.Op } op) { if (Lexer.IsKw(s[i], "BETWEEN") && i + 3 < s.Count && Lexer.IsKw(s[i + 2], "AND")) { Cmp(s, o, i - 1, i + 1); Cmp(s, o, i - 1, i + 3); } continue; }
            switch (op.T.Text)
            {
                case "=": case "<>": case "!=": case "<": case ">": case "<=": case ">=": Cmp(s, o, i - 1, i + 1); break;
                case "-":
                    if (Fam(TypeOf(s[i - 1])) == "date" && Fam(TypeOf(s[i + 1])) == "date")
                    { o[i - 1] = new RawN("ms_datesub(" + Render(new List<Node> { o[i - 1] }) + ", " + Render(new List<Node> { o[i + 1] }) + ")", "datetime"); o[i] = o[i + 1] = new RawN(""); }
                    break;
                case "+":
                    string l = Fam(TypeOf(s[i - 1])), r = Fam(TypeOf(s[i + 1]));
                    if ((l == "str" && r is "str" or null or "guid") || (r == "str" && l is null or "guid") || (l == "guid" && r == "str"))
                        o[i] = new RawN("||");
                    break;
            }
        }
        // IN (list) against a date column
        for (int i = 1; i + 1 < s.Count; i++)
            if (Lexer.IsKw(s[i], "IN") && s[i + 1] is GroupN g && Fam(TypeOf(s[i - 1])) == "date" && !(g.Inner.Count > 0 && Lexer.IsKw(g.Inner[0], "SELECT")))
                o[i + 1] = new RawN("(" + string.Join(", ", Lexer.Split(g.Inner).Select(a => "ms_dt(" + Render(Seq(a, true)) + ")")) + ")");
        return o;
    }

    void Cmp(List<Node> s, List<Node> o, int li, int ri)
    {
        string l = Fam(TypeOf(s[li])), r = Fam(TypeOf(s[ri]));
        // text without a NOCASE column on either side still compares case-insensitively
        if (l == "str" && r == "str" && s[li] is not NameN && s[ri] is not NameN) o[ri] = new RawN(Render(new List<Node> { o[ri] }) + " COLLATE NOCASE");
        if (l == r) return;
        if (l == "date" || r == "date") { if (l == "date") o[ri] = Wrap("ms_dt", o[ri]); else o[li] = Wrap("ms_dt", o[li]); }
        else if (l == "time" || r == "time") { if (l == "time") o[ri] = Wrap("ms_time", o[ri]); else o[li] = Wrap("ms_time", o[li]); }
        else if (l == "num" && r == "str") o[ri] = Wrap("ms_num", o[ri]);
        else if (r == "num" && l == "str") o[li] = Wrap("ms_num", o[li]);
        else if (l == "bit" && r == "str") o[ri] = Wrap("ms_bit", o[ri]);
        else if (r == "bit" && l == "str") o[li] = Wrap("ms_bit", o[li]);
    }
    static Node Wrap(string f, Node n) => new RawN(f + "(" + Render(new List<Node> { n }) + ")");

    Node One(Node n) => n switch
    {
        GroupN g => new GroupN(Seq(g.Inner, true)),
        CallN c => Call(c),
        TokN { T.Kind: K.Sys } t => new RawN(t.T.U switch { "@@IDENTITY" => "last_insert_rowid()", "@@ROWCOUNT" => "changes()", "@@TRANCOUNT" => "0", "@@VERSION" => "'Microsoft SQL Server stand-in'", "@@SPID" => "1", _ => "NULL" }),
        _ => n
    };

    string A(CallN c, int k) => Render(Seq(c.Args[k], true));
    string AT(CallN c, int k) => TypeSeq(c.Args[k]);
    static string Part(List<Node> a) => "'" + (a.Count > 0 && a[0] is NameN nm ? nm.Last : a.Count > 0 && a[0] is TokN t ? t.T.Text : "day").ToLowerInvariant() + "'";

    Node Call(CallN c)
    {
        int n = c.Args.Count;
        string Args(int from = 0) => string.Join(", ", Enumerable.Range(from, Math.Max(0, n - from)).Select(k => A(c, k)));
        string D(int k) => "ms_dt(" + A(c, k) + ")";
        switch (c.U)
        {
            case "GETDATE": case "SYSDATETIME": return new RawN("ms_now()");
            case "GETUTCDATE": case "SYSUTCDATETIME": return new RawN("ms_utcnow()");
            case "ISNULL":
                if (n == 2) { string a1 = A(c, 1), f0 = Fam(AT(c, 0)), f1 = Fam(AT(c, 1)); if (f0 == "date" && f1 != "date") a1 = "ms_dt(" + a1 + ")"; return new RawN("ifnull(" + A(c, 0) + ", " + a1 + ")"); }
                break;
            case "CONCAT": return new RawN("ms_concat(" + string.Join(", ", Enumerable.Range(0, n).Select(k => Fam(AT(c, k)) == "date" ? "ms_datestr(" + A(c, k) + ", 0)" : A(c, k))) + ")");
            case "FORMAT": return new RawN($"ms_format({A(c, 0)}, {A(c, 1)}, {(Fam(AT(c, 0)) == "date" ? 1 : 0)})");
            case "LEN": return new RawN("length(rtrim(" + A(c, 0) + "))");
            case "DATALENGTH": return new RawN("length(CAST(" + A(c, 0) + " AS BLOB))");
            case "CHARINDEX": return new RawN("ms_charindex(" + Args() + ")");
            case "SUBSTRING": return new RawN("substr(" + Args() + ")");
            case "LEFT": return new RawN("substr(" + A(c, 0) + ", 1, " + A(c, 1) + ")");
            case "RIGHT": return new RawN("ms_right(" + Args() + ")");
            case "TRIM": return new RawN("trim(" + A(c, 0) + ")");
            case "DATEADD": return new RawN($"ms_dateadd({Part(c.Args[0])}, {A(c, 1)}, {D(2)})");
            case "DATEDIFF": return new RawN($"ms_datediff({Part(c.Args[0])}, {D(1)}, {D(2)})");
            case "DATEPART": return new RawN($"ms_datepart({Part(c.Args[0])}, {D(1)})");
            case "DATENAME": return new RawN($"ms_datename({Part(c.Args[0])}, {D(1)})");
            case "YEAR": case "MONTH": case "DAY": return new RawN($"ms_datepart('{c.U.ToLowerInvariant()}', {D(0)})");
            case "EOMONTH": return new RawN("ms_eomonth(" + D(0) + ")");
            case "DATEFROMPARTS": return new RawN("ms_datefromparts(" + Args() + ")");
            case "NEWID": return new RawN("ms_newid()");
            case "SCOPE_IDENTITY": case "IDENT_CURRENT": return new RawN("last_insert_rowid()");
            case "COUNT_BIG": return new RawN("count(" + Args() + ")");
            case "CEILING": return new RawN("ms_ceiling(" + A(c, 0) + ")");
            case "FLOOR": return new RawN("ms_floor(" + A(c, 0) + ")");
            case "ISNUMERIC": return new RawN("ms_isnumeric(" + A(c, 0) + ")");
            case "OBJECT_ID": return new RawN($"(SELECT 1 FROM (SELECT name FROM sqlite_master UNION ALL SELECT name FROM __procs) WHERE name = ms_objname({A(c, 0)}) COLLATE NOCASE LIMIT 1)");
            case "CAST": case "TRY_CAST":
                {
                    var a = c.Args[0]; int asAt = a.FindLastIndex(x => Lexer.IsKw(x, "AS"));
                    if (asAt < 0) break;
                    var e = a.Take(asAt).ToList();
                    return new RawN(CastTo(Render(Seq(e, true)), TypeSeq(e), TypeName(a[asAt + 1]), null));
                }
            case "CONVERT": case "TRY_CONVERT":
                if (n >= 2) return new RawN(CastTo(A(c, 1), AT(c, 1), TypeName(c.Args[0][0]), n > 2 ? A(c, 2) : null));
                break;
        }
        return new RawN(Render(new List<Node> { c.Fn }) + "(" + Args() + ")");
    }

    static string TypeName(Node n) => n switch
    {
        NameN nm => nm.Last.ToLowerInvariant(),
        CallN c => c.Fn.Last.ToLowerInvariant() + "(" + string.Join(",", c.Args.Select(a => Render(a))) + ")",
        TokN t => t.T.Text.ToLowerInvariant(),
        _ => "nvarchar"
    };

    static string CastTo(string x, string srcType, string target, string style)
    {
        string b = Base(target), sf = Fam(srcType);
        switch (b)
        {
            case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset": return "ms_dt(" + x + (style != null ? ", " + style : "") + ")";
            case "date": return "ms_date(" + x + ")";
            case "time": return "ms_time(" + x + ")";
            case "int": case "bigint": case "smallint": case "tinyint": return "CAST(" + x + " AS INTEGER)";
            case "float": case "real": return "CAST(" + x + " AS REAL)";
            case "decimal": case "numeric": case "money": case "smallmoney":
                {
                    var sc = target.Split(',', '(', ')'); int scale = b.Contains("money") ? 4 : sc.Length > 2 && int.TryParse(sc[2], out var v) ? v : 0;
                    return $"round(CAST({x} AS REAL), {scale})";
                }
            case "bit": return "ms_bit(" + x + ")";
            case "uniqueidentifier": return "upper(CAST(" + x + " AS TEXT))";
            case "varbinary": case "binary": case "image": return "CAST(" + x + " AS BLOB)";
        }
        string str = sf == "date" ? $"ms_datestr({x}, {style ?? "0"})" : "ms_str(" + x + ")";
        var parts = target.Split('(', ')'); 
        if (parts.Length > 1 && int.TryParse(parts[1], out int len)) str = $"substr({str}, 1, {len})";
        else if (parts.Length == 1 && Fam(target) == "str") str = $"substr({str}, 1, 30)";
        return str;
    }

    // ---- types ----
    public string TypeOf(Node n)
    {
        switch (n)
        {
            case RawN r: return r.Type;
            case NameN nm: return nm.Last == "*" ? null : colType(nm.Last);
            case GroupN g:
                if (g.Inner.Count > 0 && (Lexer.IsKw(g.Inner[0], "SELECT") || Lexer.IsKw(g.Inner[0], "WITH"))) { var it = SelectItems(g.Inner); return it != null && it.Count > 0 ? it[0].Type : null; }
                return TypeSeq(g.Inner);
            case CallN c: return CallType(c);
            case TokN t:
                switch (t.T.Kind)
                {
                    case K.Str: return "nvarchar";
                    case K.Num: return t.T.Text.Contains('e') || t.T.Text.Contains('E') ? "float" : t.T.Text.Contains('.') ? $"decimal(38,{t.T.Text.Length - t.T.Text.IndexOf('.') - 1})" : long.TryParse(t.T.Text, out var v) && (v > int.MaxValue) ? "bigint" : "int";
                    case K.Param: return ptypes.TryGetValue(t.T.Text.ToLowerInvariant(), out var pt) ? pt : null;
                    case K.Sys: return t.T.U == "@@IDENTITY" ? "decimal(38,0)" : "int";
                    case K.Hex: return "varbinary";
                }
                return t.T.U == "CURRENT_TIMESTAMP" ? "datetime" : null;
        }
        return null;
    }

    string CallType(CallN c)
    {
        switch (c.U)
        {
            case "GETDATE": case "SYSDATETIME": case "GETUTCDATE": case "SYSUTCDATETIME": case "DATEADD": case "EOMONTH": case "DATEFROMPARTS":
                return c.U == "DATEADD" && c.Args.Count == 3 ? (Fam(TypeSeq(c.Args[2])) == "date" ? TypeSeq(c.Args[2]) : "datetime") : "datetime";
            case "COUNT": case "DATEDIFF": case "DATEPART": case "YEAR": case "MONTH": case "DAY": case "LEN": case "CHARINDEX": case "DATALENGTH": case "OBJECT_ID": case "ISNUMERIC":
                return "int";
            case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return "bigint";
            case "ISNULL": case "COALESCE": case "NULLIF": case "MAX": case "MIN": case "SUM": case "AVG": case "ABS": case "ROUND": case "FLOOR": case "CEILING":
                foreach (var a in c.Args) { var t = TypeSeq(a); if (t != null) return c.U == "SUM" && Base(t) is "smallint" or "tinyint" ? "int" : t; }
                return null;
            case "CAST": case "TRY_CAST":
                { var a = c.Args[0]; int asAt = a.FindLastIndex(x => Lexer.IsKw(x, "AS")); return asAt >= 0 && asAt + 1 < a.Count ? TypeName(a[asAt + 1]) : null; }
            case "CONVERT": case "TRY_CONVERT": return c.Args.Count > 0 && c.Args[0].Count > 0 ? TypeName(c.Args[0][0]) : null;
            case "CONCAT": case "FORMAT": case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": case "SUBSTRING": case "LEFT": case "RIGHT":
            case "REPLACE": case "STR": case "DATENAME": case "REPLICATE": case "SPACE": case "STUFF": case "REVERSE":
                return "nvarchar";
            case "NEWID": return "uniqueidentifier";
            case "SCOPE_IDENTITY": case "IDENT_CURRENT": return "decimal(38,0)";
            case "IIF": return c.Args.Count > 1 ? TypeSeq(c.Args[1]) : null;
        }
        return null;
    }

    public string TypeSeq(List<Node> s)
    {
        if (s.Count == 0) return null;
        if (s.Count == 1) return TypeOf(s[0]);
        if (Lexer.IsKw(s[0], "CASE"))
        {
            for (int i = 0; i + 1 < s.Count; i++) if (Lexer.IsKw(s[i], "THEN") || Lexer.IsKw(s[i], "ELSE")) { var t = TypeOf(s[i + 1]); if (t != null) return t; }
            return null;
        }
        string best = null; int rank = -1; bool allStr = true, any = false;
        foreach (var n in s)
        {
            if (n is TokN { T.Kind: K.Op }) { if (((TokN)n).T.Text is "=" or "<" or ">" or "<=" or ">=" or "<>" or "!=") return "int"; continue; }
            if (n is TokN k && k.T.Kind == K.Ident && k.T.U is "AND" or "OR" or "NOT" or "IS" or "LIKE" or "IN" or "EXISTS" or "BETWEEN") return "int";
            var t = TypeOf(n); if (t == null) continue;
            any = true; var f = Fam(t); if (f != "str") allStr = false;
            int rk = f == "date" ? 9 : Base(t) switch { "float" or "real" => 8, "decimal" or "numeric" or "money" => 7, "bigint" => 6, "int" => 5, "smallint" => 4, "bit" => 3, _ => 1 };
            if (rk > rank) { rank = rk; best = t; }
        }
        if (!any) return null;
        if (allStr) return "nvarchar";
        return best;
    }

    // Result columns of a SELECT: name and inferred type; null when the list has a '*'.
    public List<Item> SelectItems(List<Node> s)
    {
        int i = 0;
        for (; i < s.Count; i++) if (Lexer.IsKw(s[i], "SELECT")) break;
        if (i >= s.Count) return null;
        i++;
        while (i < s.Count && (Lexer.IsKw(s[i], "DISTINCT") || Lexer.IsKw(s[i], "ALL"))) i++;
        if (i < s.Count && Lexer.IsKw(s[i], "TOP")) { i += 2; if (i < s.Count && Lexer.IsKw(s[i], "PERCENT")) i++; }
        int e = i;
        while (e < s.Count && !(s[e] is TokN t && t.T.Kind == K.Ident && t.T.U is "FROM" or "INTO" or "WHERE" or "GROUP" or "ORDER" or "HAVING" or "UNION" or "EXCEPT" or "INTERSECT" or "OPTION" or "FOR") && !(s[e] is RawN r && r.Sql.StartsWith("LIMIT"))) e++;
        var items = new List<Item>();
        foreach (var it in Lexer.Split(s.GetRange(i, e - i)))
        {
            if (it.Count == 0) continue;
            if ((it.Count == 1 && Lexer.IsOp(it[0], "*")) || (it[^1] is NameN star && star.Last == "*")) return null;
            var x = new Item(); var expr = it;
            if (it.Count >= 3 && Lexer.IsKw(it[^2], "AS")) { x.Name = AliasName(it[^1]); expr = it.Take(it.Count - 2).ToList(); }
            else if (it.Count >= 3 && it[0] is NameN an && an.Parts.Count == 1 && Lexer.IsOp(it[1], "=")) { x.Name = an.Last; expr = it.Skip(2).ToList(); }
            else if (it.Count >= 3 && it[0] is TokN { T.Kind: K.Param } && Lexer.IsOp(it[1], "=")) { expr = it.Skip(2).ToList(); }
            else if (it.Count >= 2 && (it[^1] is NameN { Parts.Count: 1 } || it[^1] is TokN { T.Kind: K.Str }) && !(it[^2] is TokN { T.Kind: K.Op })) { x.Name = AliasName(it[^1]); expr = it.Take(it.Count - 1).ToList(); }
            else if (it.Count == 1 && it[0] is NameN nm) x.Name = nm.Last;
            x.Type = TypeSeq(expr);
            items.Add(x);
        }
        return items;
    }
    static string AliasName(Node n) => n switch { NameN nm => nm.Last, TokN t => t.T.Text, RawN r => r.Sql.Trim('"'), _ => "" };

    // ---- rendering ----
    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    public static string Render(List<Node> s)
    {
        var sb = new StringBuilder();
        foreach (var n in s)
        {
            string t = n switch
            {
                TokN k => RenderTok(k.T),
                NameN nm => RenderName(nm),
                CallN c => RenderName(c.Fn) + "(" + string.Join(", ", c.Args.Select(Render)) + ")",
                GroupN g => "(" + Render(g.Inner) + ")",
                RawN r => r.Sql,
                _ => ""
            };
            if (sb.Length > 0 && t != "," && t != ")" ) sb.Append(' ');
            sb.Append(t);
        }
        return sb.ToString();
    }
    static string RenderName(NameN nm)
    {
        var parts = nm.Parts.ToList();
        int dbo = parts.FindLastIndex(p => p.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase));
        if (dbo >= 0 && dbo < parts.Count - 1) parts.RemoveRange(0, dbo + 1);
        return string.Join(".", parts.Select(p => p.Kind == K.QIdent ? Q(p.Text) : p.Text == "*" ? "*" : p.Text));
    }
    static string RenderTok(Tok t) => t.Kind switch
    {
        K.Str => "'" + t.Text.Replace("'", "''") + "'",
        K.QIdent => Q(t.Text),
        K.Param => t.Text.ToLowerInvariant(),
        K.Hex => "X'" + (t.Text.Length % 2 == 1 ? "0" : "") + t.Text + "'",
        _ => t.Text
    };
}

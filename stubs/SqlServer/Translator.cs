// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// T-SQL tokenizer, node tree, statement splitter and the T-SQL -> SQLite expression translator.
// The translator infers SQL Server types of expressions (from the schema's declared column types,
// parameter types, literals and functions) to decide date conversion, numeric conversion of text
// and '+' as string concatenation, and to type result columns.
using System.Text;

namespace SqlServerStandIn;

enum TokenKind { Ident, QIdent, Str, Num, Param, Op }

sealed class Tok
{
    public TokenKind Kind; public string Text; public string Upper; public int Pos;
    public Tok(TokenKind k, string t, int pos) { Kind = k; Text = t; Upper = t.ToUpperInvariant(); Pos = pos; }
    public bool Is(string u) => (Kind == TokenKind.Ident || Kind == TokenKind.Op) && Upper == u;
}

abstract class Node { }
sealed class TokN : Node { public Tok T; public TokN(Tok t) { T = t; } }
sealed class NameN : Node { public List<Tok> Parts = new(); public string Last => Parts[^1].Text; }
sealed class CallN : Node { public NameN Fn; public List<List<Node>> Args = new(); public string Upper => Fn.Parts[^1].Upper; }
sealed class GroupN : Node { public List<Node> Inner; public GroupN(List<Node> i) { Inner = i; } }
sealed class RawN : Node { public string Sql, Type; public RawN(string s, string t = null) { Sql = s; Type = t; } }

sealed class Item { public string Name = "", Type; }

sealed class Stmt
{
    public List<Tok> Toks = new();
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
            int st = i;
            if (c == '\'')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(TokenKind.Str, sb.ToString(), st)); continue;
            }
            if (c == '[')
            {
                // A ]] inside a bracketed name ends the name here, while SQL Server reads it as a
                // literal ].
                i++; while (i < n && s[i] != ']') i++;
                r.Add(new Tok(TokenKind.QIdent, s.Substring(st + 1, i - st - 1), st)); i++; continue;
            }
            if (c == '@')
            {
                i++; while (i < n && IsId(s[i])) i++;
                r.Add(new Tok(TokenKind.Param, s.Substring(st, i - st), st)); continue;
            }
            if (char.IsDigit(c))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                r.Add(new Tok(TokenKind.Num, s.Substring(st, i - st), st)); continue;
            }
            if (char.IsLetter(c) || c == '_')
            {
                while (i < n && IsId(s[i])) i++;
                r.Add(new Tok(TokenKind.Ident, s.Substring(st, i - st), st)); continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            // != is split into two operator tokens here, though SQL Server accepts it as
            // not-equal.
            if (two is "<=" or ">=" or "<>") { r.Add(new Tok(TokenKind.Op, two, st)); i += 2; continue; }
            r.Add(new Tok(TokenKind.Op, c.ToString(), st)); i++;
        }
        return r;
    }
    static bool IsId(char c) => char.IsLetterOrDigit(c) || c == '_';

    // Words that are never function names nor aliases.
    public static readonly HashSet<string> Kw = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","FROM","WHERE","AND","OR","NOT","IN","IS","NULL","LIKE","BETWEEN","EXISTS","AS","ON","JOIN","INNER","LEFT","RIGHT",
        "OUTER","UNION","ALL","DISTINCT","TOP","ORDER","BY","GROUP","DESC","INSERT","INTO","VALUES","UPDATE","SET","DELETE","CASE",
        "WHEN","THEN","ELSE","END","WITH","PRIMARY","KEY","DEFAULT" };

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
            bool nameStart = k.Kind == TokenKind.QIdent || (k.Kind == TokenKind.Ident && !Kw.Contains(k.Text));
            if (!nameStart) { r.Add(new TokN(k)); i++; continue; }
            var nm = new NameN(); nm.Parts.Add(k); i++;
            while (i + 1 < t.Count && t[i].Is(".") && t[i + 1].Kind is TokenKind.Ident or TokenKind.QIdent) { nm.Parts.Add(t[i + 1]); i += 2; }
            if (i < t.Count && t[i].Is("(") && nm.Parts[^1].Kind == TokenKind.Ident)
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

    public static bool IsKw(Node n, string u) => n is TokN t && t.T.Kind == TokenKind.Ident && t.T.Upper == u;
    public static bool IsOp(Node n, string op) => n is TokN t && t.T.Kind == TokenKind.Op && t.T.Text == op;
}

// Splits a batch into statements at ';'. CREATE VIEW / PROCEDURE take the rest of the batch.
static class Parser
{
    public static List<Stmt> Parse(string src)
    {
        var t = Lexer.Lex(src); var r = new List<Stmt>(); var s = new Stmt { Src = src }; int depth = 0;
        bool rest = t.Count > 1 && t[0].Upper == "CREATE" && t[1].Upper is "VIEW" or "PROCEDURE";
        foreach (var k in t)
        {
            if (k.Is("(")) depth++; else if (k.Is(")")) depth--;
            // Statements are split only at semicolons. SQL Server also accepts statements
            // separated by nothing but whitespace, which here stay one statement.
            if (!k.Is(";") || depth > 0) { s.Toks.Add(k); continue; }
            if (!rest && s.Toks.Count > 0) { r.Add(s); s = new Stmt { Src = src }; }
        }
        if (s.Toks.Count > 0) r.Add(s);
        return r;
    }
}

sealed class Translated { public string Sql, Verb; public List<Item> Items; }

// Translates one statement or expression. colType maps a column name to its declared T-SQL type;
// paramTypes maps a lowercase parameter name (with '@') to the T-SQL type of its value.
sealed class Translator
{
    readonly Func<string, string> colType; readonly Dictionary<string, string> paramTypes;
    public Translator(Func<string, string> colType, Dictionary<string, string> paramTypes) { this.colType = colType; this.paramTypes = paramTypes ?? new(); }

    public static string Fam(string t)
    {
        if (t == null) return null;
        return Base(t) switch
        {
            "datetime" or "date" => "date",
            "int" or "float" or "decimal" => "num",
            "bit" => "bit",
            "nvarchar" or "varchar" => "str",
            _ => null
        };
    }
    public static string Base(string t) { int p = t.IndexOf('('); return (p < 0 ? t : t[..p]).Trim().ToLowerInvariant(); }

    // ---- statements ----
    public Translated Statement(List<Node> s)
    {
        s = Pre(s);
        var tr = new Translated { Verb = Verb(s) };
        if (tr.Verb == "SELECT") tr.Items = SelectItems(s);
        tr.Sql = Render(Seq(s, false));
        return tr;
    }

    public string Expr(List<Node> s) => Render(Seq(Pre(s), false));

    // The statement's verb; a WITH statement's is the first SELECT, INSERT, UPDATE or DELETE.
    static string Verb(List<Node> s)
    {
        if (s.Count == 0) return "";
        if (s[0] is TokN { T.Upper: "WITH" })
            foreach (var n in s) if (n is TokN t && t.T.Upper is "SELECT" or "INSERT" or "UPDATE" or "DELETE") return t.T.Upper;
        return s[0] is TokN k ? k.T.Upper : "";
    }

    // Sequence-level rewrites on T-SQL nodes: TOP n -> LIMIT n, quoted aliases (AS 'x'), nested joins.
    List<Node> Pre(List<Node> src)
    {
        var s = new List<Node>(src);
        string limit = null;
        for (int i = 0; i < s.Count; i++)
        {
            // TOP n becomes a LIMIT at the end of the sequence. TOP ... PERCENT and WITH TIES are
            // not handled as in SQL Server, since their extra words stay in the statement.
            if (Lexer.IsKw(s[i], "TOP") && i > 0 && Lexer.IsKw(s[i - 1], "SELECT") && i + 1 < s.Count)
            {
                limit = Render(new List<Node> { s[i + 1] });
                s.RemoveRange(i, 2); i--; continue;
            }
            if (Lexer.IsKw(s[i], "AS") && i + 1 < s.Count && s[i + 1] is TokN { T.Kind: TokenKind.Str } a)
                s[i + 1] = new RawN(QuoteIdent(a.T.Text));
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
            if (Lexer.IsKw(s[i], "JOIN"))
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
            else if (Lexer.IsKw(s[i], "WHERE")) inSet = false;
            if (inSet && i >= 2 && Lexer.IsOp(s[i], "=") && (Lexer.IsKw(s[i - 2], "SET") || Lexer.IsOp(s[i - 2], ",")))
            {   // UPDATE ... SET col = value: only the value may be converted
                string ct = Fam(TypeOf(s[i - 1])), vt = Fam(TypeOf(s[i + 1]));
                if (ct != vt && ct is "date" or "bit" or "num") o[i + 1] = Wrap(ct switch { "date" => "ms_dt", "bit" => "ms_bit", _ => "ms_num" }, o[i + 1]);
                continue;
            }
            if (s[i] is not TokN { T.Kind: TokenKind.Op } op) { if (Lexer.IsKw(s[i], "BETWEEN") && i + 3 < s.Count && Lexer.IsKw(s[i + 2], "AND")) { Cmp(s, o, i - 1, i + 1); Cmp(s, o, i - 1, i + 3); } continue; }
            switch (op.T.Text)
            {
                case "=": case "<>": case "<": case ">": case "<=": case ">=": Cmp(s, o, i - 1, i + 1); break;
                case "-":
                    if (Fam(TypeOf(s[i - 1])) == "date" && Fam(TypeOf(s[i + 1])) == "date")
                    { o[i - 1] = new RawN("ms_datesub(" + Render(new List<Node> { o[i - 1] }) + ", " + Render(new List<Node> { o[i + 1] }) + ")", "datetime"); o[i] = o[i + 1] = new RawN(""); }
                    break;
                case "+":
                    string l = Fam(TypeOf(s[i - 1])), r = Fam(TypeOf(s[i + 1]));
                    if ((l == "str" && r is "str" or null) || (r == "str" && l == null)) o[i] = new RawN("||");
                    break;
            }
        }
        return o;
    }

    void Cmp(List<Node> s, List<Node> o, int li, int ri)
    {
        // (text columns are NOCASE, so text compares without regard to case)
        string l = Fam(TypeOf(s[li])), r = Fam(TypeOf(s[ri]));
        if (l == r) return;
        if (l == "date" || r == "date") { if (l == "date") o[ri] = Wrap("ms_dt", o[ri]); else o[li] = Wrap("ms_dt", o[li]); }
        else if (l == "num" && r == "str") o[ri] = Wrap("ms_num", o[ri]);
        else if (r == "num" && l == "str") o[li] = Wrap("ms_num", o[li]);
    }
    static Node Wrap(string f, Node n) => new RawN(f + "(" + Render(new List<Node> { n }) + ")");

    Node One(Node n) => n switch
    {
        GroupN g => new GroupN(Seq(g.Inner, true)),
        CallN c => Call(c),
        _ => n
    };

    string ArgSql(CallN c, int k) => Render(Seq(c.Args[k], true));
    string ArgType(CallN c, int k) => TypeSeq(c.Args[k]);
    // The date part argument of DATEADD / DATEPART, lowercase.
    static string Part(CallN c) => c.Args[0].Count == 1 && c.Args[0][0] is NameN nm ? nm.Last.ToLowerInvariant() : "";

    Node Call(CallN c)
    {
        int n = c.Args.Count;
        string Args() => string.Join(", ", Enumerable.Range(0, n).Select(k => ArgSql(c, k)));
        switch (c.Upper)
        {
            case "GETDATE": return new RawN("ms_now()");
            case "ISNULL":
                { string a1 = ArgSql(c, 1); if (Fam(ArgType(c, 0)) == "date" && Fam(ArgType(c, 1)) != "date") a1 = "ms_dt(" + a1 + ")"; return new RawN("ifnull(" + ArgSql(c, 0) + ", " + a1 + ")"); }
            case "CONCAT": return new RawN("ms_concat(" + Args() + ")");
            case "FORMAT": return new RawN($"ms_format({ArgSql(c, 0)}, {ArgSql(c, 1)})");
            case "DATEADD":   // dates are day numbers
                // Only day parts are translated. SQL Server's DATEADD also takes month, year, hour
                // and the other parts, which fail here with 155.
                if (Part(c) is "day" or "dd" or "d") return new RawN($"(ms_dt({ArgSql(c, 2)}) + {ArgSql(c, 1)})");
                throw new SqlError(155, $"DATEADD({Part(c)}, ...) is not supported by the stand-in.");
            case "DATEPART":
                // ms_weekday always numbers Sunday as 1 through Saturday as 7, as SQL Server does
                // under us_english defaults, but with no regard to SET DATEFIRST. Other DATEPART
                // parts fail here.
                if (Part(c) is "weekday" or "dw") return new RawN($"ms_weekday(ms_dt({ArgSql(c, 1)}))");
                throw new SqlError(155, $"DATEPART({Part(c)}, ...) is not supported by the stand-in.");
            case "NEWID": return new RawN("ms_newid()");
            case "SCOPE_IDENTITY": return new RawN("last_insert_rowid()");
            case "CAST":
                {
                    var a = c.Args[0]; int asAt = a.FindLastIndex(x => Lexer.IsKw(x, "AS"));
                    var e = a.Take(asAt).ToList();
                    return new RawN(CastTo(Render(Seq(e, true)), TypeSeq(e), TypeName(a[asAt + 1]), null));
                }
            case "CONVERT": return new RawN(CastTo(ArgSql(c, 1), ArgType(c, 1), TypeName(c.Args[0][0]), n > 2 ? ArgSql(c, 2) : null));
        }
        return new RawN(Render(new List<Node> { c.Fn }) + "(" + Args() + ")");
    }

    static string TypeName(Node n) => n switch
    {
        NameN nm => nm.Last.ToLowerInvariant(),
        CallN c => c.Fn.Last.ToLowerInvariant() + "(" + string.Join(",", c.Args.Select(a => Render(a))) + ")",
        _ => "nvarchar"
    };

    // CAST / CONVERT to float, date or a string type; a date converted to text takes a style (120).
    static string CastTo(string x, string srcType, string target, string style)
    {
        switch (Base(target))
        {
            case "float": return "CAST(" + x + " AS REAL)";
            case "date": return "ms_date(" + x + ")";
            case "nvarchar": case "varchar":
                // Without a style the call gets style 0, which Dates.Str rejects with error 281.
                // So CONVERT(varchar, date) with no style fails here, unlike SQL Server, which
                // applies its default style 0.
                string str = Fam(srcType) == "date" ? $"ms_datestr({x}, {style ?? "0"})" : "ms_str(" + x + ")";
                var parts = target.Split('(', ')');
                // Without a length the text is not truncated, while SQL Server's CAST and CONVERT
                // treat varchar and nvarchar with no length as length 30.
                return parts.Length > 1 && int.TryParse(parts[1], out int len) ? $"substr({str}, 1, {len})" : str;
        }
        // Targets such as int, decimal, datetime and bit fail here with 529, while SQL Server
        // converts to them.
        throw new SqlError(529, $"Conversion to {target} is not supported by the stand-in.");
    }

    // ---- types ----
    public string TypeOf(Node n)
    {
        switch (n)
        {
            case RawN r: return r.Type;
            case NameN nm: return colType(nm.Last);
            case GroupN g:
                if (g.Inner.Count > 0 && Lexer.IsKw(g.Inner[0], "SELECT")) { var it = SelectItems(g.Inner); return it != null && it.Count > 0 ? it[0].Type : null; }
                return TypeSeq(g.Inner);
            case CallN c: return CallType(c);
            case TokN t:
                switch (t.T.Kind)
                {
                    case TokenKind.Str: return "nvarchar";
                    // Decimal literals get precision 38 and the scale from their digits, so 1.25
                    // is decimal(38,2). SQL Server instead takes the precision from the digit
                    // count, making it numeric(3,2).
                    case TokenKind.Num: return t.T.Text.Contains('.') ? $"decimal(38,{t.T.Text.Length - t.T.Text.IndexOf('.') - 1})" : "int";
                    case TokenKind.Param: return paramTypes.TryGetValue(t.T.Text.ToLowerInvariant(), out var pt) ? pt : null;
                }
                return null;
        }
        return null;
    }

    string CallType(CallN c)
    {
        switch (c.Upper)
        {
            case "GETDATE": return "datetime";
            case "DATEADD": return Fam(TypeSeq(c.Args[2])) == "date" ? TypeSeq(c.Args[2]) : "datetime";
            case "COUNT": case "DATEPART": return "int";
            case "ISNULL": case "MAX": case "MIN": case "SUM":
                foreach (var a in c.Args) { var t = TypeSeq(a); if (t != null) return t; }
                return null;
            case "CAST":
                { var a = c.Args[0]; int asAt = a.FindLastIndex(x => Lexer.IsKw(x, "AS")); return asAt >= 0 && asAt + 1 < a.Count ? TypeName(a[asAt + 1]) : null; }
            case "CONVERT": return c.Args.Count > 0 && c.Args[0].Count > 0 ? TypeName(c.Args[0][0]) : null;
            case "CONCAT": case "FORMAT": return "nvarchar";
            case "SCOPE_IDENTITY": return "decimal(38,0)";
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
            if (n is TokN { T.Kind: TokenKind.Op }) { if (((TokN)n).T.Text is "=" or "<" or ">" or "<=" or ">=" or "<>") return "int"; continue; }
            if (n is TokN k && k.T.Kind == TokenKind.Ident && k.T.Upper is "AND" or "OR" or "NOT" or "IS" or "LIKE" or "IN" or "EXISTS" or "BETWEEN") return "int";
            var t = TypeOf(n); if (t == null) continue;
            any = true; var f = Fam(t); if (f != "str") allStr = false;
            int rk = f == "date" ? 9 : Base(t) switch { "float" => 8, "decimal" => 7, "int" => 5, "bit" => 3, _ => 1 };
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
        if (i < s.Count && Lexer.IsKw(s[i], "DISTINCT")) i++;
        int e = i;
        while (e < s.Count && !(s[e] is TokN t && t.T.Kind == TokenKind.Ident && t.T.Upper is "FROM" or "WHERE" or "GROUP" or "ORDER" or "UNION")) e++;
        var items = new List<Item>();
        foreach (var it in Lexer.Split(s.GetRange(i, e - i)))
        {
            if (it.Count == 0) continue;
            if (it.Count == 1 && Lexer.IsOp(it[0], "*")) return null;
            var x = new Item(); var expr = it;
            if (it.Count >= 3 && Lexer.IsKw(it[^2], "AS")) { x.Name = AliasName(it[^1]); expr = it.Take(it.Count - 2).ToList(); }
            else if (it.Count == 1 && it[0] is NameN nm) x.Name = nm.Last;
            x.Type = TypeSeq(expr);
            items.Add(x);
        }
        return items;
    }
    static string AliasName(Node n) => n switch { NameN nm => nm.Last, RawN r => r.Sql.Trim('"'), _ => "" };

    // ---- rendering ----
    public static string QuoteIdent(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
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
    // Drops the schema prefix (dbo.).
    static string RenderName(NameN nm)
    {
        var parts = nm.Parts.ToList();
        int dbo = parts.FindLastIndex(p => p.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase));
        // Only dbo and the parts before it are dropped. A name under another schema keeps its
        // prefix, which SQLite reads as a database name.
        if (dbo >= 0 && dbo < parts.Count - 1) parts.RemoveRange(0, dbo + 1);
        return string.Join(".", parts.Select(p => p.Kind == TokenKind.QIdent ? QuoteIdent(p.Text) : p.Text));
    }
    static string RenderTok(Tok t) => t.Kind switch
    {
        TokenKind.Str => "'" + t.Text.Replace("'", "''") + "'",
        TokenKind.QIdent => QuoteIdent(t.Text),
        TokenKind.Param => t.Text.ToLowerInvariant(),
        _ => t.Text
    };
}

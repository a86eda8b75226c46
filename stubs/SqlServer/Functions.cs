// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// Date representation, value conversions and the SQL functions registered on every SQLite
// connection (the translator emits calls to these ms_* functions).
//
// Dates are stored as REAL: days since 1900-01-01 with the time as the fraction, exactly what
// SQL Server's CAST(datetime AS float) gives. So GETDATE() - 1, end - start (days), comparisons,
// ORDER BY and ISNULL(date, 0) = 0 behave as in SQL Server.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Dates
{
    public static readonly DateTime Base = new(1900, 1, 1);
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture; // '/' and ':' separators, AM/PM

    public static double ToDays(DateTime d) => Math.Round((d - Base).Ticks / 10000.0) / 86400000.0;
    public static DateTime FromDays(double x) => Base.AddTicks((long)Math.Round(x * 86400000.0) * 10000);

    // The date text forms the app writes: ISO with or without time, yyyyMMdd and US month/day/year.
    static readonly string[] Formats = {
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyyMMdd",
        "M/d/yyyy", "M/d/yyyy h:mm tt", "M/d/yyyy h:mm:ss tt" };

    // Empty text is 1900-01-01, as in SQL Server; null when the text is no date.
    public static DateTime? Parse(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return Base;
        return DateTime.TryParseExact(s, Formats, Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    // Value (REAL days, INTEGER days, date text) -> day number; throws like SQL Server on bad text.
    public static object ToDayNumber(object v)
    {
        switch (v)
        {
            case null: return null;
            case long l: return (double)l;
            case string s:
                var d = Parse(s);
                if (d == null) throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                return ToDays(d.Value);
        }
        return v;
    }
    public static DateTime ToDate(object v) => FromDays(Convert.ToDouble(ToDayNumber(v)));

    // CONVERT(varchar, date, style) for the styles the app uses.
    public static string Str(DateTime d, int style) => style switch
    {
        120 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        _ => throw new SqlError(281, $"Date style {style} is not supported by the stand-in.")
    };
}

// A T-SQL error with its SQL Server message number.
sealed class SqlError : Exception { public int Number; public SqlError(int n, string m) : base(m) { Number = n; } }

static class Conv
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Num(object v)
    {
        if (v is string s)
        {
            s = s.Trim();
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out var l)) return l;
            if (double.TryParse(s, NumberStyles.Float, Inv, out var d)) return d;
        }
        return v;
    }
    public static object Bit(object v) => v switch
    {
        null => null,
        long l => l != 0 ? 1L : 0L,
        double d => d != 0 ? 1L : 0L,
        string s => s.Trim().ToLowerInvariant() switch
        {
            "true" => 1L, "false" => 0L,
            var t when double.TryParse(t, NumberStyles.Float, Inv, out var x) => x != 0 ? 1L : 0L,
            _ => throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type bit.")
        },
        _ => v
    };
    public static string Str(object v) => v switch
    {
        null => null,
        string s => s,
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(Inv) : d.ToString("G15", Inv),
        long l => l.ToString(Inv),
        _ => Convert.ToString(v, Inv)
    };

    // SQLite value -> CLR value of the given SQL Server type (as SqlClient returns it).
    public static object To(object v, string tsql)
    {
        if (v == null || v is DBNull) return null;
        switch (Translator.Base(tsql))
        {
            case "int": return (int)ToLong(v);
            case "bit": return Convert.ToInt64(Bit(v)) != 0;
            case "float": return ToDouble(v);
            case "decimal": return Convert.ToDecimal(v is long l ? l : ToDouble(v));
            case "datetime": return Dates.ToDate(v);
            default: return Str(v);
        }
    }
    static long ToLong(object v) => v switch
    {
        long l => l, double d => (long)Math.Truncate(d),
        string s when s.Trim().Length == 0 => 0L,
        string s => Num(s) is var n && n is long nl ? nl : n is double nd ? (long)Math.Truncate(nd) : throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type int."),
        _ => Convert.ToInt64(v)
    };
    static double ToDouble(object v) => v switch
    {
        long l => l, double d => d,
        string s when s.Trim().Length == 0 => 0.0,
        string s => double.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : throw new SqlError(8114, "Error converting data type nvarchar to float."),
        _ => Convert.ToDouble(v)
    };
}

static class Functions
{
    static object NullIfDbNull(object v) => v is DBNull ? null : v;
    static string ToStringOrNull(object v) => Conv.Str(NullIfDbNull(v));

    public static void Register(SqliteConnection c)
    {
        c.CreateFunction("ms_now", () => Dates.ToDays(DateTime.Now));
        c.CreateFunction("ms_dt", (object v) => Dates.ToDayNumber(NullIfDbNull(v)), true);
        c.CreateFunction("ms_datesub", (object a, object b) => NullIfDbNull(a) == null || NullIfDbNull(b) == null ? null : (object)(Math.Round((Convert.ToDouble(Dates.ToDayNumber(NullIfDbNull(a))) - Convert.ToDouble(Dates.ToDayNumber(NullIfDbNull(b)))) * 86400000.0) / 86400000.0), true);
        c.CreateFunction("ms_date", (object v) => Dates.ToDayNumber(NullIfDbNull(v)) is double d ? (object)Math.Floor(d) : null, true);
        c.CreateFunction("ms_num", (object v) => Conv.Num(NullIfDbNull(v)), true);
        c.CreateFunction("ms_bit", (object v) => Conv.Bit(NullIfDbNull(v)), true);
        c.CreateFunction("ms_str", (object v) => ToStringOrNull(v), true);
        c.CreateFunction("ms_concat", (object[] a) => string.Concat(a.Select(x => ToStringOrNull(x) ?? "")), true);
        c.CreateFunction("ms_datestr", (object v, long style) => NullIfDbNull(v) == null ? null : Dates.Str(Dates.ToDate(NullIfDbNull(v)), (int)style), true);
        c.CreateFunction("ms_format", (object v, string fmt) => NullIfDbNull(v) == null ? null : Dates.ToDate(NullIfDbNull(v)).ToString(fmt, Dates.Inv), true);
        c.CreateFunction("ms_weekday", (object d) => NullIfDbNull(d) == null ? null : (object)((long)Dates.ToDate(NullIfDbNull(d)).DayOfWeek + 1), true);
        c.CreateFunction("ms_newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
    }
}

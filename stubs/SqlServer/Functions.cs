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
    public static readonly CultureInfo Us = MakeUs();
    static CultureInfo MakeUs()
    {
        var c = (CultureInfo)CultureInfo.InvariantCulture.Clone(); var f = c.DateTimeFormat;
        f.ShortDatePattern = "M/d/yyyy"; f.LongDatePattern = "dddd, MMMM d, yyyy"; f.ShortTimePattern = "h:mm tt";
        f.LongTimePattern = "h:mm:ss tt"; f.FullDateTimePattern = "dddd, MMMM d, yyyy h:mm:ss tt"; f.MonthDayPattern = "MMMM d";
        return c;
    }

    public static double ToDays(DateTime d) => Math.Round((d - Base).Ticks / 10000.0) / 86400000.0;
    public static DateTime FromDays(double x) => Base.AddTicks((long)Math.Round(x * 86400000.0) * 10000);

    static readonly string[] Formats = {
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", "yyyyMMdd", "yyyyMMdd HH:mm", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF",
        "M/d/yyyy", "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm tt", "M/d/yyyy h:mm:ss tt", "M/d/yyyy h:mmtt", "M/d/yyyy H:mm:ss.FFF",
        "M-d-yyyy", "M.d.yyyy", "yyyy/M/d", "yyyy/M/d H:mm:ss", "MMM d yyyy", "MMM d yyyy h:mmtt", "MMM d yyyy h:mm tt", "MMMM d, yyyy", "d MMM yyyy",
        "H:mm", "H:mm:ss", "H:mm:ss.FFFFFFF", "h:mm tt", "h:mm:ss tt", "h:mmtt" };

    public static DateTime? Parse(string s, int style = 0)
    {
        s = System.Text.RegularExpressions.Regex.Replace(s.Trim(), @"\s+", " ");
        if (s.Length == 0) return Base;
        if (style is 103 or 3 or 104 or 4 or 105 or 5)
        {
            if (DateTime.TryParseExact(s, new[] { "d/M/yyyy", "d.M.yyyy", "d-M-yyyy", "d/M/yy", "d.M.yy", "d/M/yyyy H:mm:ss" }, Us, DateTimeStyles.AllowWhiteSpaces, out var e)) return e;
        }
        if (DateTime.TryParseExact(s, Formats, Us, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out var d))
            return d.Year == 1 ? Base + d.TimeOfDay : d;
        if (DateTime.TryParse(s, Us, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        return null;
    }

    // Value (REAL days, INTEGER days, date text) -> day number; throws like SQL Server on bad text.
    public static object ToDayNumber(object v, int style = 0)
    {
        switch (v)
        {
            case null: case DBNull: return null;
            case long l: return (double)l;
            case double x: return x;
            case string s:
                var d = Parse(s, style);
                if (d == null) throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                return ToDays(d.Value);
            case byte[]: throw new SqlError(529, "Explicit conversion from data type varbinary to datetime is not allowed.");
        }
        return v;
    }
    public static DateTime ToDate(object v, int style = 0) => FromDays(Convert.ToDouble(ToDayNumber(v, style)));

    public static string Str(DateTime d, int style)
    {
        string Mon() => d.ToString("MMM", Us);
        string h12 = d.ToString("%h", Us).PadLeft(2) + ":" + d.ToString("mm", Us);
        return style switch
        {
            1 => d.ToString("MM/dd/yy", Us), 101 => d.ToString("MM/dd/yyyy", Us),
            2 => d.ToString("yy.MM.dd", Us), 102 => d.ToString("yyyy.MM.dd", Us),
            3 => d.ToString("dd/MM/yy", Us), 103 => d.ToString("dd/MM/yyyy", Us),
            4 => d.ToString("dd.MM.yy", Us), 104 => d.ToString("dd.MM.yyyy", Us),
            5 => d.ToString("dd-MM-yy", Us), 105 => d.ToString("dd-MM-yyyy", Us),
            6 => d.ToString("dd MMM yy", Us), 106 => d.ToString("dd MMM yyyy", Us),
            7 => d.ToString("MMM dd, yy", Us), 107 => d.ToString("MMM dd, yyyy", Us),
            8 or 108 or 24 => d.ToString("HH:mm:ss", Us),
            10 => d.ToString("MM-dd-yy", Us), 110 => d.ToString("MM-dd-yyyy", Us),
            11 => d.ToString("yy/MM/dd", Us), 111 => d.ToString("yyyy/MM/dd", Us),
            12 => d.ToString("yyMMdd", Us), 112 => d.ToString("yyyyMMdd", Us),
            14 or 114 => d.ToString("HH:mm:ss:fff", Us),
            20 or 120 => d.ToString("yyyy-MM-dd HH:mm:ss", Us),
            21 or 121 or 25 => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Us),
            23 => d.ToString("yyyy-MM-dd", Us),
            126 or 127 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Us),
            9 or 109 => Mon() + " " + d.Day.ToString().PadLeft(2) + " " + d.Year + " " + d.ToString("%h", Us).PadLeft(2) + d.ToString(":mm:ss:fff", Us) + d.ToString("tt", Us),
            _ => Mon() + " " + d.Day.ToString().PadLeft(2) + " " + d.Year + " " + h12 + d.ToString("tt", Us),
        };
    }

    static DateTime Trunc(DateTime d, string part) => part switch
    {
        "year" or "yy" or "yyyy" => new DateTime(d.Year, 1, 1),
        "quarter" or "qq" or "q" => new DateTime(d.Year, (d.Month - 1) / 3 * 3 + 1, 1),
        "month" or "mm" or "m" => new DateTime(d.Year, d.Month, 1),
        "week" or "wk" or "ww" => d.Date.AddDays(-(int)d.DayOfWeek),
        "hour" or "hh" => d.Date.AddHours(d.Hour),
        "minute" or "mi" or "n" => d.Date.AddHours(d.Hour).AddMinutes(d.Minute),
        "second" or "ss" or "s" => d.Date.AddHours(d.Hour).AddMinutes(d.Minute).AddSeconds(d.Second),
        "millisecond" or "ms" => d,
        _ => d.Date
    };
    public static DateTime Add(string part, double n, DateTime d)
    {
        int k = (int)Math.Truncate(n);
        return part switch
        {
            "year" or "yy" or "yyyy" => d.AddYears(k), "quarter" or "qq" or "q" => d.AddMonths(3 * k), "month" or "mm" or "m" => d.AddMonths(k),
            "week" or "wk" or "ww" => d.AddDays(7 * k), "hour" or "hh" => d.AddHours(k), "minute" or "mi" or "n" => d.AddMinutes(k),
            "second" or "ss" or "s" => d.AddSeconds(k), "millisecond" or "ms" => d.AddMilliseconds(k), _ => d.AddDays(k)
        };
    }
    public static long Diff(string part, DateTime a, DateTime b)
    {
        DateTime x = Trunc(a, part), y = Trunc(b, part);
        return part switch
        {
            "year" or "yy" or "yyyy" => y.Year - x.Year,
            "quarter" or "qq" or "q" => (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3,
            "month" or "mm" or "m" => (y.Year - x.Year) * 12 + y.Month - x.Month,
            "week" or "wk" or "ww" => (long)Math.Round((y - x).TotalDays / 7),
            "hour" or "hh" => (long)Math.Round((y - x).TotalHours), "minute" or "mi" or "n" => (long)Math.Round((y - x).TotalMinutes),
            "second" or "ss" or "s" => (long)Math.Round((y - x).TotalSeconds), "millisecond" or "ms" => (long)Math.Round((b - a).TotalMilliseconds),
            _ => (long)Math.Round((y - x).TotalDays)
        };
    }
    public static long Part(string part, DateTime d) => part switch
    {
        "year" or "yy" or "yyyy" => d.Year, "quarter" or "qq" or "q" => (d.Month - 1) / 3 + 1, "month" or "mm" or "m" => d.Month,
        "dayofyear" or "dy" or "y" => d.DayOfYear, "weekday" or "dw" => (int)d.DayOfWeek + 1,
        "week" or "wk" or "ww" => (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1,
        "hour" or "hh" => d.Hour, "minute" or "mi" or "n" => d.Minute, "second" or "ss" or "s" => d.Second, "millisecond" or "ms" => d.Millisecond,
        _ => d.Day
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
        null or DBNull => null,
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
    public static object Time(object v) => v switch
    {
        null or DBNull => null,
        double d => Dates.FromDays(d).TimeOfDay.ToString(@"hh\:mm\:ss"),
        long => "00:00:00",
        string s => (Dates.Parse(s) ?? throw new SqlError(241, "Conversion failed when converting date and/or time from character string.")).TimeOfDay.ToString(@"hh\:mm\:ss\.FFFFFFF").TrimEnd('.'),
        _ => v
    };
    public static string Str(object v) => v switch
    {
        null or DBNull => null,
        string s => s,
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(Inv) : d.ToString("G15", Inv),
        long l => l.ToString(Inv),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, Inv)
    };

    // SQLite value -> CLR value of the given SQL Server type (as SqlClient returns it).
    public static object To(object v, string tsql)
    {
        if (v == null || v is DBNull) return null;
        switch (Translator.Base(tsql))
        {
            case "int": return (int)ToLong(v);
            case "bigint": return ToLong(v);
            case "smallint": return (short)ToLong(v);
            case "tinyint": return (byte)ToLong(v);
            case "bit": return Convert.ToInt64(Bit(v)) != 0;
            case "float": return ToDouble(v);
            case "real": return (float)ToDouble(v);
            case "decimal": case "numeric": case "money": case "smallmoney": return v is string s ? decimal.Parse(s, NumberStyles.Float, Inv) : Convert.ToDecimal(v is long l ? l : ToDouble(v));
            case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset": return Dates.ToDate(v);
            case "date": return Dates.ToDate(v).Date;
            case "time": return TimeSpan.Parse((string)Time(v), Inv);
            case "uniqueidentifier": return v is byte[] g ? new Guid(g) : Guid.Parse(Str(v));
            case "varbinary": case "binary": case "image": return v is byte[] b ? b : System.Text.Encoding.UTF8.GetBytes(Str(v));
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
        string s => double.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : throw new SqlError(8114, $"Error converting data type nvarchar to float."),
        _ => Convert.ToDouble(v)
    };

    // CLR parameter value -> SQLite value.
    public static object ToSqlite(object v) => v switch
    {
        null or DBNull => DBNull.Value,
        DateTime d => Dates.ToDays(d),
        DateTimeOffset o => Dates.ToDays(o.DateTime),
        TimeSpan t => t.ToString(@"hh\:mm\:ss\.FFFFFFF").TrimEnd('.'),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        float f => (double)f,
        Guid g => g.ToString().ToUpperInvariant(),
        int or short or byte or long => Convert.ToInt64(v),
        _ => v
    };
}

static class Functions
{
    static object N(object v) => v is DBNull ? null : v;
    static string S(object v) => Conv.Str(N(v));

    public static void Register(SqliteConnection c)
    {
        c.CreateFunction("ms_now", () => Dates.ToDays(DateTime.Now));
        c.CreateFunction("ms_utcnow", () => Dates.ToDays(DateTime.UtcNow));
        c.CreateFunction("ms_dt", (object v) => Dates.ToDayNumber(N(v)), true);
        c.CreateFunction("ms_dt", (object v, object style) => Dates.ToDayNumber(N(v), Convert.ToInt32(N(style) ?? 0)), true);
        c.CreateFunction("ms_datesub", (object a, object b) => N(a) == null || N(b) == null ? null : (object)(Math.Round((Convert.ToDouble(Dates.ToDayNumber(N(a))) - Convert.ToDouble(Dates.ToDayNumber(N(b)))) * 86400000.0) / 86400000.0), true);
        c.CreateFunction("ms_date", (object v) => Dates.ToDayNumber(N(v)) is double d ? (object)Math.Floor(d) : null, true);
        c.CreateFunction("ms_time", (object v) => Conv.Time(N(v)), true);
        c.CreateFunction("ms_num", (object v) => Conv.Num(N(v)), true);
        c.CreateFunction("ms_bit", (object v) => Conv.Bit(N(v)), true);
        c.CreateFunction("ms_str", (object v) => S(v), true);
        c.CreateFunction("ms_objname", (object v) => S(v)?.Replace("[", "").Replace("]", "").Split('.')[^1], true);
        c.CreateFunction("ms_concat", (object[] a) => string.Concat(a.Select(x => S(x) ?? "")), true);
        c.CreateFunction("ms_datestr", (object v, object style) => N(v) == null ? null : Dates.Str(Dates.ToDate(N(v)), Convert.ToInt32(N(style) ?? 0)), true);
        c.CreateFunction<object, object, long, object>("ms_format", (v, fmt, isDate) =>
        {
            v = N(v); if (v == null) return null; string f = S(fmt);
            if (isDate != 0 || v is string) return Dates.ToDate(v).ToString(f, Dates.Us);
            return v is long l ? l.ToString(f, Dates.Us) : Convert.ToDouble(v).ToString(f, Dates.Us);
        }, true);
        c.CreateFunction("ms_dateadd", (string part, object n, object d) => N(d) == null || N(n) == null ? null : (object)Dates.ToDays(Dates.Add(part, Convert.ToDouble(Conv.Num(N(n))), Dates.ToDate(N(d)))), true);
        c.CreateFunction("ms_datediff", (string part, object a, object b) => N(a) == null || N(b) == null ? null : (object)Dates.Diff(part, Dates.ToDate(N(a)), Dates.ToDate(N(b))), true);
        c.CreateFunction("ms_datepart", (string part, object d) => N(d) == null ? null : (object)Dates.Part(part, Dates.ToDate(N(d))), true);
        c.CreateFunction("ms_datename", (string part, object d) => N(d) == null ? null : part is "month" or "mm" or "m" ? Dates.ToDate(N(d)).ToString("MMMM", Dates.Us) : part is "weekday" or "dw" ? Dates.ToDate(N(d)).ToString("dddd", Dates.Us) : Dates.Part(part, Dates.ToDate(N(d))).ToString(), true);
        c.CreateFunction("ms_eomonth", (object d) => N(d) == null ? null : (object)Dates.ToDays(new DateTime(Dates.ToDate(N(d)).Year, Dates.ToDate(N(d)).Month, 1).AddMonths(1).AddDays(-1)), true);
        c.CreateFunction("ms_datefromparts", (long y, long m, long d) => Dates.ToDays(new DateTime((int)y, (int)m, (int)d)), true);
        c.CreateFunction("ms_newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        c.CreateFunction("ms_charindex", (object sub, object s) => N(sub) == null || N(s) == null ? null : (object)(long)(S(s).IndexOf(S(sub), StringComparison.OrdinalIgnoreCase) + 1), true);
        c.CreateFunction("ms_charindex", (object sub, object s, long start) => N(sub) == null || N(s) == null ? null : (object)(long)(S(s).IndexOf(S(sub), (int)Math.Clamp(start - 1, 0, S(s).Length), StringComparison.OrdinalIgnoreCase) + 1), true);
        c.CreateFunction("ms_right", (object s, long n) => N(s) == null ? null : S(s).Length <= n ? S(s) : S(s).Substring(S(s).Length - (int)Math.Max(0, n)), true);
        c.CreateFunction("ms_ceiling", (object v) => N(v) is long l ? l : N(v) == null ? null : (object)Math.Ceiling(Convert.ToDouble(Conv.Num(N(v)))), true);
        c.CreateFunction("ms_floor", (object v) => N(v) is long l ? l : N(v) == null ? null : (object)Math.Floor(Convert.ToDouble(Conv.Num(N(v)))), true);
        c.CreateFunction("ms_isnumeric", (object v) => N(v) is long or double || Conv.Num(N(v)) is long or double ? 1L : 0L, true);
    }
}

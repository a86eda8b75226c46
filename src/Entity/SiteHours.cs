/*
 * Loads, saves and expands a site's opening hours kept in the SiteHours table, where rows with a
 * days value hold weekly hours for a weekday and rows with a dates value hold hours for one date.
 * GetSiteOpenHours maps the calendar's crn to a site and term, fetches both kinds of row, then
 * walks the requested range one day at a time, choosing a scheduled row, a copy of the weekday row
 * or a closed placeholder. convertSiteHoursIntoJsonString turns one such day into calendar JSON
 * that covers its closed spans. Save inserts or updates by whether the id is positive, and every
 * database call opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using ThreeDLabManager.Models;
using System.Configuration;
using log4net;
namespace ThreeDLabManager.Entity
{
    /// <summary>
    /// One hours row: a weekly row is matched by Days and a scheduled row by Dates, and both carry
    /// OpenTime and CloseTime as time text.
    /// </summary>
    public class SiteHours
    {
        public int SiteHoursId { get; set; }
        public string HoursType { get; set; }
        /// <summary>
        /// Weekday number compared with DayOfWeek, so Sunday is 0 and Saturday is 6; it stays -1
        /// for rows built without a days value.
        /// </summary>
        public int Days { get; set; }
        public DateTime Dates { get; set; }
        /// <summary>
        /// OpenTime and CloseTime are compared as strings when JSON is built, so they order by time
        /// only in the same zero-padded form, as in 09:00:00 before 17:00:00.
        /// </summary>
        public string OpenTime { get; set; }
        public string CloseTime { get; set; }
        public string Comments { get; set; }
        public string SiteKeyId { get; set; }
        public int TermKeyId { get; set; }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read once, when the type is first used; if the connection string entry is missing, type
        /// initialization fails and no member of the class can be used.
        /// </summary>
        private static string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        public SiteHours()
        {
            //Even though this is the initial value, if an sql update is done on a null, it won't save and may give an error.
            //Setting it up doesn't harm anything.
            Days = -1;
        }
        internal int Save()
        {
            return Save(this);
        }
        /// <summary>
        /// Returns the row id: the existing id after an update, the new identity after an insert,
        /// or -1 if either fails.
        /// </summary>
        internal static int Save(SiteHours sh)
        {
            if (sh.SiteHoursId > 0) //update
            {
                return sh.Update();
            }
            else //insert
            {
                return sh.Insert();
            }
        }
        private static SqlParameter Param(string name, string value)
        {
            // A null text value is stored as an empty string.
            return new SqlParameter(name, value ?? "");
        }
        /// <summary>
        /// A fresh array is built for every command, because a SqlParameter can belong to only one
        /// command's parameter collection at a time.
        /// </summary>
        private SqlParameter[] GetTextParameters()
        {
            return new SqlParameter[]
            {
                Param("@hoursType", HoursType),
                Param("@openTime", OpenTime),
                Param("@closeTime", CloseTime),
                Param("@comments", Comments),
                Param("@siteKeyId", SiteKeyId)
            };
        }
        /// <summary>
        /// Opens a connection for this one command and closes it through the using blocks, even
        /// when the query throws.
        /// </summary>
        private static object ExecuteScalar(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand comm = new SqlCommand(sql, conn))
            {
                comm.Parameters.AddRange(parameters);
                conn.Open();
                return comm.ExecuteScalar();
            }
        }
        private static int ExecuteNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand comm = new SqlCommand(sql, conn))
            {
                comm.Parameters.AddRange(parameters);
                conn.Open();
                return comm.ExecuteNonQuery();
            }
        }
        private int Insert()
        {
            int id = -1;
            // The days and dates values are written into the SQL text by the Utility helpers
            // rather than passed as parameters; Dates.Date drops the time, so the date is stored
            // at midnight.
            string days = Utility.GetSqlNullableIntString(Days);
            string dates;
            {
                dates = Utility.GetSqlNullableDateTimeString(Dates.Date);
            }
            string sql = "INSERT INTO SiteHours (hoursType, [days], dates, openTime, closeTime, comments, siteKeyId, termKeyId, lastUpdated)";
            sql = sql + " VALUES (@hoursType, "  + days + ", " + dates + ", @openTime, @closeTime, @comments, ";
            sql = sql + "@siteKeyId, " + TermKeyId + ", GETDATE())";
            try
            {
                // The new key is the identity the insert itself made, read in the same batch.
                object scalar = ExecuteScalar(sql + "; SELECT SCOPE_IDENTITY()", GetTextParameters());
                int newId;
                // The id stays -1 when no key comes back or the insert throws. Callers get
                // -1 on any failure.
                if ((scalar != null) && Int32.TryParse(scalar.ToString(), out newId))
                {
                    id = newId;
                }
            }
            catch (Exception ex)
            {
                log.Error("INSERT error " + sql, ex);
            }
            return id;
        }
        private int Update()
        {
            int id = -1;
            string days = Utility.GetSqlNullableIntString(Days);
            string dates;
            dates = Utility.GetSqlNullableDateTimeString(Dates.Date);
            string sql = "UPDATE SiteHours SET hoursType = @hoursType, days = " + days + ", dates = " + dates;
            sql = sql + ", openTime = @openTime, closeTime = @closeTime, comments = @comments";
            sql = sql + ", siteKeyId = @siteKeyId, termKeyId = " + TermKeyId + ", lastUpdated = GETDATE() " +
                " WHERE siteHoursKeyId = " + SiteHoursId;
            try
            {
                // The affected row count is not checked, so the id is returned even when no row
                // has that siteHoursKeyId.
                ExecuteNonQuery(sql, GetTextParameters());
                id = SiteHoursId;
            }
            catch (Exception ex)
            {
                log.Error("UPDATE error " + sql, ex);
            }
            return id;
        }
        /// <summary>
        /// Builds one entry per day from start up to, but not including, end; for example, start on
        /// a Monday and end on the following Thursday give entries for Monday, Tuesday and
        /// Wednesday. The crn and term come from a new CalendarState.
        /// </summary>
        public static IEnumerable<SiteHours> GetSiteOpenHours(DateTime start, DateTime end)
        {
            CalendarState calendarState = new CalendarState();
            List<SiteHours> sh = new List<SiteHours>();
            DateTime current = start;
            string crn = calendarState.CrnCode;
            Term term = Term.GetTermFromTermKeyId(calendarState.TermId);
            List<SiteHours> normal = GetNormalOpenHours(crn);
            List<SiteHours> schedule = GetScheduledOpenHours(crn, start, end);
            // schedIndex moves only forward through the date-ordered schedule, so each scheduled
            // row is looked at once over the whole walk.
            int schedIndex = 0;
            int count = schedule.Count;
            while (current.CompareTo(end) < 0)
            {
                //Clone the normal open hours;
                //Check to see if there is any scheduled open hours < current
                //  if so push those in
                //  else push the normal open hours in
                SiteHours item = new SiteHours();
                // DayOfWeek runs from Sunday = 0 to Saturday = 6, as days does. normalIndex is the index of
                // the normal row for this weekday, or -1 when the site has none for it.
                int normalIndex = normal.FindIndex(n => n.Days == (int) current.DayOfWeek);
                //Use a holiday, the non-term time, so that nothing is displayed
                if ((current.CompareTo(term.TermStart) < 0) || (current.CompareTo(term.TermEnd) > 0))
                {
                    item.SiteHoursId = 0;
                    item.HoursType = "Normal";
                    item.Dates = new DateTime(current.Ticks);
                    item.OpenTime = "12:00:00";
                    item.CloseTime = "12:00:00";
                    item.Comments = "Not in current term.";
                }
                else
                {
                    // Once the schedule is used up, every remaining in-term day falls to the
                    // normal weekday row.
                    if (count > schedIndex)
                    {
                        // The schedule is ordered by date and is read one entry per day. A
                        // scheduled entry dated on or before the current day replaces that day's
                        // normal hours, and the index then moves past it and past any other entry
                        // for the same day.
                        if (schedule[schedIndex].Dates.CompareTo(current) <= 0)
                        {
                            // The scheduled object itself is added, so it keeps its stored date
                            // and the Days value of -1, since the scheduled query does not read
                            // days.
                            item = schedule[schedIndex];
                            schedIndex++;
                            // When two scheduled rows share a day, only the first is used and the
                            // rest are skipped.
                            while ((count > schedIndex) && (schedule[schedIndex].Dates.CompareTo(current) <= 0))
                            {
                                schedIndex++;
                            }
                        }
                        else
                        {
                            // With no weekly row for this weekday the day gets the same
                            // placeholder as out-of-term days; its equal open and close times make
                            // the JSON cover the whole day.
                            if ((normalIndex < 0) || (normal[normalIndex] == null))
                            {
                                item.SiteHoursId = 0;
                                item.HoursType = "Normal";
                                item.Dates = new DateTime(current.Ticks);
                                item.OpenTime = "12:00:00";
                                item.CloseTime = "12:00:00";
                                item.Comments = "Not in current term.";
                            }
                            else
                            {
                                //Retrieve the normal one
                                item = (SiteHours)normal[normalIndex].MemberwiseClone();
                                item.Dates = new DateTime(current.Ticks);
                            }
                        }
                    }
                    else
                    {
                        if ((normalIndex < 0) || (normal[normalIndex] == null))
                        {
                            item.SiteHoursId = 0;
                            item.HoursType = "Normal";
                            item.Dates = new DateTime(current.Ticks);
                            item.OpenTime = "12:00:00";
                            item.CloseTime = "12:00:00";
                            item.Comments = "Not in current term.";
                        }
                        else
                        {
                            //Retrieve the normal one
                            item = (SiteHours)normal[normalIndex].MemberwiseClone();
                            item.Dates = new DateTime(current.Ticks);
                        }
                    }
                }
                sh.Add(item);
                current = current.AddDays(1.0);
            }
            return sh;
        }
        /// <summary>
        /// Resolves the crn to its lab's siteKeyId and its termKeyId; when the crn is not found,
        /// the site becomes an empty string and the term -1, and the query still runs with them.
        /// </summary>
        internal static List<SiteHours> GetScheduledOpenHours(string crn, DateTime start, DateTime end)
        {
            string site = "";
            int term;
            object scalar = ExecuteScalar("SELECT siteKeyId FROM crn INNER JOIN Lab ON crn.LabKeyId = Lab.LabKeyId WHERE crn = @crn", Param("@crn", crn));
            if (scalar == null)
            {
                scalar = "";
            }
            site = scalar.ToString();

            scalar = ExecuteScalar("SELECT termKeyId FROM crn WHERE crn = @crn", Param("@crn", crn)); 
            if ((scalar == null) || (!Int32.TryParse(scalar.ToString(), out term)))
                {
                    term = -1;
                }
             return GetScheduledOpenHours(site, term, start, end);
        }
        internal static List<SiteHours> GetScheduledOpenHours( string site, int term, DateTime start, DateTime end)
        {
            List<SiteHours> sh = new List<SiteHours>();

            // yyyyMMdd text drops the time of day, so a start on Monday afternoon still matches
            // rows dated Monday, and the end date itself is excluded by the < comparison.
            string startText = start.ToString("yyyyMMdd");
            string endText = end.ToString("yyyyMMdd");
            
            string sql = "SELECT siteHoursKeyId, hoursType, dates, openTime, closeTime, comments FROM SiteHours ";
            sql = sql + " WHERE dates IS NOT NULL AND dates >= @start AND dates < @end AND termKeyId = " + term;
            sql = sql + " AND siteKeyId = @site ORDER BY dates";
            
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand comm = new SqlCommand(sql, conn);
            comm.Parameters.AddWithValue("@start", startText);
            comm.Parameters.AddWithValue("@end", endText);
            comm.Parameters.Add(Param("@site", site));
            try
            {
                conn.Open();
                SqlDataReader reader = comm.ExecuteReader();
                while (reader.Read())
                {
                    SiteHours item = new SiteHours();
                    // These direct casts need non-NULL column values; a DBNull cannot be cast to
                    // int, string or DateTime.
                    item.SiteHoursId = (int)reader["siteHoursKeyId"];
                    item.HoursType = (string)reader["hoursType"];
                    item.Dates = (DateTime)reader["dates"];
                    item.OpenTime = reader["openTime"].ToString();
                    item.CloseTime = reader["closeTime"].ToString();
                    item.Comments = reader["comments"].ToString();
                    sh.Add(item);
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            return sh;
        }
        /// <summary>
        /// Same crn-to-site-and-term lookup as the scheduled overload, with the same empty string
        /// and -1 when the crn is not found.
        /// </summary>
        internal static List<SiteHours> GetNormalOpenHours(string crn)
        {
            string site = "";
            int term;
            object scalar = ExecuteScalar("SELECT siteKeyId FROM crn INNER JOIN Lab ON crn.LabKeyId = Lab.LabKeyId WHERE crn = @crn", Param("@crn", crn));
            if (scalar == null)
            {
                scalar = "";
            }
            site = scalar.ToString();

            scalar = ExecuteScalar("SELECT termKeyId FROM crn WHERE crn = @crn", Param("@crn", crn));
            if ((scalar == null) || (!Int32.TryParse(scalar.ToString(), out term)))
            {
                term = -1;
            }
            return GetNormalOpenHours(site, term);
        }
        /// <summary>
        /// Returns only weekly rows, meaning rows with days set, ordered by days.
        /// </summary>
        private static List<SiteHours> GetNormalOpenHours(string siteKeyId, int termId)
        {
            // The dates column is selected but not read, so Dates stays at its default on weekly
            // rows until GetSiteOpenHours sets it on the copy.
            List<SiteHours> sh = new List<SiteHours>();
            SqlConnection conn = new SqlConnection(connectionString);
            string sql = "SELECT siteHoursKeyId, hoursType, days, dates, openTime, closeTime, comments, siteKeyId, termKeyId FROM SiteHours ";
            sql = sql + " WHERE days IS NOT NULL AND siteKeyId  = @siteKeyId AND termKeyId  = " + termId + " ORDER BY days";
            SqlCommand comm = new SqlCommand(sql, conn);
            comm.Parameters.Add(Param("@siteKeyId", siteKeyId));
            try
            {
                conn.Open();
                SqlDataReader reader = comm.ExecuteReader();
                while (reader.Read())
                {
                    SiteHours item = new SiteHours();
                    item.SiteHoursId = (int)reader["siteHoursKeyId"];
                    item.HoursType = (string)reader["hoursType"];
                    // The days IS NOT NULL filter is what makes this cast safe.
                    item.Days = (int)reader["days"];
                    
                    //We aren't checking that Start < Finish.  That is done on input

                    item.OpenTime = reader["openTime"].ToString();  
                    item.CloseTime = reader["closeTime"].ToString();  
                    item.Comments = reader["comments"].ToString();
                    item.SiteKeyId = reader["siteKeyId"].ToString();
                    item.TermKeyId = (int)reader["termKeyId"];
                    sh.Add(item);
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            return sh;
        }
        /// <summary>
        /// Returns JSON for the closed parts of this day, shown as background blocks unless
        /// background is false. For example, 09:00:00 to 17:00:00 on day D gives two blocks, from D
        /// at 00:00 to D at 09:00:00 and from D at 17:00:00 to D plus one day at 00:00.
        /// </summary>
        public string convertSiteHoursIntoJsonString(bool background = true)
        {
            string json_sh;
            string date_sh = Dates.ToString("yyyy-MM-dd");
            // Dates is shifted forward to format the next day, then shifted back on the next
            // lines, so the object is changed only during this call.
            Dates = Dates.AddDays(1.0);
            string dates_sh_plus1day = Dates.ToString("yyyy-MM-dd");
            Dates = Dates.AddDays(-1.0); // to go back to old date so it does not mess up code in the original caller to this function
            // Each object ends in a comma so that the results for several days can be joined one
            // after another.
            string end_string = "\", \"overlap\": false, \"rendering\": \"background\", \"color\": \"#FF6600\" },";
            if (!background)
            {
                end_string = "\", \"overlap\": true, \"color\": \"#FF6600\" },";
            }
            // Equal times, as in the 12:00:00 placeholder, mean closed all day: one block from
            // midnight to the next midnight.
            if (OpenTime.CompareTo(CloseTime) == 0)
            {
                json_sh = "{ \"start\": \"" + date_sh + "T00:00:00\", \"end\": \"" + dates_sh_plus1day + "T00:00:00";
                json_sh += end_string;
            }
            else if (OpenTime.CompareTo(CloseTime) >= 1)
            {
                json_sh = "" ;
            }
            else
            {
                json_sh = "{ \"start\": \"" + date_sh + "T00:00:00\", \"end\": \"" + date_sh + "T" + OpenTime;
                json_sh += end_string;
                json_sh += "{ \"start\": \"" + date_sh + "T" + CloseTime + "\", \"end\": \"" + dates_sh_plus1day + "T00:00:00";
                json_sh += end_string;
            }
            return json_sh;
        }
        /// <summary>
        /// Reads one-off rows (days IS NULL) from RoomHours rather than SiteHours, putting
        /// roomHoursKeyId into SiteHoursId.
        /// </summary>
        private static List<SiteHours> GetScheduledRoomOpenHours(DateTime start, DateTime end, string siteKeyId, int termId)
        {
            List<SiteHours> sh = new List<SiteHours>();
            SqlConnection conn = new SqlConnection(connectionString);
            string sql = "SELECT roomHoursKeyId, hoursType, days, dates, openTime, closeTime, comments, siteKeyId, termKeyId FROM RoomHours ";
            sql = sql + " WHERE days IS NULL AND siteKeyId  = @siteKeyId AND termKeyId  = " + termId;
            // BETWEEN includes both start and end, unlike the half-open range in
            // GetScheduledOpenHours, and compares full DateTime values, including the time.
            sql = sql + " AND dates BETWEEN @start AND @end ORDER BY days";
            SqlCommand comm = new SqlCommand(sql, conn);
            comm.Parameters.Add(Param("@siteKeyId", siteKeyId));
            comm.Parameters.AddWithValue("@start", start);
            comm.Parameters.AddWithValue("@end", end);
            try
            {
                conn.Open();
                SqlDataReader reader = comm.ExecuteReader();
                while (reader.Read())
                {
                    SiteHours item = new SiteHours();
                    item.SiteHoursId = reader.SafeGetInt32("roomHoursKeyId", -1);
                    item.HoursType = reader.SafeGetString("hoursType", "");
                    //item.Days is not used
                    item.Dates = reader.SafeGetDateTime("dates", new DateTime());

                    //We aren't checking that Start < Finish.  That is done on input

                    item.OpenTime = reader.SafeGetString("openTime", "");
                    item.CloseTime = reader.SafeGetString("closeTime", "");
                    item.Comments = reader.SafeGetString("comments", "");
                    item.SiteKeyId = reader.SafeGetString("siteKeyId", "");
                    item.TermKeyId = reader.SafeGetInt32("termKeyId", -1);
                    sh.Add(item);
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            return sh;
        }
        /// <summary>
        /// Copies every field one by one; DateTime is a value type, so rebuilding it from Ticks
        /// gives an equal, separate value.
        /// </summary>
        protected SiteHours Clone()
        {
            SiteHours item = new SiteHours();
            item.SiteHoursId = SiteHoursId;
            item.HoursType = HoursType;
            item.Days = Days;
            item.Dates = new DateTime(Dates.Ticks);
            item.OpenTime = OpenTime;
            item.CloseTime = CloseTime;
            item.Comments = Comments;
            item.SiteKeyId = SiteKeyId;
            item.TermKeyId = TermKeyId;
            return item;
        }


    }

}

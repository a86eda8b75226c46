/*
 * Stores a course's open-hour intervals per date in the RoomHours table and turns them into
 * calendar JSON. Save picks Insert or Update by key. The Get methods read rows through
 * BuildCollection, filtering either by CRN or by every CRN in a lab for a term, and room-wide
 * reads are merged per day by CombineHours. GetRoomHoursJson chooses CRN or room hours around a
 * seven-day boundary and hands the sorted list to GenerateClosedHourString, which emits background
 * blocks for the closed gaps. IsOpen uses the same sources to test whether a requested slot fits
 * inside one interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Configuration;
using System.Data.SqlClient;
using log4net;
using System.Data.Common;

namespace ThreeDLabManager.Entity
{
    public class RoomHours
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        /// <summary>
        /// The number of days before now (GetRoomHoursJson) or after a slot's start date (IsOpen)
        /// that decides whether room-wide hours or only the CRN's own hours apply.
        /// </summary>
        private const int RESTRICTED_SCHEDULING_DAYS = 7;

        public int RoomHoursKeyId { get; set; }

        public string HoursType { get; set; }

        public int Days { get; set; }

        /// <summary>
        /// Holds a date only. The default value with zero ticks is stored as NULL.
        /// </summary>
        public DateTime Dates { get; set; }

        /// <summary>
        /// Times are strings in H:m:s form. GetSeconds and ParseTime parse them, and ParseTime
        /// needs all three parts.
        /// </summary>
        public string OpenTime { get; set; }

        public string CloseTime { get; set; }

        public string Comments { get; set; }

        public string Crn { get; set; }

        public int TermKeyId { get; set; }

        public int RoomKeyId { get; set; }

        public DateTime LastUpdated { get; set; }

        public int Save()
        {
            return RoomHours.Save(this);
        }

        /// <summary>
        /// A key below 1 means a new row. Returns the row key, or -1 when the statement fails.
        /// </summary>
        public static int Save(RoomHours rh)
        {
            int rtnvalue = -1;
            if (rh.RoomHoursKeyId < 1)
            {
                rtnvalue = rh.Insert();
            }
            else
            {
                rtnvalue = rh.Update();
            }

            return rtnvalue;
        }

        private int Update()
        {
            int rv = -1;
            string tmpDates = ConvertDateToSql(Dates);
            string sql = "UPDATE RoomHours SET hoursType = @hoursType, days = " + Days;
            sql += ", dates = " + tmpDates + ", openTime = @openTime, closeTime = @closeTime";
            sql += ", comments = @comments, crn = @crn, termKeyId = " + TermKeyId;
            sql += ", roomKeyId = " + RoomKeyId + ", lastUpdated = GETDATE() WHERE roomHoursKeyId = " + RoomHoursKeyId + ";";

            try
            {
                SqlCommand cmd = Utility.GetSqlCommand(sql);
                AddTextParameters(cmd);
                Utility.OpenSqlCommand(cmd);
                cmd.ExecuteNonQuery();
                Utility.CloseSqlCommand(cmd);
                rv = RoomHoursKeyId;
            }
            catch (Exception ex)
            {
                // The failure is logged together with the SQL, and the result stays -1.
                log.Error("UPDATE failed ", ex);
                log.Error(sql);
            }
            return rv;
        }

        private int Insert()
        {
            int rtnValue = -1;
            string tmpDates = ConvertDateToSql(Dates);
            string sql = "INSERT INTO RoomHours (hoursType, days, dates, openTime, closeTime, comments, ";
            sql += "crn, termKeyId, roomKeyId, lastUpdated) VALUES (@hoursType, " + Days + ", ";
            sql += tmpDates + ", @openTime, @closeTime, @comments";
            // SCOPE_IDENTITY in the same batch returns the identity created by this insert, which
            // ExecuteScalar reads back.
            sql += ", @crn, " + TermKeyId + ", " + RoomKeyId + ", GETDATE()); SELECT SCOPE_IDENTITY();";

            try
            {
                SqlCommand cmd = Utility.GetSqlCommand(sql);
                AddTextParameters(cmd);
                Utility.OpenSqlCommand(cmd);
                object newId = cmd.ExecuteScalar();
                Utility.CloseSqlCommand(cmd);

                if (newId != null)
                {
                    // A value that does not parse leaves rtnValue at 0, because TryParse sets its
                    // out argument even on failure.
                    Int32.TryParse(newId.ToString(), out rtnValue);
                }

            }
            catch (Exception ex)
            {
                log.Error("INSERT failed ", ex);
                log.Error(sql);
            }
            return rtnValue;
        }

        /// <summary>
        /// Null text properties are sent as empty strings, so these columns receive '' rather than
        /// NULL.
        /// </summary>
        private void AddTextParameters(SqlCommand cmd)
        {
            cmd.Parameters.AddWithValue("@hoursType", HoursType ?? "");
            cmd.Parameters.AddWithValue("@openTime", OpenTime ?? "");
            cmd.Parameters.AddWithValue("@closeTime", CloseTime ?? "");
            cmd.Parameters.AddWithValue("@comments", Comments ?? "");
            cmd.Parameters.AddWithValue("@crn", Crn ?? "");
        }

        /// <summary>
        /// Has no catch, so a database error reaches the caller. Returns null when the CRN has no
        /// row.
        /// </summary>
        private static object ExecuteCrnScalar(string sql, string crn)
        {
            SqlCommand cmd = Utility.GetSqlCommand(sql);
            cmd.Parameters.AddWithValue("@crn", crn ?? "");
            Utility.OpenSqlCommand(cmd);
            object retVal = cmd.ExecuteScalar();
            Utility.CloseSqlCommand(cmd);
            return retVal;
        }

        /// <summary>
        /// Errors are logged and swallowed, so the caller cannot tell whether the row was removed.
        /// </summary>
        internal static void deleteEvent(int RoomHoursId)
        {
            string sql = "DELETE FROM RoomHours WHERE roomHoursKeyId = " + RoomHoursId + ";";

            try
            {
                Utility.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                log.Error("Error deleting record " + RoomHoursId + " from RoomHours", ex);
                log.Error(sql);
            }
        }

        /// <summary>
        /// Only exactly zero ticks maps to NULL here, and the time of day is dropped.
        /// </summary>
        private static string ConvertDateToSql(DateTime dt)
        {
            if (dt.Ticks == 0)
            {
                return "NULL";
            }
            else
            {
                return "'" + dt.ToString("yyyy-MM-dd") + "'";
            }
        }

        /// <summary>
        /// Returns the closed-hour background blocks for a CRN between start and end. Dates older
        /// than now minus seven days use only the CRN's own hours. Later dates use the merged hours
        /// of every CRN in the CRN's lab when a lab is set. An unknown CRN or term leaves the list
        /// empty, so every day in the range comes back fully closed.
        /// </summary>
        internal static string GetRoomHoursJson(DateTime start, DateTime end, string CrnCode)
        {
            int termKeyId = 0;

            object termScalar = ExecuteCrnScalar("SELECT termKeyId FROM crn WHERE crn = @crn", CrnCode);

            DateTime currentKnown = DateTime.Now.AddDays(RESTRICTED_SCHEDULING_DAYS * -1);

            List<RoomHours> rhl = new List<RoomHours>();
            List<RoomHours> tmpList = new List<RoomHours>();

            object labScalar = ExecuteCrnScalar("SELECT LabKeyId FROM crn WHERE crn = @crn", CrnCode);
            int roomKeyId = -1;
            if (labScalar != null)
            {
                Int32.TryParse(labScalar.ToString(), out roomKeyId);
            }

            if (termScalar != null && Int32.TryParse(termScalar.ToString(), out termKeyId))
            {
                // Example: now minus seven days is Monday noon. A range from the prior Friday to
                // Wednesday splits at that point into CRN hours from Friday to Monday plus room
                // hours from Monday to Wednesday. They are appended in that order, so the list
                // stays sorted by date. Both queries use BETWEEN on dates, so Monday can appear in
                // both parts.
                if (end.Ticks > currentKnown.Ticks)
                {
                    if (start.Ticks > currentKnown.Ticks)
                    {
                        if (roomKeyId > 0)
                        {
                            rhl = RoomHours.GetRoomHoursByStartEndDateRoom(start, end, roomKeyId, termKeyId);
                        }
                        else
                        {
                            rhl = RoomHours.GetRoomHoursByStartEndDateCrn(start, end, CrnCode, termKeyId);
                        }
                    }
                    else
                    {
                        rhl = RoomHours.GetRoomHoursByStartEndDateCrn(start, currentKnown, CrnCode, termKeyId);
                        if (roomKeyId > 0)
                        {
                            tmpList = RoomHours.GetRoomHoursByStartEndDateRoom(currentKnown, end, roomKeyId, termKeyId);
                        }
                        else
                        {
                            tmpList = RoomHours.GetRoomHoursByStartEndDateCrn(currentKnown, end, CrnCode, termKeyId);
                        }

                        foreach (RoomHours roomHour in tmpList)
                        {
                            rhl.Add(roomHour);
                        }
                    }
                }
                else
                {
                    rhl = RoomHours.GetRoomHoursByStartEndDateCrn(start, end, CrnCode, termKeyId);
                }
            }

            return GenerateClosedHourString(start, end, rhl);
        }

        /// <summary>
        /// Walks day by day from start to end and emits a closed block for each gap before, between
        /// and after the open intervals, so rhl must be sorted by date and open time. currentOpen
        /// holds the close time of the last interval written, and 00:00:00 means none is pending.
        /// Each block ends in a comma, so the caller has to wrap and trim the list.
        /// </summary>
        private static string GenerateClosedHourString(DateTime start, DateTime end, List<RoomHours> rhl)
        {
            RoomHours rh = null;
            string s = "";
            string endString = "\", \"overlap\": false, \"rendering\": \"background\", \"color\": \"#FF6600\" },";
            DateTime tmpDate = new DateTime(start.Ticks);
            string date = tmpDate.ToString("yyyy-MM-dd");
            string nextDate = tmpDate.AddDays(1).ToString("yyyy-MM-dd");
            string currentOpen = "00:00:00";
            int counter = 0;

            // Runs one pass past the end of the list with a sentinel at the largest date. Days
            // after the last interval, up to end, are then filled as fully closed.
            for (counter = 0; counter <= rhl.Count; counter++)
            {
                if (counter < rhl.Count)
                {
                    rh = rhl[counter];
                }
                else
                {
                    rh = new RoomHours();
                    rh.Dates = new DateTime(9999, 12, 31);
                }
                while (tmpDate.CompareTo(end) < 1)
                {
                    // Closes out the previous interval. If the current interval lies on a later
                    // day, the rest of the previous day is closed; otherwise the gap runs up to
                    // the current interval's opening.
                    if (!currentOpen.Equals("00:00:00"))
                    {
                        if (tmpDate.CompareTo(rh.Dates) < 0)
                        {
                            s += "{ \"start\": \"" + date + "T" + currentOpen + "\", \"end\": \"" + nextDate + "T00:00:00" + endString;
                            currentOpen = "00:00:00";
                            tmpDate = tmpDate.AddDays(1.0);
                        }
                        else
                        {
                            s += "{ \"start\": \"" + date + "T" + currentOpen + "\", \"end\": \"" + date + "T" + rh.OpenTime + endString;
                            currentOpen = rh.CloseTime;
                            break;
                        }
                    }

                    date = tmpDate.ToString("yyyy-MM-dd");
                    nextDate = tmpDate.AddDays(1).ToString("yyyy-MM-dd");

                    // Trace with start Monday, end Tuesday and one Monday 09:00-17:00 interval.
                    // Pass one writes Monday 00:00-09:00 and keeps 17:00. The sentinel pass writes
                    // Monday 17:00 to Tuesday 00:00, then all of Tuesday, then stops because
                    // Wednesday is past end.
                    if (tmpDate.CompareTo(rh.Dates) < 0)
                    {
                        s += "{ \"start\": \"" + date + "T00:00:00\", \"end\": \"" + nextDate + "T00:00:00" + endString;
                        tmpDate = tmpDate.AddDays(1.0);
                    }
                    else
                    {
                        if (currentOpen.Equals("00:00:00"))
                        {
                            s += "{ \"start\": \"" + date + "T00:00:00\", \"end\": \"" + date + "T" + rh.OpenTime + endString;
                            currentOpen = rh.CloseTime;
                        }
                        else
                        {
                            s += "{ \"start\": \"" + date + "T" + currentOpen + "\", \"end\": \"" + date + "T" + rh.OpenTime + endString;
                            currentOpen = rh.CloseTime;
                        }
                        // Breaking without moving tmpDate lets the next interval on the same day
                        // start from currentOpen.
                        break;
                    }
                }
            }
            return s;
        }

        public static List<RoomHours> GetRoomHoursByStartEndDateCrn(DateTime start, DateTime end, string crn, int term)
        {
            List<RoomHours> rhl = new List<RoomHours>();
            if (String.IsNullOrWhiteSpace(crn)) return rhl;
            string sql = "SELECT roomHoursKeyId, hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, ";
            // BETWEEN is inclusive at both date ends, and times are ignored because only
            // yyyy-MM-dd is written.
            sql += "roomKeyId, lastUpdated FROM RoomHours WHERE dates BETWEEN '" + start.ToString("yyyy-MM-dd") + "' AND '";
            sql += end.ToString("yyyy-MM-dd") + "' AND termKeyId = " + term + " AND crn = @crn";
            sql += " ORDER BY dates;";

            try
            {
                SqlCommand cmd = Utility.GetSqlCommand(sql);
                cmd.Parameters.AddWithValue("@crn", crn);
                Utility.OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();
                rhl = RoomHours.BuildCollection(reader);
                Utility.CloseSqlCommand(cmd);
            }
            catch (Exception ex)
            {
                log.Error("SELECT failed ", ex);
                log.Error(sql);
            }

            return rhl;

        }

        public static RoomHours GetRoomHoursByKeyId(int id)
        {
            List<RoomHours> rhl = null;
            string sql = "SELECT roomHoursKeyId, hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, ";
            sql += "roomKeyId, lastUpdated FROM RoomHours WHERE roomHoursKeyId = " + id + ";";
            try
            {
                SqlCommand cmd = Utility.GetSqlCommand(sql);
                Utility.OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();
                rhl = RoomHours.BuildCollection(reader);
                Utility.CloseSqlCommand(cmd);
            }
            catch (Exception ex)
            {
                log.Error("SELECT failed ", ex);
                log.Error(sql);
            }

            // Returns null when no row matches or the query fails.
            return (rhl != null && rhl.Count > 0) ? rhl[0] : null;
        }

        public static List<RoomHours> GetRoomHoursByStartEndDateRoom(DateTime start, DateTime end, int room, int term)
        {
            List<RoomHours> rhl = new List<RoomHours>();
            List<RoomHours> rhlNew = new List<RoomHours>();
            // A room id below 1 yields an empty list. The query takes the hours of every CRN
            // linked to the lab in the term, drops undated rows, and sorts by date then open time,
            // which CombineHours needs.
            if (room < 1) return rhl;
            string sql = "SELECT roomHoursKeyId, hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, ";
            sql += "roomKeyId, lastUpdated FROM RoomHours WHERE dates BETWEEN '" + start.ToString("yyyy-MM-dd") + "' AND '";
            sql += end.ToString("yyyy-MM-dd") + "' AND crn IN (SELECT crn FROM crn ";
            sql += " WHERE termKeyId = " + term + " AND LabKeyId = " + room + ") AND dates IS NOT NULL ";
            sql += " ORDER BY dates, openTime;";
            try
            {
                SqlCommand cmd = Utility.GetSqlCommand(sql);
                Utility.OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();
                rhl = RoomHours.BuildCollection(reader);
                Utility.CloseSqlCommand(cmd);
                // When the query returns no rows, CombineHours throws on rhl[0]. The catch logs it
                // and the empty rhlNew is returned.
                rhlNew = CombineHours(rhl);
            }
            catch (Exception ex)
            {
                log.Error("SELECT failed ", ex);
                log.Error(sql);
            }
            return rhlNew;
        }

        /// <summary>
        /// Merges consecutive same-day intervals when the next one opens at or before the current
        /// close and closes at or after it, joining comments with ' - '. Example: 09:00-12:00 and
        /// 11:00-15:00 on one day become 09:00-15:00. Results are clones with key -1.
        /// </summary>
        private static List<RoomHours> CombineHours(List<RoomHours> rhl)
        {
            List<RoomHours> newRhl = new List<RoomHours>();
            DateTime currentDate = rhl[0].Dates;
            int currentOpen = RoomHours.GetSeconds(rhl[0].OpenTime);
            int currentClose = RoomHours.GetSeconds(rhl[0].CloseTime);
            RoomHours currentRoomHour = rhl[0].DeepClone();

            foreach (RoomHours rh in rhl.Skip(1))
            {
                // A later date starts a new interval.
                if (rh.Dates.Ticks > currentDate.Ticks)
                {
                    newRhl.Add(currentRoomHour);
                    currentRoomHour = rh.DeepClone();
                    currentDate = new DateTime(rh.Dates.Ticks);
                    int thisOpen = RoomHours.GetSeconds(rh.OpenTime);
                    currentClose = RoomHours.GetSeconds(rh.CloseTime);
                }
                else
                {
                    int thisOpen = RoomHours.GetSeconds(rh.OpenTime);
                    if (thisOpen <= currentClose && RoomHours.GetSeconds(rh.CloseTime) >= currentClose)
                    {
                        currentClose = RoomHours.GetSeconds(rh.CloseTime);
                        currentRoomHour.CloseTime = rh.CloseTime;
                        currentRoomHour.Comments = currentRoomHour.Comments + " - " + rh.Comments;
                    }
                    else
                    {
                        newRhl.Add(currentRoomHour);
                        currentRoomHour = rh.DeepClone();
                        currentDate = new DateTime(rh.Dates.Ticks);
                        thisOpen = RoomHours.GetSeconds(rh.OpenTime);
                        currentClose = RoomHours.GetSeconds(rh.CloseTime);
                    }
                }
            }

            newRhl.Add(currentRoomHour);

            return newRhl;
        }

        /// <summary>
        /// Splits seconds into hours, minutes and seconds without zero padding, so 3725 becomes
        /// 1:2:5.
        /// </summary>
        private static string GetTimeString(int currentOpen)
        {
            string rtnVal = "00:00:00";

            int Hours = currentOpen / 3600;
            int Minutes = (currentOpen % 3600) / 60;
            int Seconds = (currentOpen % 3600) % 60;
            rtnVal = String.Format("{0}:{1}:{2}", Hours, Minutes, Seconds);

            return rtnVal;
        }

        /// <summary>
        /// Converts H:m:s, H:m or H to seconds, so 09:30 gives 34200. Non-numeric parts, including
        /// an empty string, make Int32.Parse throw.
        /// </summary>
        private static int GetSeconds(string time)
        {
            string[] timeParts = time.Split(':');
            int seconds = 0;
            if (timeParts.Length > 0)
            {
                seconds += (Int32.Parse(timeParts[0]) * 60) * 60;
            }
            if (timeParts.Length > 1)
            {
                seconds += Int32.Parse(timeParts[1]) * 60;
            }
            if (timeParts.Length > 2)
            {
                seconds += Int32.Parse(timeParts[2]);
            }
            return seconds;
        }

        /// <summary>
        /// Reads by column ordinal, so every SELECT feeding it must list the eleven columns in this
        /// order.
        /// </summary>
        private static List<RoomHours> BuildCollection(SqlDataReader reader)
        {
            List<RoomHours> rhl = new List<RoomHours>();
            while (reader.Read())
            {

                RoomHours rh = new RoomHours();
                rh.RoomHoursKeyId = reader.SafeGetInt32(0, -1);
                rh.HoursType = reader.SafeGetString(1, "", true);
                rh.Days = reader.SafeGetInt32(2, -1);
                rh.Dates = reader.SafeGetDateTime(3, new DateTime());
                rh.OpenTime = reader.SafeGetString(4, "", true);
                rh.CloseTime = reader.SafeGetString(5, "", true);
                rh.Comments = reader.SafeGetString(6, "", true);
                rh.Crn = reader.SafeGetString(7, "", true);
                rh.TermKeyId = reader.SafeGetInt32(8, -1);
                rh.RoomKeyId = reader.SafeGetInt32(9, -1);
                rh.LastUpdated = reader.SafeGetDateTime(10, new DateTime());
                rhl.Add(rh);
            }
            return rhl;
        }

        /// <summary>
        /// Builds one calendar event object followed by a comma, ready to join into an array.
        /// Comments are HTML-encoded and then escaped for a JavaScript string, which needs
        /// HttpContext.Current, so this only runs inside a web request. Equal open and close times
        /// mark the event as all-day.
        /// </summary>
        internal string convertCalendarEventIntoJsonString()
        {
            string rtnValue = String.Empty;
            string allDay = "true";
            if (OpenTime.Equals(CloseTime))
            {
                allDay = "true";
            }
            else
            {
                allDay = "false";
            }

            string colorJson = ",\"color\": \"#00ccff\",\"textColor\": \"#FFFFFF\"";

            rtnValue = "{";
            rtnValue += "\"id\": " + RoomHoursKeyId;
            rtnValue += ",\"title\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Server.HtmlEncode(Comments)) + "\"";
            rtnValue += ",\"start\":  \"" + Dates.ToString("yyyy-MM-dd") + "T" + OpenTime + "\"";
            rtnValue += ",\"end\": \"" + Dates.ToString("yyyy-MM-dd") + "T" + CloseTime + "\"";
            rtnValue += ",\"allDay\": " + allDay;
            rtnValue += ",\"description\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Server.HtmlEncode(Comments)) + "\"";
            rtnValue += colorJson;
            rtnValue += ",\"eventKeyId\": " + RoomHoursKeyId;
            rtnValue += ",\"editable\": true";
            rtnValue += "},";


            return rtnValue;
        }

        /// <summary>
        /// Returns true when some interval on the start's date fully covers start to end. Start
        /// dates more than seven days in the past use the CRN's hours; others use merged lab hours
        /// when the CRN has a lab. Example: with an interval of 09:00:00-17:00:00, a 10:00-11:00
        /// request gives true and 16:00-18:00 gives false. Input that does not parse returns false.
        /// </summary>
        internal static bool IsOpen(string crn, string start, string end, int term)
        {
            bool rtnValue = false;
            DateTime startTime;
            DateTime endTime;

            if (DateTime.TryParse(start, out startTime) && DateTime.TryParse(end, out endTime))
            {
                int year = int.Parse(startTime.ToString("yyyy"));
                int month = int.Parse(startTime.ToString("MM"));
                int day = int.Parse(startTime.ToString("dd"));
                DateTime restrictedWindowEnd = new DateTime(year, month, day);
                restrictedWindowEnd = restrictedWindowEnd.AddDays(RESTRICTED_SCHEDULING_DAYS);

                List<RoomHours> rhl = null;

                if (restrictedWindowEnd.Ticks < DateTime.Now.Ticks)
                {
                    rhl = GetRoomHoursByStartEndDateCrn(startTime, endTime, crn, term);
                }
                else
                {
                    object labScalar = ExecuteCrnScalar("SELECT LabKeyId FROM crn WHERE crn = @crn", crn);
                    int labKeyId = 0;
                    if (labScalar != null && Int32.TryParse(labScalar.ToString(), out labKeyId) && labKeyId > 0)
                    {
                        rhl = GetRoomHoursByStartEndDateRoom(startTime, endTime, labKeyId, term);
                    }
                    else
                    {
                        rhl = GetRoomHoursByStartEndDateCrn(startTime, endTime, crn, term);
                    }
                }

                for (int i = 0; i < rhl.Count; i++)
                {
                    try
                    {
                        RoomHours rh = rhl[i];
                        int[] open = ParseTime(rh.OpenTime);
                        int[] close = ParseTime(rh.CloseTime);
                        // Open and close are placed on the start's date, so a request ending on a
                        // later day cannot fit.
                        DateTime openTime = new DateTime(year, month, day, open[0], open[1], open[2]);
                        DateTime closeTime = new DateTime(year, month, day, close[0], close[1], close[2]);

                        if (openTime.Ticks <= startTime.Ticks && closeTime.Ticks >= endTime.Ticks)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad time string is logged, that interval is skipped, and the loop
                        // continues.
                        log.Fatal("Error checking room open times", ex);
                    }
                }
            }

            return rtnValue;
        }

        /// <summary>
        /// Needs at least three colon-separated parts. Fewer throws IndexOutOfRangeException, and
        /// any extra parts are ignored.
        /// </summary>
        private static int[] ParseTime(string time)
        {
            string[] nums = time.Split(':');
            int[] times = new int[3];

            for (int i = 0; i < 3; i++)
            {
                times[i] = 0;
                times[i] = Int32.Parse(nums[i]);
            }

            return times;
        }

        /// <summary>
        /// Copies the fields into a new merged interval. Key -1 marks it as not stored, so Save
        /// would insert it, and LastUpdated is set to now.
        /// </summary>
        private RoomHours DeepClone()
        {
            RoomHours rh = new RoomHours();
            rh.RoomHoursKeyId = -1;
            rh.HoursType = this.HoursType;
            rh.Days = this.Days;
            rh.Dates = this.Dates;
            rh.OpenTime = this.OpenTime;
            rh.CloseTime = this.CloseTime;
            rh.Comments = this.Comments;
            rh.Crn = this.Crn;
            rh.TermKeyId = this.TermKeyId;
            rh.RoomKeyId = this.RoomKeyId;
            rh.LastUpdated = DateTime.Now;
            return rh;
        }
    }
}

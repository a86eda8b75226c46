/*
 * Holds one equipment booking and turns it into a text fragment for a calendar page, in one of two
 * shapes: quoted-key JSON with local date strings, or a script-style literal with Unix-second
 * times. Both formatters hide details of other users' bookings, and both read the current HTTP
 * request, so they only work inside a request. The JSON formatter also reads the user's role from
 * session state. The data methods run parameterised SQL through Entity.Utility: loading a booking
 * by key, listing free units of an equipment catalog for this booking's window, and testing this
 * booking against overlapping ones. Event colour comes from the equipment's catalog id, taken
 * modulo the palette size.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.Management;
using System.Data.Common;
using System.Data;
using ThreeDLabManager.Entity;

namespace ThreeDLabManager.AppCode
{   
    /// <summary>
    /// Calendar event (equipment booking)
    /// </summary>
    public class CalendarEvent
    {
        /// <summary>
        /// One logger for the whole class; the SQL methods catch their exceptions and write them
        /// here instead of throwing.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read once, when the type is first used, from the MainConnectionString entry of the
        /// configuration.
        /// </summary>
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        /// <summary>
        /// GetByEventKeyId sets both id and eventKeyId to the same key, and both are written into
        /// the JSON output.
        /// </summary>
        public int id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public DateTime start { get; set; }
        public DateTime end { get; set; }
        /// <summary>
        /// Compared with the uid passed to the formatters to decide whether the viewer owns the
        /// booking.
        /// </summary>
        public string userId { get; set; }

        public string color { get; set; }
        public string textColor { get; set; }

        public bool editable { get; set; }

        /// <summary>
        /// Site equipment key; it drives the colour, through its catalog, and the conflict check.
        /// </summary>
        public int equipmentKeyId { get; set; }

        public int eventKeyId { get; set; }

        public string crn { get; set; }

        /// <summary>
        /// Convert calendar event to JSON text
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public string convertCalendarEventIntoJsonString(string uid)
        {
           
            // The result is one object followed by a trailing comma, so several results can be
            // joined back to back.
            string jsonString = string.Empty;
            string allDay = "true";
            
            //
            // Format: {"id": 1, "title": "Lunch", "start": "2011-06-04T06:00:00", ...},
            //
            string shownDescription = description;

            //check if an admin is logged in or not to see event info. 
            int userRole;
            // A null session entry throws here; a value that is not a number leaves userRole at 0.
            int.TryParse(HttpContext.Current.Session["UserRole"].ToString(), out userRole);
            // Other users' bookings show "Locked" as the description unless the role value is above
            // the authenticatedUser level. The title still shows.
            if (userId != uid && userRole <= Entity.Utility.GetRoleValueFromRoleName("authenticatedUser"))
            {
                shownDescription = "Locked";
            }

 
            // All-day rule: if start equals end, it is all-day only when start is at midnight;
            // otherwise both ends must be at midnight. Example: 2011-06-04T00:00 to
            // 2011-06-05T00:00 gives true, and 06:00 to 07:00 gives false.
            if (start.Equals(end))
            {
                if (start.Hour == 0 && start.Minute == 0 && start.Second == 0)
                {
                    allDay = "true";
                }
                else
                {
                    allDay = "false";
                }
            }
            else
            {
                if (start.Hour == 0 && start.Minute == 0 && start.Second == 0 && end.Hour == 0 && end.Minute == 0 && end.Second == 0)
                {
                    allDay = "true";
                }
                else
                {
                    allDay = "false";
                }
            }

            // The fragment starts with its own comma, so it slots between description and
            // eventKeyId.
            string color = ColorizeEvent();
            
            jsonString = "{";

            jsonString += "\"id\": " + id;
            // HtmlEncode turns double quotes into &quot;, so a quote in the title does not end the
            // JSON string.
            jsonString +=  ",\"title\": \"" +  HttpContext.Current.Server.HtmlEncode(title) + "\"";
            // The T is a literal in the format string; times are written as local time with no
            // offset.
            jsonString +=  ",\"start\":  \"" + start.ToString("yyyy-MM-ddTHH:mm:ss") +"\"";
            jsonString +=  ",\"end\": \"" + end.ToString("yyyy-MM-ddTHH:mm:ss") + "\"";
            // Written without quotes, so the value is a JSON boolean.
            jsonString +=  ",\"allDay\": " + allDay ;
            jsonString +=  ",\"description\": \"" + HttpContext.Current.Server.HtmlEncode(shownDescription) + "\"";
            jsonString += color;
            jsonString += ",\"eventKeyId\": " +  eventKeyId ;
            // bool.ToString gives "True" or "False"; lower-casing makes it a valid JSON literal.
            jsonString += ",\"editable\": " + editable.ToString().ToLower();

            jsonString += "},";

            return jsonString;
        }

        private string ColorizeEvent()
        {
            return ColorizeEvent(equipmentKeyId);
        }

        /// <summary>
        /// Picks the palette entry at the catalog id modulo 10. Example: catalog id 13 gives index
        /// 3, "ff00cc-W", which produces color "#ff00cc" and textColor "#ffffff". Substring(0,6)
        /// and Substring(7,1) rely on each entry having the "rrggbb-X" shape.
        /// </summary>
        private static string ColorizeEvent(int equipmentKeyId)
        {
            // The palette is an instance field, so a throwaway instance is built to reach it.
            CalendarEvent dummy = new CalendarEvent();
            string[] colors = dummy.colorList;

            string color = "";

            int colorIdx = (resourceGroupsDB.GetCatalogIdByEquipmentId(equipmentKeyId)) % colors.Length;

            color = ",\"color\": \"#" + colors[colorIdx].Substring(0, 6) + "\",\"textColor\": \"#";
            // The letter after the dash picks the text colour: B gives black, Y gives yellow,
            // anything else gives white.
            switch (colors[colorIdx].Substring(7, 1))
            {
                case "B":
                    color += "000000\"";
                    break;
                case "Y":
                    color += "ffff00\"";
                    break;
                default:
                    color += "ffffff\"";
                    break;
            }

            return color;
        }

        /// <summary>
        /// Unlike the JSON formatter, role is ignored: anyone but the owner sees "Locked" for both
        /// title and description, and a null userId throws here.
        /// </summary>
        public string convertCalendarEventIntoV1JsonString(string uid)
        {
            string allDay = "true";
            string title = string.Empty;
            string shownDescription = string.Empty;
      
            //checking event is self book or not to see event info. 
            if(userId.Equals(uid))
            {
                title = this.title;
                shownDescription = this.description;
            }
            else
            {
                title = "Locked";
                shownDescription = "Locked";
            }

            // Comparing the second counts means two times within the same second count as equal.
            string startStamp = ConvertToTimestamp(start).ToString();
            
            string endStamp = ConvertToTimestamp(end).ToString();

            if (startStamp.Equals(endStamp))
            {
                if (start.Hour == 0 && start.Minute == 0 && start.Second == 0)
                {
                    allDay = "true";
                }
                else
                {
                    allDay = "false";
                }
            }
            else
            {
                if (start.Hour == 0 && start.Minute == 0 && start.Second == 0 && end.Hour == 0 && end.Minute == 0 && end.Second == 0)
                {
                    allDay = "true";
                }
                else
                {
                    allDay = "false";
                }
            }

            if (editable)
            {
                color = ",color: #7c6995,textColor: #ffffff";
            }

            return "{id: '" + id
                    + "',title: '" + HttpContext.Current.Server.HtmlEncode(title) 
                    + "',start:  " + ConvertToTimestamp(start).ToString() 
                    + ",end: " + ConvertToTimestamp(end).ToString()  
                    + ",allDay:" + allDay 
                    + ",description: '" + HttpContext.Current.Server.HtmlEncode(shownDescription) + "'},";
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC. Unspecified-kind values are treated as local time by
        /// ToUniversalTime, and the division truncates toward zero. Example: 1970-01-01T00:01:30
        /// UTC gives 90.
        /// </summary>
        private long ConvertToTimestamp(DateTime value)
        {
            //create Timespan by subtracting the value provided from
            //the Unix Epoch
            long epochTicks = new DateTime(1970, 1, 1).Ticks;
            long ticksSinceEpoch = value.ToUniversalTime().Ticks - epochTicks;

            return ticksSinceEpoch / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Available equipment by start + end time.
        /// </summary>
        internal List<int> GetAvailableEquipmentKeyIds(int eqCatId)
        {

            // Returns the free site equipment keys. A list holding only -1 means none are free; -2
            // means the query failed, appended after any keys already read.
            List<int> availableEquipmentKeyIds = new List<int>();

            // The parameter named @equipmentKeyId is bound to the catalog id. A unit is busy if a
            // booking starts inside the window, ends inside it, or spans it, so touching bookings
            // do not block. Example: for a 10:00–12:00 request, 09:00–10:00 is free, but
            // 11:00–13:00 blocks the unit.
            string sql = "SELECT siteEquipmentKeyId FROM siteEquipment WHERE equipmentCatalogKeyId = @equipmentKeyId AND inActive = 0 ";
            sql += " AND siteEquipmentKeyId NOT IN (SELECT equipmentKeyId FROM event WHERE ";
            sql += "(event_start >= @start AND event_start < @end) OR ";
            sql += "(event_end > @start AND event_end <= @end) OR ";
            sql += "(event_start < @start AND event_end > @end))";

            SqlDataReader dr = null;
            SqlCommand command = Entity.Utility.GetSqlCommand(sql);
            try
            {
                command.Parameters.AddWithValue("@equipmentKeyId", eqCatId);
                // Times are passed as minute-precision strings, so seconds are dropped before the
                // comparison.
                command.Parameters.AddWithValue("@start", start.ToString("yyyy-MM-dd HH:mm"));
                command.Parameters.AddWithValue("@end", end.ToString("yyyy-MM-dd HH:mm"));

                command.Connection.Open();

                dr = command.ExecuteReader();

                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        availableEquipmentKeyIds.Add(dr.GetInt32(0));    
                    }
                }
                else //no available equipments found
                {
                    availableEquipmentKeyIds.Add(-1);
                }
            }
            catch (Exception err)
            {
                availableEquipmentKeyIds.Add(-2);
                log.Error("SQL error ", err);
            }
            finally
            {
                // Runs on every path, including after an exception.
                Entity.Utility.CloseSqlCommand(command);
            }
            return availableEquipmentKeyIds;
        }

        internal static CalendarEvent GetByEventKeyId(int eventKeyId)
        {

            // With no matching row, or on a SQL error, the caller gets this default instance with
            // id 0.
            CalendarEvent output = new CalendarEvent();
            
            string sql = "SELECT title, description, event_start, event_end, user_id, equipmentKeyId, crn ";

            sql += " FROM event WHERE event_id = @eventKeyId; ";
            
            SqlDataReader dr = null;

            SqlCommand command = Entity.Utility.GetSqlCommand(sql);

            try
            {
                command.Parameters.AddWithValue("@eventKeyId", eventKeyId);

                command.Connection.Open();

                dr = command.ExecuteReader();

                // Only the first row is read.
                if (dr.Read())
                {
                    output.id = eventKeyId;
                    output.title = dr.SafeGetString("title");
                    output.description = dr.SafeGetString("description");
                    output.start = dr.SafeGetDateTime("event_start");
                    output.end = dr.SafeGetDateTime("event_end");
                    output.userId = dr.SafeGetString("user_id");
                    output.equipmentKeyId = dr.SafeGetInt32("equipmentKeyId");
                    output.eventKeyId = eventKeyId;
                    output.crn = dr.SafeGetString("crn");
                }

            }
            catch (Exception err)
            {
                log.Error("SQL error ", err);
            }
            finally
            {
                Entity.Utility.CloseSqlCommand(command);
            }

            return output;
        }


        /// <summary>
        /// Returns true on any overlap, and also when the count cannot be obtained, so a failure
        /// blocks the booking. The inner query gathers bookings on units of the same catalog; the
        /// outer filter keeps only this unit.
        /// </summary>
        internal bool HasTimeConflict()
        {
            bool output = true;

            string sql = "SELECT COUNT(*) FROM (SELECT equipmentKeyId FROM event WHERE equipmentKeyId IN ";
            sql += "(SELECT siteEquipmentKeyId FROM siteEquipment WHERE equipmentCatalogKeyId = ";
            sql += " (SELECT equipmentCatalogKeyId FROM siteEquipment WHERE siteEquipmentKeyId = @equipmentKeyId)) ";

            // Excluding this event's own key stops an edited booking from conflicting with itself.
            sql += " AND event_id <> @eventKeyId";
            
            // Overlap means another booking spans the start, spans the end, or lies inside the
            // window; sharing only an endpoint is allowed. Example: for 10:00–12:00, a 12:00–13:00
            // booking is not a conflict.
            sql += " AND ((event_start < @start AND event_end > @start) ";
            sql += " OR (event_start < @end AND event_end > @end) ";
            sql += " OR (event_start >= @start AND event_end <= @end)) ";
            
            sql += " ) x WHERE x.equipmentKeyId = @equipmentKeyId";

            object countValue = null;

            SqlCommand command = Entity.Utility.GetSqlCommand(sql);

            try
            {
                command.Parameters.AddWithValue("@equipmentKeyId", equipmentKeyId);
                command.Parameters.AddWithValue("@eventKeyId", eventKeyId);
                command.Parameters.AddWithValue("@start", start);
                command.Parameters.AddWithValue("@end", end);

                command.Connection.Open();

                countValue = command.ExecuteScalar();
            }
            catch (Exception err)
            {
                log.Error("SQL error ", err);
            }
            finally
            {
                Entity.Utility.CloseSqlCommand(command);
            }

            int count;

            // countValue stays null when the query threw.
            if (countValue == null || !int.TryParse(countValue.ToString(), out count))
            {
                log.Error("Error counting the number of resources. ");
                output = true;
            }
            else
            {
                output = count != 0;
            }
            return output;
        }

        /// <summary>
        /// The field initializer runs per instance, so each call returns a new array and callers
        /// cannot change the palette others see.
        /// </summary>
        public static string[] GetColorList()
        {
            CalendarEvent dummy = new CalendarEvent();
            return dummy.colorList;
        }

        /// <summary>
        /// Ten entries, each six hex digits, a dash, and a text-colour letter.
        /// </summary>
        private string[] colorList = new string[] { "33ff00-W", "3333ff-W", "ffcc00-W", "ff00cc-W", "00ccff-W", "993366-W", "ccff33-B", "330066-Y", "6699ff-W", "ffff00-B" };
    }
}

/*
 * Reads and writes calendar reservations in the event table through ADO.NET. The public methods
 * that touch the database each open their own SqlConnection and close it in a finally block.
 * getEvents narrows events to the equipment that the caller's CalendarState can reach: the CRNs
 * the role may see, then the catalog equipment linked to those CRNs, then the site equipment items
 * of that catalog, with each step passed to the next as text in an IN list. Rescheduling and
 * deleting through updateEventTime and deleteEvent(ImproperCalendarEvent, string) email the
 * reservation owner before writing when someone else makes the change. Errors are logged rather
 * than thrown, so a caller sees failure only through a return value where the method has one.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using System.Configuration;
using System.Reflection;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.AspNet.Identity.Owin;
using System.Web;

namespace ThreeDLabManager.AppCode
{
    //This data access class uses raw ADO, file is named by convention 'objectDAO.cs'
    public class EventDAO
    {
        /// <summary>
        /// One logger shared by every method of the class, named after EventDAO.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read once when the type is first used, from the MainConnectionString entry; every
        /// SqlConnection below is built from it.
        /// </summary>
        static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;
        
        /// <summary>
        /// Builds one SELECT whose equipment filter depends on which ids are positive, then maps
        /// each row to a CalendarEvent. The start and end arguments are not read, because the
        /// window comes from CalendarState. courseKeyId is replaced by cs.CourseId before it is
        /// tested, so the caller's value never chooses the branch. Only eqModId and eqId steer the
        /// choice among the course branches.
        /// </summary>
        public static List<CalendarEvent> getEvents(DateTime start, DateTime end, int courseKeyId = 0, int eqModId = 0, int eqId = 0)
        {
            CalendarState cs = new CalendarState();
            List<CalendarEvent> result = new List<CalendarEvent>();
            string uid = cs.Uid;

            // A missing user id or a negative term id returns the empty list without opening a
            // connection.
            if (uid == null || cs.TermId < 0)
            {
                return result;
            }
            SqlConnection conn = new SqlConnection(connectionString);
            courseKeyId = cs.CourseId;
            SqlCommand cmd;

            string sql = "";
            if (courseKeyId > 0)
            {
                if (eqModId > 0)
                {
                    // A specific item wins over the model: with eqId 7 the filter becomes
                    // equipmentKeyId = 7, and eqModId only serves to reach this branch.
                    if (eqId > 0)
                    {
                        sql = "SELECT event_id, title, description, event_start, event_end, user_id, equipmentKeyId, crn,";
                        // D0 formats the int with no padding, so 7 becomes the text 7.
                        sql = sql + " lastUpdated FROM event WHERE equipmentKeyId = " + eqId.ToString("D0");
                        // Only events lying wholly inside the window match. With a window of 08:00
                        // to 17:00, an event running from 16:00 to 18:00 fails event_end<=@end and
                        // is left out.
                        sql = sql + " AND event.event_start>=@start AND event.event_end<=@end;";
                    }
                    else
                    {
                        //get the list of all siteEquipmentKeyIds that match the given equipment model
                        string eqKeys = GetAllAvailableEquipmentKeyIds(eqModId.ToString("D0"));
                        // Here eqModId is treated as a catalog id and expanded to every site
                        // equipment item under it.
                        sql = "SELECT event_id, title, description, event_start, event_end, user_id, equipmentKeyId, crn, ";
                        // The text from GetSqlList is spliced straight into IN ( ... ), so it must
                        // read as a valid SQL list body.
                        sql = sql + " lastUpdated FROM event WHERE equipmentKeyId IN (" + eqKeys;
                        sql = sql + ") AND event.event_start>=@start AND event.event_end<=@end;";
                    }
                }
                else
                {
                    //get the list of all equipment that matches the course
                    string allEquipmentForCourse = GetAllAvailableEquipment(cs.CrnCode);
                    // Two hops: the course's CRN code gives catalog equipment ids, and those give
                    // the site equipment items that sit under them.
                    string allEquipmentKeyIds = GetAllAvailableEquipmentKeyIds(allEquipmentForCourse);
                    sql = "SELECT event_id, title, description, event_start, event_end, user_id, equipmentKeyId, crn, ";
                    sql = sql + " lastUpdated FROM event WHERE equipmentKeyId IN (" + allEquipmentKeyIds;
                    sql = sql + ") AND event.event_start>=@start AND event.event_end<=@end;";
                }
            }
            else
            {
                //get the list of all available crn that user has access to and match termKeyId

                string allCrns = GetAllAvailableCrns(cs);
                // Three hops with no course chosen: the role-dependent CRNs for the term, then
                // their catalog equipment, then the site items.
                string allEquipment = GetAllAvailableEquipment(allCrns);
                string allEquipmentKeyIds = GetAllAvailableEquipmentKeyIds(allEquipment);

                //user is not signed into a course
                sql = "SELECT event_id, title, description, event_start, event_end, user_id, equipmentKeyId, crn, ";
                sql = sql + " lastUpdated FROM event WHERE equipmentKeyId IN (" + allEquipmentKeyIds;
                sql = sql + ") AND event.event_start>=@start AND event.event_end<=@end;";
            }

            // The id lists are already part of the SQL text. Only the two dates are bound as
            // parameters.
            cmd = new SqlCommand(sql, conn);
            // @start and @end take CalendarState's calendar dates, not the method's start and end
            // arguments.
            cmd.Parameters.AddWithValue("@start", cs.CalendarStartDate);
            cmd.Parameters.AddWithValue("@end", cs.CalendarEndDate);
            string calendarUid = cs.CalendarUid;

            try
            {
                // Any role value above authenticatedUser makes every event editable. Otherwise a
                // row is editable only when its user_id equals CalendarUid, which is read from the
                // state separately from Uid.
                bool hasStaffPrivilages = cs.UserRole > Entity.Utility.GetRoleValueFromRoleName("authenticatedUser");
                conn.Open();
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    CalendarEvent ev = new CalendarEvent();
                    // id and eventKeyId are both filled from event_id.
                    ev.id = rdr.SafeGetInt32("event_id");
                    ev.title = rdr.SafeGetString("title","");
                    // description is cast directly instead of going through a SafeGet helper like
                    // the other columns.
                    ev.description = (string)rdr["description"];
                    ev.start = rdr.SafeGetDateTime("event_start");
                    ev.end = rdr.SafeGetDateTime("event_end");
                    ev.userId = rdr.SafeGetString("user_id","");
                    ev.equipmentKeyId = rdr.SafeGetInt32("equipmentKeyId");
                    ev.eventKeyId = rdr.SafeGetInt32("event_id");
                    ev.editable = hasStaffPrivilages || ev.userId == calendarUid;
                    ev.crn = rdr.SafeGetString("crn","");
                    result.Add(ev);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. Rows already added stay in result, so a
                // failure partway through the read returns a partial list.
                log.Error("getEvents() error ", ex);
            }
            finally
            {
                // Closes only a connection that actually opened. When Open throws, the state is
                // not Open and nothing is closed.
                if (conn.State.ToString().Equals("Open"))
                    conn.Close();
            }
            return result;
        }

        /// <summary>
        /// returns a list of siteEquipmentKeyIds as a String,
        /// in this format (0,2,5,6)
        /// </summary>
        /// <param name="eqList"></param>
        /// <returns></returns>
        private static string GetAllAvailableEquipmentKeyIds(string eqList)
        {
            // Maps catalog ids to site equipment ids. GROUP BY collapses duplicates, so each item
            // appears once even when a catalog id repeats in eqList.
            string sql = "SELECT siteEquipmentKeyId FROM siteEquipment WHERE equipmentCatalogKeyId IN (" + eqList;
            sql = sql + ") GROUP BY siteEquipmentKeyId;";
            // The query is handed to Entity.Utility.GetSqlList, whose string result is what the
            // callers splice into their IN clauses.
            return Entity.Utility.GetSqlList(sql);
        }

        /// <summary>
        /// returns a list of equipmentCatalogKeyIds as a String,
        /// in this format (0,2,5,6)
        /// </summary>
        /// <param name="crnList"></param>
        /// <returns></returns>
        private static string GetAllAvailableEquipment(string crnList)
        {
            // Maps CRNs to linked catalog ids. A catalog entry linked to several CRNs is listed
            // once because of the GROUP BY.
            string sql = "SELECT equipmentCatalogKeyId FROM courseEquipment WHERE crn IN (" + crnList;
            sql = sql + ") GROUP BY equipmentCatalogKeyId;";
            return Entity.Utility.GetSqlList(sql);
        }
        /// <summary>
        /// Returns a List of Crn in the form  String of ('1234','5678')
        /// </summary>
        /// <returns></returns>
        private static string GetAllAvailableCrns(CalendarState cs)
        {
            String sql = "";
            // Single quotes are doubled so the uid can sit inside a quoted SQL literal, turning
            // O'Neil into O''Neil. A null Uid becomes an empty string.
            string safeUid = (cs.Uid ?? "").Replace("'", "''");

            //if user is a staff or helpdesk or developer, get all crns for this termKeyId (terms have a campus) 

            if ((cs.UserRole > Entity.Utility.GetRoleValueFromRoleName("instructor"))
                || cs.UserRole == Entity.Utility.GetRoleValueFromRoleName("helpDesk"))
            {
                // Reached when the role value is above instructor or equals helpDesk. It returns
                // every CRN in the term that has an instructor row, with no user filter.
                sql = "SELECT courseInstructor.crn FROM courseInstructor INNER JOIN crn ON courseInstructor.crn = crn.crn ";
                // TermId is an int concatenated as text.
                sql += " WHERE termKeyId = " + cs.TermId;
                // GROUP BY keeps a CRN with two instructors from appearing twice.
                sql = sql + " GROUP BY courseInstructor.crn;";
            }
            //if user is  an instructor, get all crns for this termKeyId that they teach
            else if (cs.UserRole == Entity.Utility.GetRoleValueFromRoleName("instructor"))
            {
                // Reached for exactly the instructor role value: it returns only the CRNs in the
                // term whose courseInstructor row names this user.
                sql = "SELECT courseInstructor.crn FROM courseInstructor INNER JOIN crn ON courseInstructor.crn = crn.crn ";
                sql += " WHERE courseInstructor.aspNetUsersId = '" + safeUid + "' ";
                sql += " AND termKeyId = " + cs.TermId;
                sql = sql + " GROUP BY courseInstructor.crn;";
            }
            //else get all crns for this termKeyId registered for this student
            else
            {
                // Every other role, including authenticatedUser, gets the CRNs it is enrolled in
                // for the term, read from courseEnrollment instead of courseInstructor.
                sql = "SELECT courseEnrollment.crn FROM courseEnrollment INNER JOIN crn ON courseEnrollment.crn = crn.crn ";
                sql += " WHERE courseEnrollment.aspNetUsersId = '" + safeUid + "' ";
                sql += " AND termKeyId = " + cs.TermId;
                sql = sql + " GROUP BY courseEnrollment.crn;";
            }
            //return a string of crns "('1034','4234')
            return Entity.Utility.GetSqlList(sql);
        }



        /// <summary>
        /// update event - sets the title, description and user of the event
        /// </summary>
        /// <param name="eventKeyId"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="uid"></param>
        public static void updateEvent(int eventKeyId, string title, string description, string uid)
        {
            // Overwrites title, description and user_id together, so the caller must pass the
            // current owner to keep ownership unchanged. lastUpdated takes the database server's
            // clock through GETDATE().
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("UPDATE event SET title=@title, description=@description, user_id=@userId, lastUpdated = GETDATE() "
                + "WHERE event_id=@event_id", conn);
            cmd.Parameters.AddWithValue("@title", title);
            cmd.Parameters.AddWithValue("@description", description);
            cmd.Parameters.AddWithValue("@event_id", eventKeyId);
            cmd.Parameters.AddWithValue("@userId", uid);

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Failure is only logged; the method returns normally either way.
                log.Error("updateEvent() error ", ex);
            }
            finally
            {
                if (conn.State.ToString().Equals("Open"))
                    conn.Close();
            }
        }

        /// <summary>
        /// update event - post to the controller with startDate, endDate, fnction call
        /// returns -2 if there is a conflict, negative one if there is an error, else it returns
        /// the number of rows affected.
        /// </summary>
        /// <param name="eventKeyId"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static int updateEventTime(int eventKeyId, DateTime start, DateTime end, string uid)
        {
            // The value stays -1 when the UPDATE throws. -2 is returned earlier for a conflict.
            int rowsAffected = -1;
            // The stored event supplies the old times for the email and the owner to compare
            // against.
            CalendarEvent ourEvent = CalendarEvent.GetByEventKeyId(eventKeyId);
            DateTime oldStart = ourEvent.start;
            DateTime oldEnd = ourEvent.end;

            // The loaded event gets the proposed times before HasTimeConflict runs, so the check
            // is made against the new slot. oldStart and oldEnd keep the previous values for the
            // message.
            ourEvent.start = start;
            ourEvent.end = end;

            if (ourEvent.HasTimeConflict())
            {
                log.Error("The event, " + ourEvent.title + " has a conflict with another event.");
                // Returns before any email or write, so a conflicting move changes nothing.
                return -2;
            }

            string ownerId = uid;
            // Mail goes out only when the caller is not the owner. ownerId then switches to the
            // stored owner, so the UPDATE below keeps user_id unchanged instead of handing the
            // reservation to the person who moved it.
            if (!uid.Equals(ourEvent.userId))
            {
                //send email notification 
                ApplicationUserManager manager = HttpContext.Current.GetOwinContext().GetUserManager<ApplicationUserManager>();
                ownerId = ourEvent.userId;
                ApplicationUser updatedBy = manager.FindById(uid);
                ApplicationUser person = manager.FindById(ownerId);
                string equipmentDetailsForEmail = "";
                // The RIGHT OUTER JOIN keeps the event row even when no equipment matches. SQL
                // Server's CONCAT turns NULL parts into empty text, so the result can read like ":
                // - description". A null scalar means no event row, and the equipment line is then
                // omitted.
                string sql = "SELECT CONCAT(ec.equipmentDescription, ': ', se.equipmentSerialNumber, ' - ', e.description) ";
                sql += "AS EventDesc FROM equipmentCatalog AS ec INNER JOIN siteEquipment AS se ON ";
                sql += "ec.equipmentCatalogKeyId = se.equipmentCatalogKeyId RIGHT OUTER JOIN event AS e ON ";
                sql += "se.siteEquipmentKeyId = e.equipmentKeyId WHERE e.event_id = " + ourEvent.id;
                object equipmentDetails = Entity.Utility.ExecuteScalar(sql);
                if (equipmentDetails != null)
                {
                    // Encoded because the message body is HTML and the description is free text.
                    equipmentDetailsForEmail = HttpUtility.HtmlEncode(equipmentDetails.ToString()) + " <br /> ";
                }
                string msg = "Hi, <br /> <br /> ";
                msg = msg + updatedBy.Email + " has rescheduled your reservation for the CALVEVAN Lab Site. <br /> <br /> ";
                msg = msg + equipmentDetailsForEmail;
                msg += "The original reservation was:&nbsp;";
                // Only the start's date is printed. Times use h:mm tt, so 14:05 shows as 2:05 PM.
                msg += oldStart.ToString("M/d/yyyy") + "  Start: " + oldStart.ToString("h:mm tt") + "  End: " + oldEnd.ToString("h:mm tt") + " <br /> ";
                msg += "The new reservation is:&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;";
                msg += start.ToString("M/d/yyyy") + "  Start: " + start.ToString("h:mm tt") + "  End: " + end.ToString("h:mm tt") + " <br /> <br /> ";

                msg += "Contact <a href=\"mailto:" + updatedBy.Email + "\">" + updatedBy.Email + "</a>";
                msg += " if you have any questions about this change. <br /> <br /> ";
                msg += "Thank you.";

                // The mail is sent before the UPDATE runs, so it has already gone out if the write
                // then fails.
                manager.SendEmail(person.Id, "CALVEVAN Lab Site Schedule Change", msg);
            }

            //now we know there isn't a conflict and it's ok to update 
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("UPDATE event SET event_start=@event_start"
                + ", event_end=@event_end, user_id=@userId, lastUpdated = GETDATE() WHERE event_id=@event_id", conn);
            cmd.Parameters.AddWithValue("@event_start", start);
            cmd.Parameters.AddWithValue("@event_end", end);
            cmd.Parameters.AddWithValue("@event_id", eventKeyId);
            // Either the caller, when the caller is the owner, or the stored owner.
            cmd.Parameters.AddWithValue("@userId", ownerId);

            try
            {
                conn.Open();
                // Number of rows changed: 1 for an existing event_id, 0 when none matches.
                rowsAffected = cmd.ExecuteNonQuery();
                
            }
            catch (Exception ex)
            {
                log.Error("updateEventTime() error ", ex);
            }
            finally
            {
                if (conn.State.ToString().Equals("Open"))
                    conn.Close();
            }
            return rowsAffected;
        }

        /// <summary>
        /// delete event - post to the controller with startDate, endDate, fnction call
        /// </summary>
        /// <param name="eventKeyId"></param>
        public static void deleteEvent(int eventKeyId)
        {
            // Deletes by key with no owner comparison and no notification. A failure is logged
            // only.
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("DELETE FROM event WHERE (event_id = @event_id)", conn);
            cmd.Parameters.AddWithValue("@event_id", eventKeyId);

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Error("deleteEvent() error ", ex);
            }
            finally
            {
                if (conn.State.ToString().Equals("Open"))
                    conn.Close();
            }
        }

        /// We want to delete based on eventKeyId now
        /// <summary>
        /// delete event - post to the controller with startDate, endDate, fnction call
        /// </summary>
        /// <param name="eventToDelete"></param>
        /// <param name="uid"></param>
        public static void deleteEvent(ImproperCalendarEvent eventToDelete, string uid)
        {
            // The stored event, not the posted one, supplies the times and the description used in
            // the email. From eventToDelete only eventKeyId and description are read.
            CalendarEvent ourEvent = CalendarEvent.GetByEventKeyId(eventToDelete.eventKeyId);
            DateTime start = ourEvent.start;
            DateTime end = ourEvent.end;
            string comment = ourEvent.description;


            // Here ownerId serves only to look up the owner's account for the email. The DELETE
            // does not use it.
            string ownerId = uid;
            if (!uid.Equals(ourEvent.userId))
            {

                //send email notification 
                ApplicationUserManager manager = HttpContext.Current.GetOwinContext().GetUserManager<ApplicationUserManager>();
                ownerId = ourEvent.userId;
                ApplicationUser updatedBy = manager.FindById(uid);
                ApplicationUser person = manager.FindById(ownerId);
                string equipmentDetailsForEmail = "";
                string sql = "SELECT CONCAT(ec.equipmentDescription, ': ', se.equipmentSerialNumber, ' - ', e.description) ";
                sql += "AS EventDesc FROM equipmentCatalog AS ec INNER JOIN siteEquipment AS se ON ";
                sql += "ec.equipmentCatalogKeyId = se.equipmentCatalogKeyId RIGHT OUTER JOIN event AS e ON ";
                sql += "se.siteEquipmentKeyId = e.equipmentKeyId WHERE e.event_id = " + ourEvent.id;
                object equipmentDetails = Entity.Utility.ExecuteScalar(sql);
                if (equipmentDetails != null)
                {
                    // Encoded because it is placed into an HTML body.
                    equipmentDetailsForEmail = HttpUtility.HtmlEncode(equipmentDetails.ToString()) + " <br /> ";
                }
                string msg = "Hi, <br /> <br /> ";
                msg = msg + updatedBy.Email + " has deleted your reservation for the CALVEVAN Lab Site. <br /> <br /> ";
                msg = msg + equipmentDetailsForEmail;
                msg += "The original reservation was: &nbsp;";
                // Same one-date, h:mm tt layout as the reschedule message, with no new-time line.
                msg += start.ToString("M/d/yyyy") + "  Start: " + start.ToString("h:mm tt") + "  End: " + end.ToString("h:mm tt") + " <br /> <br /> ";

                // The posted description counts as a deletion note only when it is non-blank and
                // differs from the stored one. A stored "Print job" with a posted "Machine down"
                // adds the note. Posting "Print job" again adds nothing.
                if (!String.IsNullOrWhiteSpace(eventToDelete.description) && !comment.Equals(eventToDelete.description))
                {
                    msg += "The comment is: " + HttpUtility.HtmlEncode(eventToDelete.description) + ". <br /> <br /> ";
                }

                msg += "Contact <a href=\"mailto:" + updatedBy.Email + "\">" + updatedBy.Email + "</a>";
                msg += " if you have any questions about this change. <br /> <br /> ";
                msg += "Thank you.";

                // Sent before the DELETE, so the owner is notified even if the delete then fails.
                manager.SendEmail(person.Id, "CALVEVAN Lab Site Schedule Change", msg);
            }


            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("DELETE FROM event WHERE (event_id = @event_id)", conn);
            // The key comes from the posted object, the same key used to load ourEvent above.
            cmd.Parameters.AddWithValue("@event_id", eventToDelete.eventKeyId);

            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Error("deleteEvent() error ", ex);
            }
            finally
            {
                if (conn.State.ToString().Equals("Open"))
                    conn.Close();
            }
        }
        /// <summary>
        /// Returns -2 when no equipment is available, 0 when the insert or the lookup throws, and
        /// otherwise the new event_id.
        /// </summary>
        public static int addEvent(CalendarEvent cevent)
        {
            // The event is booked on the first id returned by GetAvailableEquipmentKeyIds, not on
            // cevent.equipmentKeyId itself.
            List<int> allAvailable = cevent.GetAvailableEquipmentKeyIds(cevent.equipmentKeyId);
            // An empty list, or a first id of zero or less, stops before any insert.
            if (allAvailable.Count <= 0 || allAvailable[0] <= 0) return -2 ;
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("INSERT INTO event(title, description, event_start, event_end, user_id"
                + ", equipmentKeyId, crn, lastUpdated) "
                + "VALUES(@title, @description, @event_start, @event_end, @userId, @eqId, @crn, GETDATE())", conn);
            cmd.Parameters.AddWithValue("@title", cevent.title);
            cmd.Parameters.AddWithValue("@description", cevent.description);
            cmd.Parameters.AddWithValue("@event_start", cevent.start);
            cmd.Parameters.AddWithValue("@event_end", cevent.end);
            cmd.Parameters.AddWithValue("@userId", cevent.userId);
            // The chosen item, not the requested one, is stored, so the saved equipmentKeyId can
            // differ from cevent's.
            cmd.Parameters.AddWithValue("@eqId", allAvailable[0]);
            cmd.Parameters.AddWithValue("@crn", cevent.crn);
            int maxId = 0;
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                // The new key is found by matching every inserted column except crn on the same
                // open connection. max picks the newest row when identical rows exist. The
                // parameters are added again because this is a new command.
                cmd = new SqlCommand("SELECT max(event_id) FROM event where title=@title AND description=@description " +
                    "AND event_start=@event_start AND event_end=@event_end AND user_id = @userId AND equipmentKeyId = @eqId", conn);
                cmd.Parameters.AddWithValue("@title", cevent.title);
                cmd.Parameters.AddWithValue("@description", cevent.description);
                cmd.Parameters.AddWithValue("@event_start", cevent.start);
                cmd.Parameters.AddWithValue("@event_end", cevent.end);
                cmd.Parameters.AddWithValue("@userId", cevent.userId);
                cmd.Parameters.AddWithValue("@eqId", allAvailable[0]);
            // ExecuteScalar returns the single max value, which is cast to int.
            maxId = (int)cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                log.Error("addEvent() error ", ex);
            }
            finally
            {
                if (conn.State.ToString().Equals("Open"))
                    conn.Close();
            }
            // Still 0 if anything in the try block threw, including after a successful INSERT.
            return maxId;
        }
    }
}

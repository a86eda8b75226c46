/*
 * Runs the reservation calendar page. Postback handlers keep the chosen term, course, resource and
 * calendar user in the inherited CalendarState properties. Static web methods called from script
 * add, move, edit and delete reservations through EventDAO. On first load the term and course
 * lists are selected from stored values, then RefreshDisplay picks the admin, instructor or
 * student view and rewrites SqlCourseDS's query. Changing the term resets the course and the
 * resource, changing the course resets the resource, and choosing a resource fills the user
 * picker. Web method edits need a numeric session role or the event id in the session idList.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using ThreeDLabManager.AppCode;
using ThreeDLabManager.Entity;
using Utility = ThreeDLabManager.Entity.Utility;
using ThreeDLabManager.Models;
using System.Data.Common;

namespace ThreeDLabManager
{
    public partial class ReservationCalendar : CalendarState
    {
       
        /// <summary>
        /// Any request without an authenticated identity or a Uid is sent to login with a return
        /// address to this page. Setup runs only on the first GET, while postbacks keep control
        /// state and let the change handlers act.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            log.Error("Entering ReservationCalendar.");
            if( !Context.User.Identity.IsAuthenticated || Uid == null)
                {
                log.Error("Not authenticated. " + Context.User.Identity.Name);
                Response.Redirect("~/Account/Login?ReturnUrl=~/ReservationCalendar.aspx");
                }

            if (!Page.IsPostBack)
            {

                // Binding before assigning SelectedValue gives the list its items, so the stored
                // TermId can be matched. The course list is bound the same way before CrnCode is
                // selected.
                ddlTerm.DataBind();

                ddlTerm.SelectedValue = TermId.ToString();
                ddlEnrolledCourses.DataBind();
                ddlEnrolledCourses.SelectedValue = CrnCode;

                // Chooses the role view and sets the course query parameters to the selected term.
                RefreshDisplay();

                // The calendar starts on the signed-in user's own reservations. Admins and
                // instructors can later point CalendarUid at someone else through ddlUser.
                CalendarUid = Uid;
            }
        }

        /// <summary>
        /// Roles are checked in priority order, so a user holding both instructor and admin roles
        /// gets the admin view. A signed-in user with none of the listed roles is sent to the home
        /// page.
        /// </summary>
        private void RefreshDisplay()
        {
            if (UserRoles.Contains("appAdmin") || UserRoles.Contains("admin") || UserRoles.Contains("maintenance"))
            {
                DisplayAdmin();
            }
            else if (UserRoles.Contains("instructor"))
            {
                DisplayInstructor();
            }
            else if (UserRoles.Contains("authenticatedUser"))
            {
                DisplayStudent();
            }

            else
            {
                log.Error("User is logged in, but has no role");
                Response.Redirect("~/Default.aspx");
            }
        }

        private void DisplayAdmin()
        {
            ResourceId = 0;
            // The placeholder row with crn '0' is selected for every courseInstructor row, but
            // UNION drops the duplicates so it appears once. Its leading space sorts it ahead of
            // real course names under ORDER BY Description. No uid filter is applied here, so
            // every instructor-assigned course of the term is listed.
            SqlCourseDS.SelectCommand = "SELECT '0' AS crn, ' Select an Available Course' AS Description FROM courseInstructor ci UNION ";
            SqlCourseDS.SelectCommand += "SELECT courseInstructor.crn, CONCAT(course.course, '-', crn.courseSection) AS Description ";
            SqlCourseDS.SelectCommand += "FROM courseInstructor INNER JOIN crn ON crn.crn = courseInstructor.crn ";
            SqlCourseDS.SelectCommand += " INNER JOIN course ON crn.courseKeyId = course.courseKeyId INNER JOIN term ON crn.termKeyId = @termKeyId ";
            SqlCourseDS.SelectCommand += " ORDER BY Description ";
            SqlCourseDS.SelectParameters["uid"].DefaultValue = Uid;
            SqlCourseDS.SelectParameters["termKeyId"].DefaultValue = ddlTerm.SelectedValue;

            // ddlUser is bound and preselected to the signed-in user. If that Uid is not among its
            // items the assignment throws, and the catch clears the selection and stores a fixed
            // text as SeldUserName.
            ddlUser.DataBind();
            try
            {
                ddlUser.SelectedValue = Uid;
                HttpContext.Current.Session["SeldUserName"] = ddlUser.SelectedItem.Text;
            }
            catch (Exception ex)
            {
                ddlUser.SelectedIndex = -1;
                log.Error("Uid " + Uid + " was not found in ddlUser.", ex);
                HttpContext.Current.Session["SeldUserName"] = "No user selected";
            }
            ddlUser.Visible = true;
            lblUser.Visible = false;

            lblEnrolledCourses.Text = "Assigned Courses:&nbsp;";
        }

        private void DisplayInstructor()
        {
            ResourceId = 0;
            SqlCourseDS.SelectCommand = "SELECT '0' AS crn, ' Select an Available Course' AS Description FROM courseInstructor ci UNION ";
            SqlCourseDS.SelectCommand += "SELECT courseInstructor.crn, CONCAT(course.course, '-', crn.courseSection) AS Description ";
            SqlCourseDS.SelectCommand += "FROM courseInstructor INNER JOIN crn ON crn.crn = courseInstructor.crn ";
            SqlCourseDS.SelectCommand += " INNER JOIN course ON crn.courseKeyId = course.courseKeyId INNER JOIN term ON crn.termKeyId = @termKeyId ";
            // Restricts the list to CRNs assigned to this instructor, plus the placeholder row.
            SqlCourseDS.SelectCommand += " WHERE courseInstructor.aspNetUsersId = @uid";
            SqlCourseDS.SelectCommand += " ORDER BY Description ";
            SqlCourseDS.SelectParameters["uid"].DefaultValue = Uid;
            SqlCourseDS.SelectParameters["termKeyId"].DefaultValue = ddlTerm.SelectedValue;

            ddlUser.DataBind();
            try
            {
                ddlUser.SelectedValue = Uid;
                HttpContext.Current.Session["SeldUserName"] = ddlUser.SelectedItem.Text;
            }
            catch (Exception ex)
            {
                ddlUser.SelectedIndex = -1;
                log.Error("Uid " + Uid + " was not found in ddlUser.", ex);
                HttpContext.Current.Session["SeldUserName"] = "No user selected";
            }
            ddlUser.Visible = true;
            lblUser.Visible = false;
            lblEnrolledCourses.Text = "Assigned Courses:&nbsp;";
        }

        private void DisplayStudent()
        {
            ResourceId = 0;
            // Same shape as the staff queries but driven by courseEnrollment, so a student sees
            // only the courses they are enrolled in for the selected term.
            SqlCourseDS.SelectCommand = "SELECT '0' AS crn, ' Select an Available Course' AS Description FROM courseEnrollment ce UNION ";
            SqlCourseDS.SelectCommand += "SELECT courseEnrollment.crn, CONCAT(course.course, '-', crn.courseSection) AS Description ";
            SqlCourseDS.SelectCommand += "FROM courseEnrollment INNER JOIN crn ON courseEnrollment.crn = crn.crn ";
            SqlCourseDS.SelectCommand += " INNER JOIN course ON crn.courseKeyId = course.courseKeyId INNER JOIN term ON crn.termKeyId = @termKeyId ";
            SqlCourseDS.SelectCommand += " WHERE courseEnrollment.aspNetUsersId = @uid";
            SqlCourseDS.SelectCommand += " ORDER BY Description ";
            SqlCourseDS.SelectParameters["uid"].DefaultValue = Uid;
            SqlCourseDS.SelectParameters["termKeyId"].DefaultValue = ddlTerm.SelectedValue;

            ddlUser.DataBind();
            // Students cannot pick another user: the picker is hidden, and their own name is shown
            // and stored in the session instead.
            lblUser.Text = UserName;
            ddlUser.Visible = false;
            lblUser.Visible = true;
            HttpContext.Current.Session["SeldUserName"] = UserName;
            lblEnrolledCourses.Text = "Enrolled Courses:&nbsp;";
        }

        public static string GetLegend(HttpContext context)
        {
            // Wraps the buttons from BuildLegend in a labelled div, so an empty legend still
            // yields the label.
            return "<div>Resource Legend:&nbsp;&nbsp;" + BuildLegend(context) + "</div>";
        }

        /// <summary>
        /// Builds one coloured button per equipment item from the state of a fresh CalendarState. A
        /// positive ResourceId gives just that resource, a chosen CRN gives that course's
        /// resources, and otherwise it lists resources of every course the user takes or teaches in
        /// the term. If TermId is 0 no query is built. Any failure while reading ends in the empty
        /// catch, so whatever was built, possibly an empty string, is returned.
        /// </summary>
        private static string BuildLegend(HttpContext context)
        {
            string legend = "";
            CalendarState calendarState = new CalendarState();
            string[] colors = CalendarEvent.GetColorList();
            string sql = "";
            if (calendarState.TermId != 0)
            {
                if (calendarState.ResourceId > 0)
                {
                    sql = "SELECT equipmentCatalog.equipmentCatalogKeyId, equipmentCatalog.equipmentDescription ";
                    sql += " FROM equipmentCatalog WHERE equipmentCatalog.equipmentCatalogKeyId = " + calendarState.ResourceId + ";";
                }
                else if (!String.IsNullOrWhiteSpace(calendarState.CrnCode) && !calendarState.CrnCode.Equals("0"))
                {
                    sql = "SELECT courseEquipment.equipmentCatalogKeyId, MAX(equipmentCatalog.equipmentDescription) AS Descr ";
                    sql += " FROM courseEquipment INNER JOIN equipmentCatalog ON courseEquipment.equipmentCatalogKeyId = ";
                    sql += " equipmentCatalog.equipmentCatalogKeyId  WHERE courseEquipment.crn = @crn";
                    sql += " GROUP BY courseEquipment.equipmentCatalogKeyId";
                }
                else
                {
                    sql = "SELECT courseEquipment.equipmentCatalogKeyId, MAX(equipmentCatalog.equipmentDescription) AS Descr ";
                    sql += " FROM courseEquipment INNER JOIN equipmentCatalog ON courseEquipment.equipmentCatalogKeyId = ";
                    sql += " equipmentCatalog.equipmentCatalogKeyId INNER JOIN";
                    sql += "(SELECT crn.termKeyId, crn.crn FROM crn INNER JOIN ";
                    sql += "(SELECT crn FROM courseEnrollment WHERE AspNetUsersId = @uid";
                    sql += " UNION ";
                    sql += " SELECT crn FROM courseInstructor WHERE AspNetUsersId = @uid) x ";
                    sql += "ON crn.crn = x.crn) y ON courseEquipment.crn = y.crn ";
                    sql += "WHERE y.termKeyId = " + calendarState.TermId + " GROUP BY courseEquipment.equipmentCatalogKeyId;";
                }
            }
            SqlCommand cmd = Utility.GetSqlCommand(sql);
            try
            {
                // Both parameters are added whichever query was built, and null values are passed
                // as DBNull.
                cmd.Parameters.AddWithValue("@crn", (object)calendarState.CrnCode ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@uid", (object)calendarState.Uid ?? DBNull.Value);
                Utility.OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();
                int buttonNumber = 1;
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                    {
                        // The equipment key picks a colour by remainder, so each item keeps its
                        // colour: with 10 entries, key 13 and key 23 both give index 3. Each entry
                        // holds a six-character background colour and, at position 7, a letter for
                        // the text colour: B for black, Y for yellow, anything else white.
                        int colorIndex = reader.SafeGetInt32(0, -1) % colors.Length;
                        string backColor = colors[colorIndex].Substring(0, 6);
                        string foreColor;
                        switch (colors[colorIndex].Substring(7, 1))
                        {
                            case "B":
                                foreColor = "000000";
                                break;
                            case "Y":
                                foreColor = "ffff00";
                                break;
                            default:
                                foreColor = "ffffff";
                                break;
                        }
                        // The description is attribute-encoded before it goes into the button's
                        // value, so quotes or angle brackets in catalog text do not break the
                        // markup.
                        string description = reader.SafeGetString(1, "", true);
                        legend += string.Format("<input id=\"Button{0}\" type=\"button\" class=\"btn btn-xs\" value=\"{1}\" style=\"margin: 1px; color: #{2}; background-color: #{3}\" />", buttonNumber, HttpUtility.HtmlAttributeEncode(description), foreColor, backColor);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Closing the connection closes the reader and gives the connection back to the pool.
                Utility.CloseSqlCommand(cmd);
            }
            return legend;
        }

        /// <summary>
        /// Runs a one-parameter query, sending a null value as DBNull. It returns the first column
        /// of the first row, null when there are no rows, or DBNull when that column is NULL. The
        /// connection is closed in finally even when the query throws, and the using block disposes
        /// the command.
        /// </summary>
        private static object ExecuteParameterizedScalar(string sql, string parameterName, string value)
        {
            using (SqlCommand cmd = Utility.GetSqlCommand(sql))
            {
                cmd.Parameters.AddWithValue(parameterName, (object)value ?? DBNull.Value);
                Utility.OpenSqlCommand(cmd);
                try
                {
                    return cmd.ExecuteScalar();
                }
                finally
                {
                    if (cmd.Connection != null)
                    {
                        cmd.Connection.Close();
                    }
                }
            }
        }

        #region Web Methods
        //usage - if user is admin - add event with userID
        [WebMethod(true)]
        public static string UpdateEvent(CalendarEvent cevent)
        {
            string returnString = string.Empty;
            // Edits are allowed when the numeric session role is above 9, or when the event id is
            // in the session idList that addEvent fills with events created in this session. A
            // role that fails int.TryParse counts as 0.
            var idList = (List<int>)HttpContext.Current.Session["idList"];
            int uRole;
            int.TryParse(HttpContext.Current.Session["UserRole"].ToString(), out uRole);
            if (uRole > 9 || (idList != null && idList.Contains(cevent.eventKeyId)))
            {
                // Only the description is checked: letters, digits and spaces pass, so 'Lab 3' is
                // saved while 'Lab-3' is refused with the unable message.
                if (CheckAlphaNumeric(cevent.description))
                {
                    EventDAO.updateEvent(cevent.eventKeyId, cevent.title, cevent.description, HttpContext.Current.Session["uid"].ToString());
                    returnString = "updated event with id:" + cevent.eventKeyId + " updated title to: " + cevent.title + " updated description to: " + cevent.description;
                }
                else
                {
                    returnString = "unable to update event with id:" + cevent.eventKeyId + " title : " + cevent.title + " description : " + cevent.description;
                }
            }
            else { returnString = "unable to update event with id:" + cevent.eventKeyId + " the event is Locked"; }
            return returnString;
        }
        //update event time
        [WebMethod(true)]
        public static string UpdateEventTime(ImproperCalendarEvent improperEvent)
        {
            string returnString = string.Empty;
            // Uses the same role-or-idList gate as UpdateEvent.
            var idList = (List<int>)HttpContext.Current.Session["idList"];
            int uRole;
            int.TryParse(HttpContext.Current.Session["UserRole"].ToString(), out uRole);
            if (uRole > 9 || (idList != null && idList.Contains(improperEvent.eventKeyId)))
            {
                // Both times go through ParseDateFromCalendar, and zero affected rows is reported
                // as a time conflict.
                int rowsAffected = EventDAO.updateEventTime(improperEvent.eventKeyId, ParseDateFromCalendar(improperEvent.start), ParseDateFromCalendar(improperEvent.end), HttpContext.Current.Session["uid"].ToString());
                if (rowsAffected > 0)
                {
                    returnString = "updated event with id:" + improperEvent.eventKeyId + " updated start to: " + improperEvent.start + " updated end to: " + improperEvent.end;
                }
                else { returnString = "unable to update event with id: " + improperEvent.eventKeyId + " there is a time conflict"; }
            }
            else { returnString = "unable to update event with id: " + improperEvent.eventKeyId + " the event is Locked"; }
            return returnString;
        }
        // Delete the calendar event
        [WebMethod(true)]
        public static string deleteEvent(ImproperCalendarEvent improperEvent)
        {
            string returnString = string.Empty;
            int eventKeyId = improperEvent.eventKeyId;
            int uRole;
            int.TryParse(HttpContext.Current.Session["UserRole"].ToString(), out uRole);
            // Users at or above the instructor's role value may delete any event, through the
            // overload taking the whole event and their uid. Others may delete only ids in their
            // session idList, through the id-only overload.
            int instructorValue = Utility.GetRoleValueFromRoleName("instructor");
            if (uRole >= instructorValue)
            {
                EventDAO.deleteEvent(improperEvent, HttpContext.Current.Session["uid"].ToString());
                returnString = "deleted event with id:" + eventKeyId;
            }
            else {
                var idList = (List<int>)HttpContext.Current.Session["idList"];
                if (idList != null && idList.Contains(eventKeyId))
                {
                    EventDAO.deleteEvent(eventKeyId);
                    returnString = "deleted event with id:" + eventKeyId;
                }
                else { returnString = "unable to delete event with id: " + eventKeyId + " the event is Locked"; }
            }
            return returnString;
        }
        // Add a new calendar event / reservation with title, description, start time, end time 
        [WebMethod(true)]
        public static int addEvent(ImproperCalendarEvent improperEvent)
        {
            // Returns -1 when no equipment is chosen or the description fails CheckAlphaNumeric,
            // and -2 when RoomHours reports the room closed for the course, term and requested
            // span. Otherwise it returns whatever EventDAO.addEvent returns.
            int returnVal = -1;
            int equipmentKeyId = improperEvent.equipmentKeyId;
            if (equipmentKeyId < 1) { return -1; }  // should never occur

            CalendarState cs = new CalendarState();

            if ( !RoomHours.IsOpen( cs.CrnCode, improperEvent.start, improperEvent.end, cs.TermId) )
                { return -2; }

            // The title is the target user's email. When no AspNetUsers row matches the session
            // calendarUid, the uid itself is used.
            var email = ExecuteParameterizedScalar("SELECT Email FROM AspNetUsers WHERE Id = @id", "@id", HttpContext.Current.Session["calendarUid"].ToString());
            if (email == null)
            {
                email = HttpContext.Current.Session["calendarUid"].ToString();
            }

            CalendarEvent calendarEvent = new ThreeDLabManager.AppCode.CalendarEvent
            {
                title = email.ToString(),
                description = improperEvent.description,
                start = ParseDateFromCalendar(improperEvent.start),
                end = ParseDateFromCalendar(improperEvent.end),
                equipmentKeyId = equipmentKeyId,
                userId = cs.CalendarUid,
                crn = cs.CrnCode
            };
            if (CheckAlphaNumeric(calendarEvent.description))
            {
                //save start, end and description
                returnVal = EventDAO.addEvent(calendarEvent);

                //add to id list
                var idList = (List<int>)HttpContext.Current.Session["idList"];

                // Positive ids join the session idList, so this session can later edit, move or
                // delete the event through the idList gate.
                if (idList != null && returnVal > 0)
                {
                    idList.Add(returnVal);
                }
            }
            return returnVal;
        }
        #endregion //Web Methods

        protected void ddlUser_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Points CalendarUid at the picked user instead of the signed-in Uid.
            CalendarUid = ddlUser.SelectedValue;
        }

        //Parse input objects to Date objects
        private static DateTime ParseDateFromCalendar(object t)
        {
            // Null or unparseable input yields new DateTime(0), the earliest DateTime, rather than
            // an exception. Parsing follows the server's current culture.
            DateTime myDate = new DateTime(0);
            if (t == null)
            {
                return myDate;
            }
            if (DateTime.TryParse(t.ToString(), out myDate))
            {
                return myDate;
            }
            return myDate;
        }

        //Check improper names
        private static bool CheckAlphaNumeric(string str)
        {
            // Regular expression for Alpha-Numeric and spaces.
            string Pattern = "^[a-zA-Z0-9 ]*$";

            // Instantiate the regular expression object.
            Regex r = new Regex(Pattern, RegexOptions.IgnoreCase);

            // Match the regular expression pattern against a text string.
            return r.Match(str).Success;

        }

        protected void ddlTerm_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The course, resource and CrnCode belong to the old term, so they go back to the
            // placeholder before RefreshDisplay rebinds the course query for the new term.
            TermId = int.Parse(ddlTerm.SelectedValue);
            ddlEnrolledCourses.SelectedIndex = 0;
            CrnCode = "0";
            ddlAvailableResources.SelectedIndex = 0;
            ResourceId = 0;
            RefreshDisplay();
        }

        protected void ddlAvailableResources_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The user picker is reloaded only while it is visible, which is in the admin and
            // instructor views.
            ResourceId = int.Parse(ddlAvailableResources.SelectedValue);
            if ( ddlUser.Visible )
                {
                string sql;
                if ( ResourceId > 0 && !String.IsNullOrWhiteSpace(CrnCode) )
                    {
                    // Lists the course's enrolled users by Id and Email, and the outer join keeps
                    // enrollments without a matching user row. The crn select parameter is added
                    // on first use and updated afterwards.
                    sql = "SELECT Id, Email FROM courseEnrollment LEFT OUTER JOIN AspNetUsers ON Id = AspNetUsersId ";
                    sql += "WHERE crn = @crn";
                    Parameter crnParameter = SqlUserSelDS.SelectParameters["crn"];
                    if (crnParameter == null)
                        {
                        SqlUserSelDS.SelectParameters.Add("crn", CrnCode);
                        }
                    else
                        {
                        crnParameter.DefaultValue = CrnCode;
                        }
                    }
                else if ( !String.IsNullOrWhiteSpace(CrnCode) )
                    {
                    // Without a resource, or without a course, the picker gets a single prompt
                    // row.
                    sql = "SELECT -1 AS Id, 'Select a Resource First' AS Email ";
                    }
                else
                    {
                    sql = "SELECT -1 AS Id, 'Select a Course First' AS Email ";
                    }
                SqlUserSelDS.SelectCommand = sql;
                ddlUser.DataBind();
                // After binding, the signed-in user's own entry is inserted first and CalendarUid
                // is reset to Uid. The default reservation is therefore the instructor's own until
                // another user is picked.
                ddlUser.Items.Insert(0, new ListItem("Add an Instructor Reservation", Uid));
                CalendarUid = Uid;
                }
        }

        [WebMethod(true)]
        public static int refreshCal()
        {
            // Always returns 1 and changes nothing.
            return 1;
        }

        [WebMethod(true)]
        public static int Ddl_SelectedIndexChanged(ImproperCalendarEvent sels)
        {
            // The ImproperCalendarEvent fields carry the selections under other names: title holds
            // the CRN, eventKeyId the term id, equipmentKeyId the resource id and userId the
            // chosen user.
            string crnCode = sels.title;
            int equipmentKeyId = sels.equipmentKeyId;
            string userUid = sels.userId;
            int termKeyId = sels.eventKeyId;

            CalendarState calendarState = new ThreeDLabManager.Models.CalendarState();

            if (crnCode != null)
            {
                calendarState.CrnCode = crnCode;
            }
            calendarState.ResourceId = equipmentKeyId;
            calendarState.TermId = termKeyId;
            // Only a userId longer than 30 characters is taken as a user id. Anything shorter,
            // such as a -1 prompt value, falls back to the signed-in Uid.
            if (userUid != null && userUid.Length > 30)
            {
                calendarState.CalendarUid = userUid;
            }
            else { calendarState.CalendarUid = calendarState.Uid; }
            return 1;
        }

        protected void ddlEnrolledCourses_SelectedIndexChanged(object sender, EventArgs e)
        {
            CrnCode = ddlEnrolledCourses.SelectedValue;
            // courseKeyId stays 0 when the CRN has no row or the value is not numeric. CourseId is
            // set before ddlAvailableResources is rebound.
            object o = ExecuteParameterizedScalar("SELECT courseKeyId FROM crn WHERE crn = @crn", "@crn", CrnCode);
            int courseKeyId = 0;
            if (o != null)
            {
                int.TryParse(o.ToString(), out courseKeyId);
            }
            CourseId = courseKeyId;
            // The room number is found through the CRN's lab, and a missing row leaves the label
            // empty.
            o = ExecuteParameterizedScalar("SELECT RoomNum FROM Lab WHERE LabKeyId = (SELECT LabKeyId FROM crn WHERE crn = @crn)", "@crn", CrnCode);
            lblClassroom.Text = (o != null) ? o.ToString() : "";
            ddlAvailableResources.DataBind();
            // The resource selection goes back to the first item and ResourceId to 0, so a choice
            // from the previous course is not kept.
            ddlAvailableResources.SelectedIndex = 0;
            ResourceId = 0;
            if (ddlUser.Visible )
                {
                string sql;
                // The user picker gets only a prompt row here; enrolled users are loaded once a
                // resource is chosen.
                if ( !String.IsNullOrWhiteSpace(CrnCode) && !CrnCode.Equals("0") )
                    {
                    sql = "SELECT -1 AS Id, 'Select a Resource First' AS Email ";
                    }
                else
                    {
                    sql = "SELECT -1 AS Id, 'Select a Course First' AS Email ";
                    }
                SqlUserSelDS.SelectCommand = sql;
                ddlUser.DataBind();
                }
            
        }
    }
}

/*
 * Code-behind for the site administration page. Admins and appAdmins edit per-site information
 * here, while instructor and helpdesk users can open the page with the site-information panel
 * hidden. The term, site and course dropdowns write TermId, SiteId and CrnCode from CalendarState,
 * and static page methods called from the calendar script add, move, comment on and delete
 * room-hours events. Those methods accept an event id only if it appears in the Session "idList",
 * which the hours feed fills with the ids it returned and CheckAndSave extends with each id it
 * saves. Small ADO.NET helpers run the parameterised scalar and non-query SQL for the
 * site-information checks.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Web;
using System.Web.Services;
using System.Web.UI.WebControls;
using log4net;
using Microsoft.AspNet.Identity.EntityFramework;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    public partial class AdminPage : CalendarState
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected void Page_Load(object sender, EventArgs e)
        {

            log.Debug("Entering AdminPage page.");
            if (!Context.User.Identity.IsAuthenticated)
            {
                // Redirect ends the response here, so the user lookup below runs only for
                // signed-in users.
                Response.Redirect("~/Account/Login?ReturnUrl=SiteAdmin/AdminPage.aspx");
            }
            //And check Roles
            ApplicationDbContext db = new ApplicationDbContext();
            var userManager = new Microsoft.AspNet.Identity.UserManager<ApplicationUser>(new UserStore<ApplicationUser>(db));
            var currentUser = userManager.FindByEmail(Context.User.Identity.Name);
            var UserId = currentUser.Id;
            // Users with neither admin role lose the site-information panel; of those, only
            // instructor and helpdesk users may stay on the page.
            if (!userManager.IsInRole(UserId, "admin") && !userManager.IsInRole(UserId, "appAdmin"))
            {
                uplSiteInfo.Visible = false;
                if (!userManager.IsInRole(UserId, "instructor") && !userManager.IsInRole(UserId, "helpdesk"))
                {
                    log.Warn(Context.User.Identity.Name + " attempted to access SiteAdmin/AdminPage.aspx.  Not authorized.");
                    Response.Redirect("~/Default.aspx"); //go to generic error page.
                }
            }
            if (!Page.IsPostBack)
            {
                ddlTerm.DataBind();
                ddlTerm.SelectedValue = TermId.ToString();
                // SiteId is applied before binding. When SiteId is empty, the list is bound and
                // its selected value becomes SiteId.
                ddlSite.SelectedValue = SiteId;
                if (string.IsNullOrEmpty(SiteId)) { ddlSite.DataBind(); SiteId = ddlSite.SelectedValue; }
                // The heading reads the "siteSeld" session entry directly, not SiteId.
                lblCurrentSite.Text = "Site Administration for " + Page.Session["siteSeld"]; 
                ddlCrn.SelectedIndex = 0;
                // "0" matches the placeholder course item, so a fresh load starts with no course
                // chosen.
                CrnCode = "0"; //the "Select a Course" item
                lblCalendarTitle.Text = "Room Open Hours:";
                RefreshSiteInfoDisplay();
            }
        }

        protected void ddlSite_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An edit row index would otherwise carry over onto another site's rows.
            if (gvSiteInformation.EditIndex > -1)
            {
                gvSiteInformation.EditIndex = -1; //gotta commit before deleting
            }
            SiteId = ddlSite.SelectedValue;
            RefreshSiteInfoDisplay();
        }
        /// <summary>
        /// Shows the generate button when the current site has no siteInformation rows and the grid
        /// otherwise: a count of "0" shows the button, and "12" shows the grid. The blank check
        /// covers a missing scalar result.
        /// </summary>
        private void RefreshSiteInfoDisplay()
        {
            //Site has information LIKE the expected records from the generated records.  Assume a full generation if that's the case.
            string siteInfoCount = GetScalarStringWithParameters("SELECT COUNT(*) FROM siteInformation WHERE siteKeyId = @siteKeyId", CreateParameter("@siteKeyId", SiteId));
            if (string.IsNullOrWhiteSpace(siteInfoCount) || siteInfoCount.Equals("0"))
            {
                btnGenerateSI.Visible = true;
                gvSiteInformation.Visible = false;
            }
            else //use the existing info
            {
                btnGenerateSI.Visible = false;
                gvSiteInformation.Visible = true;
            }
        }

        private static SqlParameter CreateParameter(string name, object value)
        {
            // Null becomes DBNull.Value because ADO.NET treats a parameter whose Value is null as
            // not supplied instead of sending SQL NULL.
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Opens a fresh connection for each call. ExecuteScalar gives null when there is no row,
        /// and a SQL NULL result is mapped to null too, so callers test only for null.
        /// </summary>
        private static object ExecuteScalarWithParameters(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(parameters);
                object result = cmd.ExecuteScalar();
                return result == DBNull.Value ? null : result;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text, or null; for example, a COUNT(*) of 3
        /// comes back as "3".
        /// </summary>
        private static string GetScalarStringWithParameters(string sql, params SqlParameter[] parameters)
        {
            object result = ExecuteScalarWithParameters(sql, parameters);
            return result == null ? null : result.ToString();
        }

        private static void ExecuteNonQueryWithParameters(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes only the comments of an event that the caller's session may touch, meaning its
        /// id is in Session "idList". The stored record is reloaded, so any other fields the client
        /// sends are ignored.
        /// </summary>
        [WebMethod(true)]
        public static string UpdateRoomHoursComments(RoomHours chours)
        {
            string result = string.Empty;
            List<int> currentIds = (List<int>)HttpContext.Current.Session["idList"];
                      
            if( currentIds != null &&  currentIds.Contains(chours.RoomHoursKeyId) )
            {
                RoomHours storedHours = RoomHours.GetRoomHoursByKeyId(chours.RoomHoursKeyId);
                   
                 storedHours.Comments = chours.Comments;

                // CheckAndSave returns -1 when the comments hold anything but letters, digits and
                // spaces, which produces the failure message; on success it also appends the saved
                // id to idList.
                if (CheckAndSave(storedHours) > 0)
                {
                    result = "updated event with id:" + chours.RoomHoursKeyId + " updated comments to: " + chours.Comments;
                }
                else
                {
                    result = "unable to update comments for event with id: " + chours.RoomHoursKeyId;
                }
            }
            else
            {
                result = "unable to update comments for event with id: " + chours.RoomHoursKeyId + " the event is Locked";
            }

            return result;
        }

        /// <summary>
        /// Moves an event to the client's date and times, again only for ids in idList. This path
        /// calls Save directly, so there is no comments check and no idList update, and the success
        /// text is returned whatever Save returns.
        /// </summary>
        [WebMethod(true)]
        public static string UpdateHours(RoomHours chours)
        {
            string result = string.Empty;
            List<int> currentIds = (List<int>)HttpContext.Current.Session["idList"];

            if (currentIds != null && currentIds.Contains(chours.RoomHoursKeyId))
            {
                RoomHours storedHours = RoomHours.GetRoomHoursByKeyId(chours.RoomHoursKeyId);

                storedHours.Dates = chours.Dates;
                storedHours.OpenTime = chours.OpenTime;
                storedHours.CloseTime = chours.CloseTime;

                storedHours.Save();

                result = "updated hours for event with id:" + chours.RoomHoursKeyId;                
            }
            else
            {
                result = "unable to update hours for event with id: " + chours.RoomHoursKeyId + " the event is Locked";
            }

            return result;
        }

        /// <summary>
        /// Deletes an event if the session's idList holds its id; the id is left in the list
        /// afterwards.
        /// </summary>
        [WebMethod(true)]
        public static string deleteRoomHoursEvent(int RoomHoursId)
        {
            string result = string.Empty;
            List<int> currentIds = (List<int>)HttpContext.Current.Session["idList"];

            if( currentIds != null &&  currentIds.Contains(RoomHoursId) )
            {
                RoomHours.deleteEvent(RoomHoursId);

                result = "deleted event with id:" + RoomHoursId;
            }
            else
            {
                result = "unable to delete event with id: " + RoomHoursId + " the event is Locked";
            }

            return result;
        }

        /// <summary>
        /// Adds an event for the CrnCode and TermId read from a new CalendarState. It returns -2
        /// when no course code is set, and otherwise the last id from CheckAndSave, which is -1 if
        /// the comments fail the check.
        /// </summary>
        [WebMethod(true)]
        public static int addHours(RoomHours improperEvent)
        {
            CalendarState calendarState = new CalendarState();
            int newId = -1;

            if(string.IsNullOrWhiteSpace(calendarState.CrnCode) )
            {
                return -2; //crn not set yet. unable to update
            }

            // Rebuilding from Ticks keeps the client's date and time but leaves the Kind
            // unspecified.
            DateTime firstDate = new DateTime(improperEvent.Dates.Ticks);

            RoomHours newHoursRecord = new RoomHours
            {
                Comments = improperEvent.Comments,
                Dates = firstDate,
                OpenTime = improperEvent.OpenTime,
                CloseTime = improperEvent.CloseTime,
                Crn = calendarState.CrnCode,
                TermKeyId = calendarState.TermId
            };
            // Days equal to 1 means a weekly repeat on the weekday of the first date across the
            // whole term; any other value saves a single event.
            if (improperEvent.Days != 1)
            {
                newId = CheckAndSave(newHoursRecord);
            }
            else
            {
                //Event repeats daily.  Add a set of events.
                int startDay = (int)firstDate.DayOfWeek;
                Term t = Term.GetTermFromTermKeyId(calendarState.TermId);
                DateTime currentDay = new DateTime(t.TermStart.Ticks);
                // The loop steps one day at a time from term start to the first matching weekday,
                // then in 7-day steps, and includes the end date. If the term starts on a Monday
                // and the chosen date is a Wednesday, two single steps reach the first Wednesday,
                // and each later Wednesday gets a record. The same object is saved each time with
                // its date changed.
                while (currentDay.CompareTo(new DateTime(t.TermEnd.Ticks)) < 1)
                {
                    if (startDay == (int)currentDay.DayOfWeek)
                    {
                        newHoursRecord.Dates = currentDay;
                        newId = CheckAndSave(newHoursRecord);

                        currentDay = currentDay.AddDays(7);
                    }
                    else
                    {
                        currentDay = currentDay.AddDays(1);
                    }
                }
            }
            
            return newId;

        }
        /// <summary>
        /// Saves only when the comments consist of letters, digits and spaces, and an empty string
        /// passes. The new id is appended to Session idList so that later update and delete calls
        /// accept it; the method returns -1 when the check fails.
        /// </summary>
        private static int CheckAndSave(RoomHours hours)
        {
            int newId = -1;
            if (CheckAlphaNumeric(hours.Comments))
            {
                newId = hours.Save();
                    
                //then add to session variable array 
                List<int> currentIds = (List<int>)HttpContext.Current.Session["idList"];
                if (currentIds != null)
                {
                    currentIds.Add(newId);
                }
            }
            return newId;
        }
  

        /// <summary>
        /// Parses a calendar value through its text; null or unparsable input gives tick 0, which
        /// is DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDateFromCalendar(object t)
        {
            DateTime parsedJsDate = new DateTime(0);
            if (t != null)
            {
                string jsDate = t.ToString();
                DateTime.TryParse(jsDate, out parsedJsDate);
            }
            return parsedJsDate;
        }

        private static bool CheckAlphaNumeric(string str)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(str, @"^[a-zA-Z0-9 ]*$");
        }

        protected void ddlRoom_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Called from page script when a course is picked. The course code arrives in the Comments
        /// field and is stored with the term in a new CalendarState, and the method returns 1
        /// whatever happens.
        /// </summary>
        [WebMethod(true)]
        public static int Crn_SelectedIndexChanged(RoomHours sels)
        {
            string hoursType = sels.HoursType;
            string crn = sels.Comments;
            int termKeyId = sels.TermKeyId;
            
            CalendarState calendarState = new CalendarState();
            int retVal;
            if (hoursType != null)
            {
                int.TryParse(hoursType, out retVal);
            }
            
            if (crn != null)
            {
                calendarState.CrnCode = crn;
            }
            calendarState.TermId = termKeyId;
            return 1;
        }
        /// <summary>
        /// Stores the chosen course and titles the calendar with its site short name and room
        /// number, as in "X Room 12 Open Hours:". When no row matches, as with the "0" placeholder,
        /// the generic title is used.
        /// </summary>
        protected void ddlCrn_SelectedIndexChanged(object sender, EventArgs e)
        {
            CrnCode = ddlCrn.SelectedValue;
            object roomLabel = ExecuteScalarWithParameters("SELECT CONCAT(shortSiteName, ' Room ', RoomNum) FROM crn " +
                " INNER JOIN Lab ON crn.LabKeyId = Lab.LabKeyId " +
                " INNER JOIN site ON Lab.siteKeyId = site.siteKeyId WHERE crn = @crn", CreateParameter("@crn", CrnCode));
            if (roomLabel != null)
            {
                lblCalendarTitle.Text = roomLabel.ToString() + " Open Hours:";
            }
            else
            {
                lblCalendarTitle.Text = "Room Open Hours:";
            }
        }

        protected void ddlTerm_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Int32.Parse throws if the value is not numeric. Changing the term rebinds the course
            // list for that term and resets the course and the resource to their "none" values.
            TermId = Int32.Parse(ddlTerm.SelectedValue);
            ddlCrn.DataBind();
            ddlCrn.SelectedIndex = 0;
            CrnCode = "0"; //"Select a Course";
            ResourceId = 0; //none.
        }

        /// <summary>
        /// Acts only when the selected site has no siteInformation rows. It takes the siteKeyId
        /// that the unordered query returns first, copies that site's description keys, inserts
        /// each one for this site with an empty value, and then shows the grid.
        /// </summary>
        protected void btnGenerateSI_Click(object sender, EventArgs e)
        {
            //Regenerates table of info.   Mostly worried about a site having zero info, but overwriting other info is also an issue.
            string siteInfoCount = GetScalarStringWithParameters("SELECT COUNT(*) FROM siteInformation WHERE siteKeyId = @siteKeyId", CreateParameter("@siteKeyId", ddlSite.SelectedValue));
            if (string.IsNullOrWhiteSpace(siteInfoCount) || siteInfoCount.Equals("0"))
            {
                string siteId = Utility.GetScalarString("SELECT siteKeyId FROM siteInformation");
                if (!string.IsNullOrWhiteSpace(siteId) && !siteId.Equals("0"))
                {
                    //Get base records from Main site.
                    List<SiteInformation> siteInformation = SiteInformation.GetBySiteKeyId(siteId);

                    foreach (SiteInformation siteInfo in siteInformation)
                    {
                        //Transfer data to this specific site.
                        string sql = "INSERT INTO siteInformation (DescriptionKey, Value, siteKeyId, lastUpdated) VALUES (@descriptionKey";
                        sql += ", '', @siteKeyId, GETDATE())";
                        // Only DescriptionKey is carried over, so the new rows are a list of keys
                        // whose values are filled in later through the grid.
                        ExecuteNonQueryWithParameters(sql, CreateParameter("@descriptionKey", siteInfo.DescriptionKey), CreateParameter("@siteKeyId", SiteId));
                    }
                    gvSiteInformation.DataBind();
                    RefreshSiteInfoDisplay();
                }
            }
        }

    }
}

/*
 * Code-behind for the course calendar page. On a first request it checks that the user is signed
 * in, copies any crn_id or pageAction query values into page state and reloads the bare page, then
 * sets UserType from the user's highest-ranked role. On every request, first load or postback,
 * RefreshPage rebuilds the course drop-down's query from UserType, the current user and the chosen
 * term. Picking a course stores its crn and looks up its course and term ids.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using log4net;
using ThreeDLabManager.AppCode;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Massive;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    public partial class Calendar : Models.CalendarState
    {
        /// <summary>
        /// Read and written through SessionVar under the key pageAction. Page_Load fills it from
        /// the query string just before the redirect to the bare page.
        /// </summary>
        public string PageAction {
            get { return SessionVar.Get<string>("pageAction"); }
            set { SessionVar.Set<string>("pageAction", value); }
        }

        /// <summary>
        /// Set by the role check on a first request and read by RefreshPage on every load,
        /// postbacks included, to choose the course query.
        /// </summary>
        public string UserType
        {
            get { return SessionVar.Get<string>("userType"); }
            set { SessionVar.Set<string>("userType", value); }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            log.Debug("Entered Calendar");

            // Only first requests run the sign-in checks and the role lookup. Postbacks rely on
            // the UserType that is already stored.
            if ( !IsPostBack )
            {
                log.Debug("Calendar page - not a postback.");
                bool redirect = false;

                if (this.Context == null || this.Context.User == null || this.Context.User.Identity == null)
                {
                    log.Fatal("Calendar page has a null Context");
                    Response.Redirect("~/");
                }

                // Response.Redirect ends the request by default, so an anonymous user never
                // reaches the role lookup. The ReturnUrl brings the user back to this page after
                // login.
                if (!this.Context.User.Identity.IsAuthenticated)
                {
                    log.Debug("User not authenticated, redirect to Login");
                    Response.Redirect("~/Account/Login?ReturnUrl=~/Calendar.aspx");
                }

                // Query values are copied into state and then dropped by redirecting to the bare
                // page. For example, ?crn_id=123 leads to a second request for ~/Calendar.aspx
                // with CrnCode already set to 123.
                string crnStr = Request.QueryString["crn_id"];
                if (crnStr != null)
                {
                    this.CrnCode = crnStr;
                    redirect = true;
                }

                log.Debug("Set the page action.");
                string queryPageAction = Request.QueryString["pageAction"];
                if (! String.IsNullOrWhiteSpace(queryPageAction) ) { 
                    this.PageAction = queryPageAction;
                    redirect = true;
                }

                if (redirect == true)
                {
                    Response.Redirect("~/Calendar.aspx");
                }

                // determine the user's role.
                ApplicationDbContext context = new ApplicationDbContext();
                UserManager<ApplicationUser> manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));
                // The signed-in name is used as the email to find the stored user and its id.
                string userId = manager.FindByEmail(this.Context.User.Identity.Name).Id;

                // Roles are checked from highest to lowest and the first match wins, so a user in
                // both instructor and admin becomes admin. A user in none of these five roles is
                // sent to the site root.
                if (manager.IsInRole(userId, "appAdmin") == true)
                {
                    this.UserType = "appAdmin";
                    log.Info(Context.User.Identity.Name + " is logged in as appAdmin.");
                } else if (manager.IsInRole(userId, "admin") == true)
                {
                    this.UserType = "admin";
                    log.Info(Context.User.Identity.Name + " is logged in as admin.");
                }
                else if (manager.IsInRole(userId, "maintenance") == true)
                {
                    this.UserType = "maintenance";
                    log.Info(Context.User.Identity.Name + " is logged in as maintenance.");
                }
                else if (manager.IsInRole(userId, "instructor") == true)
                {
                    this.UserType = "instructor";
                    log.Info(Context.User.Identity.Name + " is logged in as instructor.");
                }
                else if (manager.IsInRole(userId, "authenticatedUser") == true)
                {
                    this.UserType = "authenticatedUser";
                    log.Info(Context.User.Identity.Name + " is logged in as authenticatedUser.");
                }
                else
                {
                    log.Warn(Context.User.Identity.Name + " attempted to access SiteAdmin/Calendar.aspx.  Not authorized.");
                    Response.Redirect("~/");
                }
            }

            log.Debug("Refresh the page display.");
            RefreshPage();
        }

        private void RefreshPage()
        {

            // Each UNION branch begins with a placeholder row whose crn is '0'. UNION drops
            // duplicates, so the placeholder appears once, but only when the table in its FROM
            // clause has at least one row.
            switch (UserType)
            {
                case "appAdmin":
                case "admin":
                case "maintenance":
                    SqlCourseDS.SelectCommand = "SELECT '0' AS crn, 'Select an Available Course' AS Descr FROM courseEnrollment ce UNION ";
                    SqlCourseDS.SelectCommand += "SELECT crn, CONCAT(course.course, '-', crn.courseSection, '  ', t.termDescription) AS Descr ";
                    SqlCourseDS.SelectCommand += "FROM crn INNER JOIN course ON crn.courseKeyId = course.courseKeyId INNER JOIN term t ON crn.termKeyId = t.termKeyId ";
                    // A termKeyId of 0 matches every term, so staff see all sections until a term
                    // is chosen.
                    SqlCourseDS.SelectCommand += "WHERE 0 = @termKeyId OR t.termKeyId = @termKeyId ";
                    break;

                case "instructor":
                    SqlCourseDS.SelectCommand = "SELECT '0' AS crn, 'Select an Available Course' AS Descr FROM courseInstructor ci UNION ";
                    SqlCourseDS.SelectCommand += "SELECT courseInstructor.crn, CONCAT(course.course, '-', crn.courseSection, '  ', t.termDescription) AS Descr ";
                    SqlCourseDS.SelectCommand += "FROM courseInstructor INNER JOIN crn ON crn.crn = courseInstructor.crn ";
                    SqlCourseDS.SelectCommand += " INNER JOIN course ON crn.courseKeyId = course.courseKeyId INNER JOIN term t ON crn.termKeyId = t.termKeyId ";
                    // Instructors see only the sections linked to them through courseInstructor by
                    // @uid.
                    SqlCourseDS.SelectCommand += " WHERE courseInstructor.aspNetUsersId = @uid";
                    break;

                case "authenticatedUser":
                    SqlCourseDS.SelectCommand = "SELECT '0' AS crn, 'Select an Available Course' AS Descr FROM courseEnrollment ce UNION ";
                    SqlCourseDS.SelectCommand += "SELECT ce.crn, CONCAT(course.course, '-', crn.courseSection, '  ', t.termDescription) AS Descr ";
                    SqlCourseDS.SelectCommand += "FROM courseEnrollment ce INNER JOIN crn ON crn.crn = ce.crn ";
                    SqlCourseDS.SelectCommand += " INNER JOIN course ON crn.courseKeyId = course.courseKeyId INNER JOIN term t ON crn.termKeyId = t.termKeyId ";
                    // Other signed-in users see only the sections they are enrolled in.
                    SqlCourseDS.SelectCommand += " WHERE ce.aspNetUsersId = @uid ";
                    break;

                default:
                    SqlCourseDS.SelectCommand = "SELECT '0' AS crn, 'No Available Courses' AS Descr FROM courseEnrollment ce ";
                    break;
            }

            // The parameters are cleared first because this runs on every load and each load adds
            // them again. Both uid and termKeyId are added for every branch, whether or not that
            // branch's query uses them.
            SqlCourseDS.SelectParameters.Clear();
            SqlCourseDS.SelectParameters.Add("uid", Uid);
            int termKeyId = 0;
            // An empty or non-numeric term selection leaves termKeyId at 0, which the staff query
            // treats as all terms.
            int.TryParse(ddlTerm.SelectedValue, out termKeyId);
            SqlCourseDS.SelectParameters.Add("termKeyId", termKeyId.ToString());

        }

        private void FillClassList()
        {
        }

        protected void ddlEnrolledCourses_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.CrnCode = this.ddlEnrolledCourses.SelectedValue;
            this.ResourceId = 0; // all of the course's equipment
            // The argument after the SQL fills the positional placeholder @0.
            dynamic db = new Crn();
            string sql = "SELECT courseKeyId, courseSection, termKeyId, instructorKeyId FROM crn WHERE crn = @0";
            dynamic search = db.Query(sql, CrnCode);

            if (search != null)
            {
                // If the crn has no row, CourseId and TermId keep their earlier values. If several
                // rows come back, the last one wins.
                foreach (var result in search)
                {
                    this.CourseId = (int)result.courseKeyId;
                    this.TermId = (int)result.termKeyId;
                }
            }
        }
    }
}

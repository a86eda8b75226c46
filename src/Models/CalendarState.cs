/*
 * Base page that keeps per-user calendar and booking state in the ASP.NET session through
 * SessionVar, so the values follow the user across pages and postbacks. Each property maps to one
 * fixed session key, and pages such as AppLog derive from this class to share them. Unset values
 * read as null for strings and the list, 0 for ints, and DateTime.MinValue for dates.
 */
using System;
using System.Collections.Generic;
using System.Web;
using log4net;
using System.Reflection;
using System.Configuration;
using System.Web.UI;
using ThreeDLabManager;
using System.Data.SqlClient;
using ThreeDLabManager.AppCode;

namespace ThreeDLabManager.Models
{
    public class CalendarState : System.Web.UI.Page
    {
        /// <summary>
        /// GetCurrentMethod runs inside CalendarState's constructor, so derived pages log under
        /// CalendarState unless they declare their own logger, as AppLog does.
        /// </summary>
        protected readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string UserName
        {
            get { return SessionVar.Get<string>("userName"); }
            set { SessionVar.Set<string>("userName", value); }
        }
 
        public string Uid
        {
            get { return SessionVar.Get<string>("uid"); }
            set { SessionVar.Set<string>("uid", value); }
        }

        public string CalendarUid
        {
            get { return SessionVar.Get<string>("calendarUid"); }
            set { SessionVar.Set<string>("calendarUid", value); }
        }

        public List<string> UserRoles
        {
            get { return SessionVar.Get<List<string>>("userRoles"); }
            set { SessionVar.Set<List<string>>("userRoles", value); }
        }

        /// <summary>
        /// UserRole and UserRoles use separate keys, so setting one leaves the other unchanged.
        /// </summary>
        public int UserRole
        {
            get { return SessionVar.Get<int>("userRole"); }
            set { SessionVar.Set<int>("userRole", value); }
        }

        public int TermId
        {
            get { return SessionVar.Get<int>("termId"); }
            set { SessionVar.Set<int>("termId", value); }
        }

        public int CourseId // holds the id of the current course
        {
            get { return SessionVar.Get<int>("courseId"); }
            set { SessionVar.Set<int>("courseId", value); }
        }

        public int ResourceId
        {
            get { return SessionVar.Get<int>("resourceId"); }
            set { SessionVar.Set<int>("resourceId", value); }
        }

        public DateTime CalendarStartDate
        {
            get { return SessionVar.Get<DateTime>("calendarStartDate"); }
            set { SessionVar.Set<DateTime>("calendarStartDate", value); }
        }

        public DateTime CalendarEndDate
        {
            get { return SessionVar.Get<DateTime>("calendarEndDate"); }
            set { SessionVar.Set<DateTime>("calendarEndDate", value); }
        }

        public string CrnCode
        {
            get { return SessionVar.Get<string>("crnCode"); }
            set { SessionVar.Set<string>("crnCode", value); }
        }



        public string SiteId // holds the id of the site
        {
            get { return SessionVar.Get<string>("siteId"); }
            set { SessionVar.Set<string>("siteId", value); }
        }

        /// <summary>
        /// This is static and read once when the type initializes, and a missing
        /// MainConnectionString entry makes that initialization fail.
        /// </summary>
        protected static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;
    }

}

/*
 * Shows the signed-in user's reservations in four grids and records their actual usage. Page_Load
 * redirects anyone without a login and a session uid, then gives each SqlDataSource its query, uid
 * parameter and connection string, and the grids bind against them. After a row update,
 * gvReservations_RowUpdated loads or creates the ResourceUsageDB row for the event, saves the
 * edited times and comments, and rebinds.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using log4net;
using System.Reflection;
using ThreeDLabManager.Entity;

namespace ThreeDLabManager
{
    public partial class Dashboard : System.Web.UI.Page
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        protected void Page_Load(object sender, EventArgs e)
        {
            // An authenticated user without a session uid is also sent away. Response.Redirect
            // with one argument ends the response, so the ToString below is not reached.
            if (!Context.User.Identity.IsAuthenticated || Page.Session["uid"] == null)
            {
                Response.Redirect("~/Account/Login?ReturnUrl=~/Dashboard.aspx");
            }

            string uid = Page.Session["uid"].ToString();

            string SqlReservations = "SELECT e.event_id, e.description AS 'Desc', e.event_start, e.event_end, u.usageStart, u.usageEnd, e.user_id, s.description, u.comments ";
            SqlReservations += " FROM event e LEFT OUTER JOIN resourceUsage u ON e.event_id = u.event_id INNER JOIN siteEquipment s ON e.equipmentKeyId = s.siteEquipmentKeyId ";
            // Current: events starting from one day before now to one day after now. Adding an
            // integer to GETDATE() adds days.
            SqlReservations += " WHERE e.user_id = @uid AND (e.event_start >= (GETDATE() - 1)) AND (e.event_start < (GETDATE() + 1)) ";
            SqlReservations += " ORDER BY e.event_start DESC";
            SqlCurrentReservationsDS.SelectCommand = SqlReservations;
            SqlCurrentReservationsDS.SelectParameters.Clear();
            SqlCurrentReservationsDS.SelectParameters.Add("uid", uid);
            SqlCurrentReservationsDS.ConnectionString = connectionString;

            SqlReservations = "SELECT e.event_id, e.description AS 'Desc', e.event_start, e.event_end, u.usageStart, u.usageEnd, e.user_id, s.description, u.comments ";
            SqlReservations += " FROM event e LEFT OUTER JOIN resourceUsage u ON e.event_id = u.event_id INNER JOIN siteEquipment s ON e.equipmentKeyId = s.siteEquipmentKeyId ";
            SqlReservations += " WHERE e.user_id = @uid AND (e.event_start < (GETDATE() - 1)) AND ";
            // Past: events that started over a day ago and still lack a usage start or end. ISNULL
            // maps NULL to 0, so both cases match.
            SqlReservations += " (ISNULL(u.usageStart, 0) = 0 OR ISNULL(u.usageEnd, 0) = 0) ORDER BY e.event_start DESC";
            SqlPastReservationsDS.SelectCommand = SqlReservations;
            SqlPastReservationsDS.SelectParameters.Clear();
            SqlPastReservationsDS.SelectParameters.Add("uid", uid);
            SqlPastReservationsDS.ConnectionString = connectionString;

            SqlReservations = "SELECT e.event_id, e.description AS 'Desc', e.event_start, e.event_end, e.user_id, s.description ";
            SqlReservations += " FROM event e LEFT OUTER JOIN siteEquipment s ON e.equipmentKeyId = s.siteEquipmentKeyId ";
            // Future: events starting at least a day ahead, so the three windows do not overlap.
            // The left join keeps events that have no equipment row.
            SqlReservations += " WHERE e.user_id = @uid AND (e.event_start >= (GETDATE()+1))";
            SqlReservations += " ORDER BY e.event_start DESC";
            SqlFutureReservationsDS.SelectCommand = SqlReservations;
            SqlFutureReservationsDS.SelectParameters.Clear();
            SqlFutureReservationsDS.SelectParameters.Add("uid", uid);
            SqlFutureReservationsDS.ConnectionString = connectionString;

            // Hours per catalog type, using recorded usage times where present and reserved times
            // otherwise. A datetime difference cast to float is in days: 09:00 to 11:30 gives
            // 0.104167, and times 24 that is 2.5 hours.
            string sql = "SELECT x.HrsUsage, t.equipmentDescription FROM (SELECT SUM(CAST(e.event_end-e.event_start AS float))*24 AS HrsUsage, se.equipmentCatalogKeyId";
            sql += " FROM (SELECT e.equipmentKeyId, ISNULL(u.usageStart, e.event_start) AS event_start, ISNULL(u.usageEnd, e.event_end) AS event_end ";
            sql += " FROM event e LEFT OUTER JOIN resourceUsage u ON e.event_id = u.event_id ";
            sql += " WHERE e.user_id = @uid AND (e.event_start < (GETDATE() + 1))) e ";
            sql += " INNER JOIN siteEquipment se ON e.equipmentKeyId = se.siteEquipmentKeyId GROUP BY se.equipmentCatalogKeyId) x ";
            sql += " LEFT OUTER JOIN equipmentCatalog t ON t.equipmentCatalogKeyId = x.equipmentCatalogKeyId ";
            SqlLifetimeUsageDS.SelectCommand = sql;
            SqlLifetimeUsageDS.SelectParameters.Clear();
            SqlLifetimeUsageDS.SelectParameters.Add("uid", uid);
            SqlLifetimeUsageDS.ConnectionString = connectionString;
        }

        /// <summary>
        /// Keys[0] is the event id. NewValues are read by position as usage start, usage end and
        /// comments, so the edit columns must keep that order.
        /// </summary>
        protected void gvReservations_RowUpdated(object sender, System.Web.UI.WebControls.GridViewUpdatedEventArgs e)
        {
            System.Web.UI.WebControls.GridView gv = (System.Web.UI.WebControls.GridView)sender;

            int kid;
            if (!Int32.TryParse(e.Keys[0].ToString(), out kid)) return;

            // If no usage row exists yet, this is a blank entity with key 0. Setting EventKeyId
            // lets Save insert it for this event.
            ResourceUsageDB ru = ResourceUsageDB.GetByEventId(kid);
            ru.EventKeyId = kid;

            string usageStart = e.NewValues[0] == null ? "" : e.NewValues[0].ToString();
            string usageEnd = e.NewValues[1] == null ? "" : e.NewValues[1].ToString();
            string comments = e.NewValues[2] == null ? "" : e.NewValues[2].ToString();

            DateTime start;
            DateTime end;
            // Nothing is stored unless both times parse, and that includes the comment.
            if (DateTime.TryParse(usageStart, out start) && DateTime.TryParse(usageEnd, out end))
            {
                ru.UsageStart = start;
                ru.UsageEnd = end;
                ru.Comments = comments;
                ru.Save();
            }

            gv.DataBind();
        }
    }
}

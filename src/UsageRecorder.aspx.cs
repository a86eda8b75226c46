/*
 * Lets a user record actual start and end times for reservations. Page_Load stores the viewed
 * user's uid as the session calendarUid and shows a user picker to roles of 10 or more.
 * btnSelect_Click loads an event's saved times into the edit panel. btnOK_Click parses and saves
 * them, then rebinds the list and clears the panel through btnCancel_Click.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using log4net;
using System.Data.SqlClient;

namespace ThreeDLabManager
{
    public partial class UsageRecorder : System.Web.UI.Page
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public string EventId { get; set; }
        public string EventDate { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Context.User.Identity.IsAuthenticated || Session["uid"] == null) { Response.Redirect("~/Account/Login?ReturnUrl=~/UsageRecorder.aspx"); }

            if (!Page.IsPostBack)
            {
                string uid = HttpContext.Current.Session["uid"].ToString();  //uid

                int uRole;
                // A role that fails to parse counts as 0, which hides the user picker.
                int.TryParse(this.Page.Session["userRole"].ToString(), out uRole);

                if (uRole >= 10)
                {
                    ddlUser.DataBind();
                    ddlUser.SelectedValue = uid;
                    ddlUser.Visible = true;
                    lblUser.Visible = true;
                }
                else
                {
                    ddlUser.Visible = false;
                    lblUser.Visible = false;
                }

                HttpContext.Current.Session["calendarUid"] = uid;
            }
        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            int id;
            if (!int.TryParse(lblEid.Text, out id)) { log.Error("Could not find " + lblEid.Text); }
            else
            {
                Entity.ResourceUsageDB ur = Entity.ResourceUsageDB.GetByEventId( id );
                ur.EventKeyId = id;
                DateTime usageStart;
                DateTime usageEnd;
                // Both times are parsed against the date shown in lblDate, and nothing is saved
                // unless both parse.
                if (DateTime.TryParse(lblDate.Text + " " + txtStart.Text, out usageStart) && DateTime.TryParse(lblDate.Text + " " + txtEnd.Text, out usageEnd))
                {
                    ur.UsageStart = usageStart;
                    // An end earlier than the start is taken as the next day: 11:00 PM to 1:00 AM
                    // on one date saves an end on the following date.
                    ur.UsageEnd = usageEnd < usageStart ? usageEnd.AddDays(1) : usageEnd;
                    ur.Save();
                }
            }
            lvReservations.DataBind();
            btnCancel_Click(sender, e);

        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            lblEid.Text = "";
            lblDate.Text = "";
            lblEquip.Text = "";
            txtStart.Text = "";
            txtEnd.Text = "";
            pnlEdit.Visible = false;
        }

        protected void btnSelect_Click(object sender, EventArgs e)
        {
            int id;
            Button b = (Button)sender;
            // The button's CommandArgument carries the event id, and its Text carries the date
            // shown in the panel.
            int.TryParse(b.CommandArgument, out id);
            lblEid.Text = b.CommandArgument;
            lblDate.Text = b.Text;

            // Saved times come back in 'h:mm tt' form, and a NULL time comes back as an empty
            // string.
            string sql = "SELECT ISNULL(FORMAT(usageStart, 'h:mm tt'), '') AS usageStart FROM equipmentUsage WHERE event_id = " + id;
            object o = Entity.Utility.ExecuteScalar(sql);
            if (o != null)
            {
                txtStart.Text = o.ToString();
            }
            sql = "SELECT ISNULL(FORMAT(usageEnd, 'h:mm tt'), '') AS usageEnd FROM equipmentUsage WHERE event_id = " + id;
            o = Entity.Utility.ExecuteScalar(sql);
            if (o != null)
            {
                txtEnd.Text = o.ToString();
            }
            lblEquip.Text = "";
            pnlEdit.Visible = true;
        }

        protected void ddlUser_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Switching the user changes whose reservations the list shows on rebinding.
            HttpContext.Current.Session["calendarUid"] = ddlUser.SelectedValue;
            lvReservations.DataBind();
        }

    }

}

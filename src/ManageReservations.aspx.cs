/*
 * Shows the signed-in user their resource-usage rows from the last two weeks, lets them edit a
 * row, and lets them flag equipment for maintenance. Page_Load sends anonymous visitors to the
 * login page. On the first request it binds the inherited Uid and a 14-day cutoff to both data
 * sources. When a gvUsage row enters edit mode, gvUsage_RowDataBound fills its boxes from the
 * stored values. gvUsage_RowUpdating reads the boxes back into a ResourceUsageDB record and saves
 * it, calling SendMaintenanceRequestEmail when the maintenance box is newly checked.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;
using AjaxControlToolkit;
using ThreeDLabManager.Massive;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;

namespace ThreeDLabManager
{
    public partial class ManageReservations : ThreeDLabManager.Models.CalendarState
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Context.User.Identity.IsAuthenticated)
            {
                // Redirect with its default end-response ends the request here, so nothing below
                // runs for anonymous users.
                Response.Redirect("~/Account/Login?ReturnUrl=~/ManageReservations.aspx");
            }
            
            if (!Page.IsPostBack)
            {
                Parameter uid = new Parameter("uid", System.TypeCode.String, Uid);
                // The cutoff keeps only the date part: fourteen days before 3/20 15:00 gives 3/6,
                // so the bound value is midnight of that day.
                Parameter twoWeeks = new Parameter("twoWeeksAgo", System.TypeCode.DateTime, System.DateTime.Now.AddDays(-14).ToShortDateString());

                // Clearing first keeps each name once. The same two Parameter objects go into both
                // data sources, so both grids filter on one user and one cutoff.
                SqlUsageDS.SelectParameters.Clear();
                SqlUsageDS.SelectParameters.Add(uid);
                SqlUsageDS.SelectParameters.Add(twoWeeks);

                SqlHistoryDS.SelectParameters.Clear();
                SqlHistoryDS.SelectParameters.Add(uid);
                SqlHistoryDS.SelectParameters.Add(twoWeeks);
            }
        }

        protected void gvUsage_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            GridView gv = (GridView)sender;

            // If we are editing...
            if (gv.EditIndex > -1 && e.Row.RowIndex == gv.EditIndex)
            {
                TableCellCollection tcc = e.Row.Cells;

                // Cells are read by position: 3 and 6 show the stored start and end, and 4, 5 and
                // 7 hold the edit boxes. These indexes must follow the column order in the markup.
                string date = tcc[3].Text;
                string end = tcc[6].Text;

                log.Debug("Set date display value.");

                DataControlFieldCell dateCol = (DataControlFieldCell) tcc[4];
                DataControlFieldCell startCol = (DataControlFieldCell) tcc[5];

                // Get and set controls/values for target controls.
                //
                if (dateCol.Controls.Count > 4)
                {
                    // The count check means the date cell holds its edit template; FindControl
                    // then picks out the date box, its calendar extender and the start box.
                    TextBox targetDate = (TextBox) dateCol.FindControl("txtUsageDate");
                    TextBox targetStart = (TextBox) startCol.FindControl("txtUsageStart");

                    CalendarExtender ce = (CalendarExtender) dateCol.FindControl("calUsageDate");

                    DateTime dtDate;

                    // A date already in the box is kept and only mirrored into the calendar.
                    // Otherwise the stored start is split, so 3/4 22:30 puts 3/4 in the date box
                    // and 10:30 PM in the start box.
                    if (targetDate != null && !string.IsNullOrWhiteSpace(targetDate.Text))
                    {
                        if (DateTime.TryParse(targetDate.Text, out dtDate))
                        {
                            ce.SelectedDate = dtDate.Date;
                        }
                    }
                    else if (DateTime.TryParse(date, out dtDate))
                    {
                        ce.SelectedDate = dtDate.Date;
                        targetDate.Text = dtDate.ToShortDateString();
                        targetStart.Text = dtDate.ToString("h:mm tt");
                    }
                }

                // Set usage end.
                //
                DataControlFieldCell endCol = (DataControlFieldCell)tcc[7];
                if (endCol.Controls.Count > 2)
                {
                    TextBox targetEnd = (TextBox)endCol.FindControl("txtUsageEnd");

                    DateTime dt;

                    // The end box is filled from the stored end only while it is empty, which
                    // keeps any time the user typed.
                    if (targetEnd != null && string.IsNullOrWhiteSpace(targetEnd.Text) && DateTime.TryParse(end, out dt))
                    {
                        targetEnd.Text = dt.ToString("h:mm tt");
                    }
                }
            }
        }

        /// <summary>
        /// Values come from the edit row's controls, not the event's new values. The stored record
        /// is loaded by the row's key, changed fields are overwritten, and the record is saved. A
        /// key that is not an integer ends the method with nothing saved.
        /// </summary>
        protected void gvUsage_RowUpdating(object sender, GridViewUpdateEventArgs e)
        {
            GridView gv = (GridView)sender;
            int editIndex = gv.EditIndex;
            TableCellCollection tcc = gv.Rows[editIndex].Cells;

            // Get the data key.
            //
            int eventId;

            if (!int.TryParse(gv.DataKeys[editIndex].Value.ToString(), out eventId)) return;

            ResourceUsageDB ru = ResourceUsageDB.GetByEventId(eventId);
            ru.EventKeyId = eventId;

            // Update usage start.
            //
            DataControlFieldCell dateCol = (DataControlFieldCell)tcc[4];
            TextBox txtDate = (TextBox)dateCol.FindControl("txtUsageDate");

            string strDate = "";

            DateTime dt;

            // The date is normalised to its short form and joined to the start text, so 3/4 and
            // 10:30 PM parse as 3/4 22:30. If either part fails to parse, UsageStart keeps its
            // stored value.
            if (txtDate != null && DateTime.TryParse(txtDate.Text, out dt))
            {
                strDate = dt.ToShortDateString();
            }

            DataControlFieldCell startCol = (DataControlFieldCell)tcc[5];
            TextBox txtStart = (TextBox)startCol.FindControl("txtUsageStart");

            if (txtDate != null && !string.IsNullOrWhiteSpace(strDate) && DateTime.TryParse(strDate + " " + txtStart.Text, out dt))
            {
                ru.UsageStart = dt;
            }

            // Update usage end.
            //
            DataControlFieldCell endCol = (DataControlFieldCell)tcc[7];
            TextBox txtEnd = (TextBox)endCol.FindControl("txtUsageEnd");

            string strEnd;

            // The end time is placed on the start's date, or the next day when it is earlier than
            // the start; a start of 3/4 22:00 with end "1:00 AM" gives 3/5 01:00.
            if (ru.UsageStart > new DateTime(10) && txtEnd != null && !string.IsNullOrWhiteSpace(txtEnd.Text))
            {
                // The guard above skips this when the start is within 10 ticks of
                // DateTime.MinValue or the end box is blank, leaving UsageEnd unchanged.
                strEnd = ru.UsageStart.ToShortDateString() + " " + txtEnd.Text;
                if (DateTime.TryParse(strEnd, out dt))
                {
                    ru.UsageEnd = dt < ru.UsageStart ? dt.AddDays(1) : dt;
                }
            }

            DataControlFieldCell commentCol = (DataControlFieldCell)tcc[8];
            TextBox txtComments = (TextBox)commentCol.FindControl("txtComments");
            CheckBox cbxMReq = (CheckBox)commentCol.FindControl("cbxMaintReq");

            if (txtComments != null)
            {
                // Comments are set before the mail is built, so the message includes what the user
                // just typed.
                ru.Comments = txtComments.Text;
            }

            if (cbxMReq != null)
            {
                // Mail goes out only when the flag changes from clear to checked. Saving an
                // already flagged row sends nothing, and unchecking just clears the flag.
                if(cbxMReq.Checked && ru.MaintenanceRequested != cbxMReq.Checked)
                {
                    ru.Save(); // the mail's query joins resourceUsage, so the row must exist first
                    SendMaintenanceRequestEmail(ru);
                }
                ru.MaintenanceRequested = cbxMReq.Checked;
            }

            // This save stores the flag and all other edits; on the mail path it is the second
            // save.
            ru.Save();
        }


        /// <summary>
        /// Mails the instructor of the event's course section about the current user's maintenance
        /// request. Each failure is logged and ends the method without throwing. An SQL error
        /// leaves the looked-up strings empty before the instructor lookup.
        /// </summary>
        private void SendMaintenanceRequestEmail(ResourceUsageDB ru)
        {
            log.Debug("Maintenance Request Email for " + Uid + " is starting.");

            ApplicationUserManager userMgr = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();

            ApplicationUser user = userMgr.FindById(Uid);

            // No mail goes out unless the requesting user exists and has a confirmed email
            // address.
            if (user == null || !userMgr.IsEmailConfirmed(user.Id))
            {
                log.Error("Maintenance Request Email for " + Uid + " failed. ");
                return;
            }
            string serialNumber = "";
            string equipmentDesc = "";
            string instructorEmail = "";

            // Inner joins walk usage to event, event to equipment and catalog, and the event's crn
            // to its instructor. A missing link at any step returns no row, and only the first row
            // is read.
            string query = @"SELECT siteEquipment.equipmentSerialNumber, equipmentCatalog.equipmentDescription, AspNetUsers.Email ";
            query += " FROM siteEquipment INNER JOIN resourceUsage INNER JOIN event ON resourceUsage.event_id = event.event_id ";
            query += " ON siteEquipment.siteEquipmentKeyId = event.equipmentKeyId INNER JOIN equipmentCatalog ";
            query += " ON siteEquipment.equipmentCatalogKeyId = equipmentCatalog.equipmentCatalogKeyId INNER JOIN crn ";
            query += " ON event.crn = crn.crn INNER JOIN AspNetUsers ON crn.instructorKeyId = AspNetUsers.Id  ";
            query += " WHERE event.event_id = @eventId;";

            SqlCommand cmd = Utility.GetSqlCommand(query);
            cmd.Parameters.AddWithValue("@eventId", ru.EventKeyId);

            try
            {
                Utility.OpenSqlCommand(cmd);

                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    serialNumber = dr.SafeGetString("equipmentSerialNumber", "");
                    equipmentDesc = dr.SafeGetString("equipmentDescription", "");
                    instructorEmail = dr.SafeGetString("Email", "");
                }
            }
            catch (Exception ex)
            {
                log.Error("SQL error " + query, ex);
            }
            finally
            {
                Utility.CloseSqlCommand(cmd);
            }

            // The instructor account is looked up by user name, using the email found above.
            ApplicationUser instructor = userMgr.FindByName(instructorEmail);

            if (instructor == null)
            {
                log.Error("Maintenance Request Email for " + Uid + " failed. ");
                return;
            }
                        
            // The body is HTML, so the user's email, the equipment fields and the comments are
            // encoded before they go between the <br /> tags.
            string body = HttpUtility.HtmlEncode(user.Email) + " has requested maintenance for the " + HttpUtility.HtmlEncode(equipmentDesc) + " serial number - ";
            body += HttpUtility.HtmlEncode(serialNumber) + ". <br /> <br /> Comments: <br /> ";
            body += HttpUtility.HtmlEncode(ru.Comments) + " <br /> <br /> ";
            body += "Thank you. <br /> <br /> ";
            
            userMgr.SendEmail(instructor.Id, "Lab Equipment Maintenance Request", body);

            log.Debug("Maintenance Request email sent to " + instructorEmail);
        }
    }
}

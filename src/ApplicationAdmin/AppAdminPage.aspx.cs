/*
 * Code-behind for an admin page where users in the appAdmin or admin role pick a site and term,
 * add terms, generate and edit a site's default and special opening hours, add rooms, and replace
 * the site logo and favicon. Page_Load checks access and, on the first request, binds the term and
 * site lists to the TermId and SiteId values inherited from CalendarState. The selection handlers
 * write those values back, so later handlers and data sources see the current choice. The AddSite
 * page method repeats the login and role checks itself, because it runs without the page life
 * cycle. Which hours grids and buttons show is decided while default-hours rows are bound.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Services;
using log4net;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;

namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppAdminPage : CalendarState
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            log.Debug("Entering AppAdminPage page.");
            // Response.Redirect with a single argument ends the current response, so an
            // unauthenticated request never reaches the user lookup below.
            if (!Context.User.Identity.IsAuthenticated)
            {
                Response.Redirect("~/Account/Login?ReturnUrl=~/ApplicationAdmin/AppAdminPage.aspx");
            }
            //And check Roles
            ApplicationDbContext db = new ApplicationDbContext();
            var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(db));
            // The signed-in name is looked up as an email address, and its Id is read on the next
            // line, so that name has to match a stored user's email.
            var currentUser = userManager.FindByEmail(Context.User.Identity.Name);

            var UserId = currentUser.Id;
            // Either role is enough; a user with neither is sent to the site admin page, which
            // makes its own role checks.
            if (!userManager.IsInRole(UserId, "appAdmin") && !userManager.IsInRole(UserId, "admin"))
            {
                Response.Redirect("~/SiteAdmin/AdminPage.aspx");
            }

            // Binding only on the first request matters: rebinding on postbacks would reset the
            // user's dropdown choices before the change handlers read them.
            if (!Page.IsPostBack)
            {
                ddlTerm.DataBind();
                ddlTerm.SelectedValue = TermId.ToString();
                //if unset.
                if (string.IsNullOrWhiteSpace(SiteId))
                {
                    // With no site chosen yet, the list opens on site key "0001" rather than on an
                    // undefined entry.
                    SiteId = "0001";
                }
                ddlSite.DataBind();
                ddlSite.SelectedValue = SiteId;
            }
        }

        /// <summary>
        /// Page method that client script can call; it returns the new site key, or -1 when the
        /// caller is not signed in, has neither role, or the insert throws.
        /// </summary>
        [WebMethod]
        public static int AddSite(LabSite newSite)
        {
            int siteKeyId = -1;
            //Page_Load's login and role checks do not run for page methods
            HttpContext context = HttpContext.Current;
            if (!context.User.Identity.IsAuthenticated)
            {
                return siteKeyId;
            }
            var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext()));
            // As in Page_Load, the user is found by email and the Id is read directly.
            var UserId = userManager.FindByEmail(context.User.Identity.Name).Id;
            if (!userManager.IsInRole(UserId, "appAdmin") && !userManager.IsInRole(UserId, "admin"))
            {
                return siteKeyId;
            }
            try
            {
                siteKeyId = newSite.AddSite();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the client receives -1 rather than
                // an error.
                LogManager.GetLogger(typeof(AppAdminPage)).Error("Adding site " + newSite.SiteKeyId + " failed.", ex);
            }

            return siteKeyId;
        }
        /// <summary>
        /// EditIndex is a row position, so an open edit row would otherwise reopen on whichever row
        /// of the new site's data has the same index.
        /// </summary>
        protected void ddlSite_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (gvAppSiteInfo.EditIndex > -1)
            {
                gvAppSiteInfo.EditIndex = -1;
            }
            if (gvDefaultHours.EditIndex > -1)
            {
                gvDefaultHours.EditIndex = -1;
            }
            gvDefaultHours.Visible = true;
            // SiteId is the value that btnSave_Click and later page loads use for the site.
            SiteId = ddlSite.SelectedValue;

        }

        protected void ddlTerm_SelectedIndexChanged(object sender, EventArgs e)
        {
            gvAppSiteInfo.EditIndex = -1;
            gvDefaultHours.EditIndex = -1;
            int termId;
            // A value that fails to parse leaves termId at 0, which is handled like the "0" list
            // item: the add-term panel shows instead of the hours grid.
            int.TryParse(ddlTerm.SelectedValue, out termId);
            TermId = termId;
            if (termId > 0)
            {
                pnlAddTerm.Visible = false;
                gvDefaultHours.Visible = true;
            }
            else
            {
                pnlAddTerm.Visible = true;
                gvDefaultHours.Visible = false;
            }
        }

        /// <summary>
        /// Runs once for each bound row, so the visibility set by the last call is what renders. A
        /// count below one means the term has no default hours yet, and generation is offered
        /// unless the add-term panel is showing.
        /// </summary>
        protected void gvDefaultHours_RowDataBound(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
            if (gvDefaultHours.Rows.Count < 1)
            {
                if (pnlAddTerm.Visible)
                {
                    btnGenerateHours.Visible = false;
                }
                else
                {
                    btnGenerateHours.Visible = true;
                }
                gvDefaultHours.Visible = false;
                gvSpecialHours.Visible = false;
                btnSpecialHours.Visible = false;
                lblSpecialHours.Visible = false;
            }
            else
            {
                btnGenerateHours.Visible = false;
                btnSpecialHours.Visible = true;
                gvDefaultHours.Visible = true;
                gvSpecialHours.Visible = true;
                lblSpecialHours.Visible = true;
            }
        }

        /// <summary>
        /// Runs the GenerateSiteHours stored procedure for the selected site and current term, then
        /// rebinds both grids so that the new rows appear and RowDataBound swaps the generate
        /// button for the special-hours controls.
        /// </summary>
        protected void btnGenerateHours_Click(object sender, EventArgs e)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("GenerateSiteHours", conn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // The site comes from the dropdown rather than SiteId;
                // ddlSite_SelectedIndexChanged keeps the two equal.
                cmd.Parameters.Add(new SqlParameter("@site", ddlSite.SelectedValue));
                cmd.Parameters.Add(new SqlParameter("@term", TermId));
                cmd.ExecuteNonQuery();

                gvDefaultHours.DataBind();
                gvSpecialHours.DataBind();
            }
        }

        protected void btnSpecialHours_Click(object sender, EventArgs e)
        {
            btnSpecialHours.Visible = false;
            pnlSpecialHours.Visible = true;
        }


        /// <summary>
        /// Saves one special-hours entry for SiteId and TermId once its date is shown to lie inside
        /// the term; otherwise it shows the error and leaves the form open.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            SiteHours newHours = new SiteHours();

            DateTime newDate;
            //make sure the date selected is between term startdate and enddate
            Term t = Term.GetTermFromTermKeyId(TermId);
            // The Ticks comparisons include both ends, so a date equal to the term start or the
            // term end is accepted. Text that does not parse fails TryParse and goes to the error
            // branch.
            if (DateTime.TryParse(txtSpecialHoursDate.Text, out newDate) && newDate.Ticks >= t.TermStart.Ticks && newDate.Ticks <= t.TermEnd.Ticks)
            {
            }
            else
            {
                lblError.Text = "ERROR - The date chosen must be in the selected term;  " + t.TermStart.ToShortDateString() +
                            " to " + t.TermEnd.ToShortDateString() + ".";
                lblError.Visible = true;
                return;
            }

            // .Date drops any time part the text carried; open and close times are stored
            // separately, as the raw text typed.
            newHours.Dates = newDate.Date;
            newHours.OpenTime = txtSpecialHoursStart.Text;
            newHours.CloseTime = txtSpecialHoursEnd.Text;
            newHours.HoursType = txtSpecialHoursType.Text;
            newHours.Comments = txtSpecialHoursComments.Text;
            newHours.SiteKeyId = SiteId;
            newHours.TermKeyId = TermId;

            // A save result above zero counts as success and rebinds the grid; in either case the
            // form is then reset and closed.
            if (newHours.Save() > 0)
            {
                gvSpecialHours.DataBind();
            }
            btnCancel_Click(sender, e);
        }

        /// <summary>
        /// Also called after a save. It hides the form, shows its open button again, clears the
        /// error and resets the fields: today's date and 00:00 for both times.
        /// </summary>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            pnlSpecialHours.Visible = false;
            btnSpecialHours.Visible = true;
            lblError.Visible = false;

            txtSpecialHoursType.Text = "";
            txtSpecialHoursDate.Text = DateTime.Now.ToShortDateString();
            txtSpecialHoursStart.Text = "00:00";
            txtSpecialHoursEnd.Text = "00:00";
            txtSpecialHoursComments.Text = "";
        }

        /// <summary>
        /// Builds a term from the text boxes; a date that fails to parse is stored as
        /// DateTime.MinValue, because TryParse sets its out value to the default on failure. The
        /// new key is then selected in the rebound list.
        /// </summary>
        protected void btnSaveTerm_Click(object sender, EventArgs e)
        {
            Term newTerm = new Term();
            newTerm.CalvevanTermCode = txtTermCode.Text;
            newTerm.TermDescription = txtTermDescription.Text;
            DateTime dt;
            DateTime.TryParse(txtTermStart.Text, out dt);
            newTerm.TermStart = dt;
            DateTime.TryParse(txtTermEnd.Text, out dt);
            newTerm.TermEnd = dt;
            int termKeyId = newTerm.Save();
            ddlTerm.DataBind();
            ddlTerm.SelectedValue = termKeyId.ToString();

            // The new term is now selected, so the cancel handler leaves it alone; it only acts
            // while "0" is still selected.
            btnCancelTerm_Click(sender, e);
        }
        /// <summary>
        /// If the placeholder "0" is still selected, the current term is reselected and the change
        /// handler is called directly, because setting SelectedValue in code raises no change
        /// event.
        /// </summary>
        protected void btnCancelTerm_Click(object sender, EventArgs e)
        {
            //Set to default
            if (ddlTerm.SelectedValue.Equals("0"))
            {
                TermId = Term.GetCurrentTerm().TermKeyId;
                ddlTerm.SelectedValue = TermId.ToString();
                ddlTerm_SelectedIndexChanged(ddlTerm, e);
            }
        }
        /// <summary>
        /// Before the upload overwrites the logo at its fixed path, any existing logo is copied to
        /// a file named after it plus a yyyyMMdd_HHmmss.bak timestamp.
        /// </summary>
        protected void btnUploadLogo_Click(object sender, EventArgs e)
        {
            String backup;
            HttpPostedFile postedFile = fluLogo.PostedFile;

            if (File.Exists(Server.MapPath("~/Images/siteMainLogo.jpg")))
            {
                backup = Server.MapPath("~/Images/siteMainLogo.jpg") + DateTime.Now.ToString("yyyyMMdd_HHmmss.bak");
                // Backup names are unique only to the second, and File.Copy here does not
                // overwrite, so an existing name makes this line throw before the save.
                File.Copy(Server.MapPath("~/Images/siteMainLogo.jpg"), backup);
            }
            /* Save the uploaded file over the old logo, whatever it was named. */
            postedFile.SaveAs(Server.MapPath("~/Images/siteMainLogo.jpg"));
        }

        /// <summary>
        /// Follows the same backup-then-overwrite steps as btnUploadLogo_Click, for the favicon
        /// path.
        /// </summary>
        protected void btnUploadIcon_Click(object sender, EventArgs e)
        {
            String backup;
            HttpPostedFile postedFile = fluIcon.PostedFile;

            if (File.Exists(Server.MapPath("~/Images/favicon.ico")))
            {
                backup = Server.MapPath("~/Images/favicon.ico") + DateTime.Now.ToString("yyyyMMdd_HHmmss.bak");
                File.Copy(Server.MapPath("~/Images/favicon.ico"), backup);
            }
            /* Save the uploaded file over the old icon, whatever it was named. */
            postedFile.SaveAs(Server.MapPath("~/Images/favicon.ico"));
        }
        /// <summary>
        /// Two-step button whose own text holds the step. The first click changes it to "Save Room"
        /// and shows cancel; the second inserts the room if a number was typed and then resets
        /// through the cancel handler. The "Add a Room" text must match the one set in
        /// btnCancelAddRoom_Click.
        /// </summary>
        protected void btnAddRoom_Click(object sender, EventArgs e)
        {

            
            if (btnAddRoom.Text.Equals("Add a Room"))
            {
                btnAddRoom.Text = "Save Room";
                btnCancelAddRoom.Visible = true;
            }
            else
            {
                /* Master Database changes */
                if (!string.IsNullOrWhiteSpace(txtRoomNumber.Text))
                {
                    // Values are passed through DefaultValue, which the data source uses for these
                    // insert parameters when nothing else supplies them.
                    SqlRoomDS.InsertParameters["siteKeyId"].DefaultValue = ddlSite.SelectedValue;
                    SqlRoomDS.InsertParameters["RoomNum"].DefaultValue = txtRoomNumber.Text;
                    SqlRoomDS.Insert();
                }

                btnCancelAddRoom_Click(sender, e);
                return;

            }
        }

        /// <summary>
        /// Returns the add-room button to its first step and clears the typed room number.
        /// </summary>
        protected void btnCancelAddRoom_Click(object sender, EventArgs e)
        {
            txtRoomNumber.Text = "";
            btnAddRoom.Text = "Add a Room";
            btnAddRoom.Visible = true;
            btnCancelAddRoom.Visible = false;
        }


    }
}

/*
 * Code-behind for the admin log viewer. It admits only authenticated users in the appAdmin role,
 * sets default dates on first load, and shows the message and stored exception of the row picked
 * in the grid.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using log4net;
using System.Reflection;
using ThreeDLabManager.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppLog : ThreeDLabManager.Models.CalendarState
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected void Page_Load(object sender, EventArgs e)
        {
            log.Debug("Entering AppLog page.");                     

            // Response.Redirect ends the response, so the user lookup below does not run for
            // anonymous visitors.
            if (!Context.User.Identity.IsAuthenticated)
            {
                // if the user is not logged in, go to the login page
                Response.Redirect("~/Account/Login?ReturnUrl=~/ApplicationAdmin/AppLog.aspx");
            }
            var db = new ApplicationDbContext();
            var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(db));

            // The identity name is used as the account email for the lookup.
            var user = userManager.FindByEmail(Context.User.Identity.Name);
            string userId = user.Id;

            if (!userManager.IsInRole(userId, "appAdmin"))
            {
                // if the user is not an application admin, go to the site admin page
                Response.Redirect("~/SiteAdmin/AdminPage.aspx");
            }

            if (!IsPostBack)
            {
                // These are set only on first load, so dates the user types survive postbacks.
                txtStart.Text = "01/01/2010";
                txtEnd.Text = "12/31/2029";
            }
        }

        protected void gvLog_SelectedIndexChanged(object sender, EventArgs e)
        {
            GridView gv = (GridView)sender;
            GridViewRow row = gv.Rows[gv.SelectedIndex];
            // Column 4 holds the message text, while the exception text is fetched using the row's
            // data key.
            TableCell cell = row.Cells[4];
            string msg = cell.Text;
            DataKey k = gv.SelectedDataKey;
            string exceptionText = Entity.Utility.GetScalarString("SELECT Exception FROM Log WHERE Id = " + k.Value);
            lblMessage.Text = msg;
            lblException.Text = exceptionText;

        }
    }
}

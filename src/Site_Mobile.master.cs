/*
 * Logging out from the mobile master clears the session uid, resets UserRole to "0" and signs out
 * of OWIN, without the redirect the desktop master performs.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System;

namespace ThreeDLabManager
{
    public partial class Site_Mobile : MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void Unnamed_LoggingOut(object sender, LoginCancelEventArgs e)
        {
            Page.Session["uid"] = string.Empty;
            Page.Session["UserRole"] = "0";
            Context.GetOwinContext().Authentication.SignOut();
        }
    }
}

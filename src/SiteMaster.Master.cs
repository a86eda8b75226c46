/*
 * Guards postbacks against cross-site request forgery and fills the shared header, footer and
 * menu. Page_Init reuses or creates a GUID token cookie, sets it as ViewStateUserKey and hooks
 * PreLoad. On a first request PreLoad stores the token and user name in view state, and on a
 * postback it demands that both still match. GetMenu builds the menu for the session role and
 * caches it in session, while logging out clears the session identity and signs out of OWIN.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using ThreeDLabManager.Entity;
using log4net;

namespace ThreeDLabManager
{
    public partial class SiteMaster : MasterPage
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string AntiXsrfTokenKey = "__AntiXsrfToken";
        private const string AntiXsrfUserNameKey = "__AntiXsrfUserName";
        private string _antiXsrfTokenValue;

        protected void Page_Init(object sender, EventArgs e)
        {
            // The code below helps to protect against XSRF attacks
            var requestCookie = Request.Cookies[AntiXsrfTokenKey];
            Guid requestCookieGuidValue;
            // A cookie is reused only if it parses as a GUID; anything else is replaced with a new
            // token.
            if (requestCookie != null && Guid.TryParse(requestCookie.Value, out requestCookieGuidValue))
            {
                // Use the Anti-XSRF token from the cookie
                _antiXsrfTokenValue = requestCookie.Value;
                Page.ViewStateUserKey = _antiXsrfTokenValue;
            }
            else
            {
                // Generate a new Anti-XSRF token and save to the cookie
                _antiXsrfTokenValue = Guid.NewGuid().ToString("N");
                // Format N gives 32 hex digits without hyphens, and HttpOnly keeps the cookie from
                // page script.
                Page.ViewStateUserKey = _antiXsrfTokenValue;

                var responseCookie = new HttpCookie(AntiXsrfTokenKey)
                {
                    HttpOnly = true,
                    Value = _antiXsrfTokenValue
                };
                // The cookie is marked Secure only when forms authentication requires SSL and this
                // request arrived over HTTPS.
                if (FormsAuthentication.RequireSSL && Request.IsSecureConnection)
                {
                    responseCookie.Secure = true;
                }
                Response.Cookies.Set(responseCookie);
            }

            Page.PreLoad += master_Page_PreLoad;
        }

        protected void master_Page_PreLoad(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Set Anti-XSRF token
                ViewState[AntiXsrfTokenKey] = Page.ViewStateUserKey;
                // A null name is stored as empty, so anonymous requests still compare equal on
                // postback.
                ViewState[AntiXsrfUserNameKey] = Context.User.Identity.Name ?? String.Empty;
            }
            else
            {
                // Validate the Anti-XSRF token
                if ((string)ViewState[AntiXsrfTokenKey] != _antiXsrfTokenValue
                    || (string)ViewState[AntiXsrfUserNameKey] != (Context.User.Identity.Name ?? String.Empty))
                {
                    throw new InvalidOperationException("Validation of Anti-XSRF token failed.");
                }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            lblSiteName.Text = "CALVEVAN Lab Site";
            // The footer shows the current year and the executing assembly's version.
            lblCopyVersion.Text = "&copy; 2016-" + DateTime.Now.ToString("yyyy") + "  ver.-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void ResetSessionVars()
            {
            }


        public static string GetMenu(HttpContext context)
        {
            // A missing role defaults to "0" before the menu is built. The role used is recorded
            // as menuRole next to the cached menu.
            if (System.Web.HttpContext.Current.Session["userRole"] == null) { System.Web.HttpContext.Current.Session["userRole"] = "0"; }

            String menu = MenuItems.BuildMenu(context);

            System.Web.HttpContext.Current.Session["menuRole"] = System.Web.HttpContext.Current.Session["userRole"].ToString();
            System.Web.HttpContext.Current.Session["menu"] = menu;

            return menu;
        }

        protected void Unnamed_LoggingOut(object sender, LoginCancelEventArgs e)
        {
            // Clears the session identity before signing out and redirecting to the site root.
            Page.Session["uid"] = string.Empty;
            Page.Session["UserRole"] = "0";
            Context.GetOwinContext().Authentication.SignOut();
            Response.Redirect("~/");
        }
    }
}

/*
 * Works out whether the request is in the mobile or desktop view and builds a link to the other
 * one through the FriendlyUrls switch-view route. The link carries the current raw URL as
 * ReturnUrl. When that route is not registered, the control hides itself and builds no link.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Routing;
using Microsoft.AspNet.FriendlyUrls;
using Microsoft.AspNet.FriendlyUrls.Resolvers;

namespace ThreeDLabManager
{
    public partial class ViewSwitcher : UserControl
    {
        protected string CurrentView { get; private set; }
        protected string AlternateView { get; private set; }
        protected string SwitchUrl { get; private set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            bool isMobileView = WebFormsFriendlyUrlResolver.IsMobileView(new HttpContextWrapper(Context));
            CurrentView = isMobileView ? "Mobile" : "Desktop";
            AlternateView = isMobileView ? "Desktop" : "Mobile";

            string routeName = "AspNet.FriendlyUrls.SwitchView";
            RouteBase switchUrlRoute = RouteTable.Routes[routeName];

            //If Friendly URL is not available, we do not try to automatically switch the view
            if (switchUrlRoute == null)
            {
                this.Visible = false;
                return;
            }
            // The route is asked for the alternate view. The raw URL is encoded so its own query
            // string survives inside ReturnUrl.
            var switchUrl = GetRouteUrl(routeName, new { view = AlternateView, __FriendlyUrls_SwitchViews = true });

            //Set the return URL to the user's current URL
            switchUrl = switchUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(Request.RawUrl);

            SwitchUrl = switchUrl;
        }
    }
}

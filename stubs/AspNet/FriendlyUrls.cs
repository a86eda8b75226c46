// Stand-in for Microsoft.AspNet.FriendlyUrls (not served by any registry here), with only what
// this app calls: EnableFriendlyUrls (extensionless URLs such as ~/Account/Login served by
// Login.aspx, and the site root), the "AspNet.FriendlyUrls.SwitchView" route that stores the chosen view in a
// cookie, and IsMobileView, which swaps a page's master for its mobile master
// (Name.Mobile.master or Name_Mobile.master, with a trailing "Master" dropped from Name).
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Routing;
using System.Web.UI;

namespace Microsoft.AspNet.FriendlyUrls
{
    public class FriendlyUrlSettings
    {
    }

    public static class RouteCollectionExtensions
    {
        internal const string ViewCookie = "__FriendlyUrls_View";

        public static void EnableFriendlyUrls(this RouteCollection routes, FriendlyUrlSettings settings)
        {
            routes.RouteExistingFiles = true; // so that the site root, an existing Default.aspx on Mono, gets here too
            routes.Add("AspNet.FriendlyUrls.SwitchView",
                new Route("__FriendlyUrls_SwitchView/{view}", new RouteValueDictionary { { "__FriendlyUrls_SwitchViews", true } }, new SwitchViewHandler()));
            routes.Add(new ExtensionlessRoute());
        }

        private class SwitchViewHandler : IRouteHandler, IHttpHandler
        {
            public bool IsReusable { get { return true; } }
            public IHttpHandler GetHttpHandler(RequestContext requestContext) { return this; }

            public void ProcessRequest(HttpContext context)
            {
                string view = (string)context.Request.RequestContext.RouteData.Values["view"];
                context.Response.Cookies.Add(new HttpCookie(ViewCookie, view) { HttpOnly = true });
                string returnUrl = context.Request.QueryString["ReturnUrl"];
                bool local = !string.IsNullOrEmpty(returnUrl) && returnUrl.StartsWith("/") && !returnUrl.StartsWith("//");
                context.Response.Redirect(local ? returnUrl : "~/", false);
            }
        }

        private class ExtensionlessRoute : RouteBase, IRouteHandler
        {
            public override RouteData GetRouteData(HttpContextBase httpContext)
            {
                string path = httpContext.Request.AppRelativeCurrentExecutionFilePath.TrimEnd('/');
                if (path == "~" || path == "~/Default.aspx") // Mono's server hands the site root on as ~/Default.aspx
                    path = "~/Default";
                if (Path.HasExtension(path) || !HostingEnvironment.VirtualPathProvider.FileExists(path + ".aspx"))
                    return null;
                var data = new RouteData(this, this);
                data.DataTokens["page"] = path + ".aspx";
                return data;
            }

            public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
            {
                return null;
            }

            public IHttpHandler GetHttpHandler(RequestContext requestContext)
            {
                var page = (Page)BuildManager.CreateInstanceFromVirtualPath((string)requestContext.RouteData.DataTokens["page"], typeof(Page));
                page.PreInit += (sender, e) => UseMobileMaster(page);
                return page;
            }

            private static void UseMobileMaster(Page page)
            {
                if (string.IsNullOrEmpty(page.MasterPageFile) || !Resolvers.WebFormsFriendlyUrlResolver.IsMobileView(new HttpContextWrapper(HttpContext.Current)))
                    return;
                string dir = VirtualPathUtility.GetDirectory(page.MasterPageFile);
                string name = Regex.Replace(Path.GetFileNameWithoutExtension(page.MasterPageFile), "Master$", "", RegexOptions.IgnoreCase);
                foreach (string candidate in new[] { name + ".Mobile.master", name + "_Mobile.master" })
                {
                    if (HostingEnvironment.VirtualPathProvider.FileExists(dir + candidate))
                    {
                        page.MasterPageFile = dir + candidate;
                        return;
                    }
                }
            }
        }
    }
}

namespace Microsoft.AspNet.FriendlyUrls.Resolvers
{
    public class WebFormsFriendlyUrlResolver
    {
        /// <summary>
        /// The view chosen through the switch route wins; otherwise phones and tablets that say
        /// so in their user agent get the mobile view.
        /// </summary>
        public static bool IsMobileView(HttpContextBase httpContext)
        {
            HttpCookie chosen = httpContext.Request.Cookies[RouteCollectionExtensions.ViewCookie];
            if (chosen != null && !string.IsNullOrEmpty(chosen.Value))
                return chosen.Value.Equals("Mobile", StringComparison.OrdinalIgnoreCase);
            string agent = httpContext.Request.UserAgent ?? "";
            return Regex.IsMatch(agent, "Mobile|iPhone|iPod|Android|Windows Phone|BlackBerry", RegexOptions.IgnoreCase);
        }
    }
}

/*
 * At application start, loads the log4net settings from the configuration file, then registers the
 * site's routes.
 */
using System;
using System.Web;
using System.Web.Routing;

namespace ThreeDLabManager
{
    public class Global : HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}

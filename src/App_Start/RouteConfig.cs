/*
 * Turns on extensionless FriendlyUrls routing, with default settings, for the application's route
 * table.
 */
using System.Web.Routing;
using Microsoft.AspNet.FriendlyUrls;

namespace ThreeDLabManager
{
    public static class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.EnableFriendlyUrls(new FriendlyUrlSettings());
        }
    }
}

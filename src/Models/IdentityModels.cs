using System;
using System.Web;
using Microsoft.AspNet.Identity.EntityFramework;

namespace ThreeDLabManager.Models
{
    /// <summary>A user of the lab site: a row of AspNetUsers.</summary>
    public class ApplicationUser : IdentityUser
    {
    }

    /// <summary>The Identity tables live in the main database.</summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext()
            : base("MainConnectionString")
        {
        }

        public static ApplicationDbContext Create()
        {
            return new ApplicationDbContext();
        }
    }
}

namespace ThreeDLabManager
{
    public static class IdentityHelper
    {
        public const string CodeKey = "code";
        public const string UserIdKey = "userId";

        /// <summary>The absolute URL of the confirmation page for this user and code.</summary>
        public static string GetUserConfirmationRedirectUrl(string code, string userId, HttpRequest request)
        {
            string path = request.ApplicationPath.TrimEnd('/') + "/Account/Confirm?" + CodeKey + "=" + HttpUtility.UrlEncode(code)
                + "&" + UserIdKey + "=" + HttpUtility.UrlEncode(userId);
            return new Uri(request.Url, path).AbsoluteUri;
        }

        /// <summary>Only paths of this site ("/..." or "~/..."), never another host.</summary>
        private static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            if (url[0] == '/')
                return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
            return url.Length > 1 && url[0] == '~' && url[1] == '/';
        }

        /// <summary>
        /// Redirects to returnUrl when it is local, else to the home page. The page goes on to
        /// its end instead of being aborted, so callers' catch blocks see no ThreadAbortException.
        /// </summary>
        public static void RedirectToReturnUrl(string returnUrl, HttpResponse response)
        {
            response.Redirect(IsLocalUrl(returnUrl) ? returnUrl : "~/", false);
            if (HttpContext.Current != null && HttpContext.Current.ApplicationInstance != null)
                HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
    }
}

/*
 * Registers three per-request factories with OWIN; the order matters, since the user manager's
 * factory reads the database context and the sign-in manager's factory reads the user manager.
 */
using Microsoft.AspNet.Identity.Owin;
using Owin;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    public partial class Startup
    {
        /// <summary>One database context, user manager and sign-in manager per request.</summary>
        public void ConfigureAuth(IAppBuilder app)
        {
            app.CreatePerOwinContext(ApplicationDbContext.Create);
            app.CreatePerOwinContext<ApplicationUserManager>(ApplicationUserManager.Create);
            app.CreatePerOwinContext<ApplicationSignInManager>(ApplicationSignInManager.Create);
        }
    }
}

/*
 * Marks Startup as the OWIN entry point; its Configuration just runs ConfigureAuth.
 */
using Microsoft.Owin;
using Owin;

[assembly: OwinStartup(typeof(ThreeDLabManager.Startup))]

namespace ThreeDLabManager
{
    public partial class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            ConfigureAuth(app);
        }
    }
}

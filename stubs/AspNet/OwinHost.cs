// Stand-in replacing OWIN and Katana (Owin, Microsoft.Owin, Microsoft.Owin.Security and
// Microsoft.Owin.Host.SystemWeb; not served by any registry here), with only the members this app
// calls: OwinStartupAttribute, IAppBuilder, IOwinContext with Get of per-request objects,
// IAuthenticationManager (SignIn/SignOut over System.Web's forms authentication cookie) and
// HttpContext.GetOwinContext(). There is no OWIN pipeline: the HTTP module Owin.OwinStartupModule
// runs the [assembly: OwinStartup(typeof(X))] class's Configuration(IAppBuilder) once per app
// domain, and each request's OwinContext, kept in HttpContext.Items, makes its objects with the
// factories that Configuration registered.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Claims;
using System.Web;
using System.Web.Compilation;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>Names the class whose Configuration(IAppBuilder) sets up the application.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; private set; }
    }

    public interface IOwinContext
    {
        IAuthenticationManager Authentication { get; }
        T Get<T>(string key);
    }

    /// <summary>One per request; its objects are made by the registered factories when first asked for.</summary>
    public class OwinContext : IOwinContext
    {
        private static readonly Dictionary<string, Func<IOwinContext, object>> factories =
            new Dictionary<string, Func<IOwinContext, object>>();

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public IAuthenticationManager Authentication
        {
            get { return new FormsAuthenticationManager(); }
        }

        public T Get<T>(string key)
        {
            object value;
            if (!values.TryGetValue(key, out value))
                values[key] = value = factories[key](this);
            return (T)value;
        }

        /// <summary>Called only while the Startup class runs, before any request.</summary>
        internal static void Register(string key, Func<IOwinContext, object> factory)
        {
            factories[key] = factory;
        }
    }

    /// <summary>Signs in and out with the forms authentication cookie.</summary>
    internal sealed class FormsAuthenticationManager : IAuthenticationManager
    {
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            FormsAuthentication.SetAuthCookie(identities[0].Name, properties.IsPersistent);
        }

        public void SignOut(params string[] authenticationTypes)
        {
            FormsAuthentication.SignOut();
        }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public bool IsPersistent { get; set; }
    }

    public interface IAuthenticationManager
    {
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
    }

    /// <summary>
    /// Registered in Web.config (&lt;system.web&gt;&lt;httpModules&gt; on Mono) as
    /// "Owin.OwinStartupModule, AspNetStubs": runs the OwinStartup class once per app domain.
    /// </summary>
    public sealed class OwinStartupModule : IHttpModule
    {
        private static readonly object gate = new object();
        private static bool started;

        public void Init(HttpApplication application)
        {
            lock (gate)
            {
                if (started)
                    return;
                foreach (Assembly assembly in BuildManager.GetReferencedAssemblies())
                {
                    foreach (OwinStartupAttribute attribute in assembly.GetCustomAttributes(typeof(OwinStartupAttribute), false))
                    {
                        object startup = Activator.CreateInstance(attribute.StartupType);
                        attribute.StartupType.GetMethod("Configuration").Invoke(startup, new object[] { new AppBuilder() });
                    }
                }
                started = true;
            }
        }

        public void Dispose()
        {
        }

        private sealed class AppBuilder : IAppBuilder
        {
        }
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        /// <summary>The request's OWIN context, kept in HttpContext.Items.</summary>
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            OwinContext owin = context.Items[typeof(OwinContext)] as OwinContext;
            if (owin == null)
                context.Items[typeof(OwinContext)] = owin = new OwinContext();
            return owin;
        }
    }
}

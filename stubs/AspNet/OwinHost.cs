// Stand-in replacing OWIN and Katana (Owin, Microsoft.Owin, Microsoft.Owin.Security and
// Microsoft.Owin.Host.SystemWeb; not served by any registry here), with only the members this app
// calls: OwinStartupAttribute, IAppBuilder, IOwinContext with Get/Set of per-request objects,
// IAuthenticationManager (SignIn/SignOut over System.Web's forms authentication cookie) and
// HttpContext.GetOwinContext(). There is no OWIN pipeline: the HTTP module Owin.OwinStartupModule
// runs the [assembly: OwinStartup(typeof(X))] class's Configuration(IAppBuilder) once per app
// domain (GetOwinContext also does, if the module is not registered), and each request's
// OwinContext, kept in HttpContext.Items, makes its objects with the factories that
// Configuration registered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Compilation;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>Names the class whose Configuration(IAppBuilder) sets up the application.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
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
        IOwinContext Set<T>(string key, T value);
    }

    /// <summary>One per request; objects not yet set are made by the registered factories.</summary>
    public class OwinContext : IOwinContext
    {
        private const string ItemsKey = "AspNetStubs.OwinContext";
        private static readonly Dictionary<string, Func<IOwinContext, object>> factories =
            new Dictionary<string, Func<IOwinContext, object>>();

        private readonly HttpContext httpContext;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<object> created = new List<object>();
        private IAuthenticationManager authentication;

        internal OwinContext(HttpContext httpContext)
        {
            this.httpContext = httpContext;
        }

        public IAuthenticationManager Authentication
        {
            get { return authentication ?? (authentication = new FormsAuthenticationManager(httpContext)); }
        }

        public T Get<T>(string key)
        {
            object value;
            if (values.TryGetValue(key, out value))
                return (T)value;
            Func<IOwinContext, object> factory;
            lock (factories)
                factories.TryGetValue(key, out factory);
            if (factory == null)
                return default(T);
            value = factory(this);
            values[key] = value;
            created.Add(value);
            return (T)value;
        }

        public IOwinContext Set<T>(string key, T value)
        {
            values[key] = value;
            return this;
        }

        internal static void Register(string key, Func<IOwinContext, object> factory)
        {
            lock (factories)
                factories[key] = factory;
        }

        internal static OwinContext ForRequest(HttpContext httpContext)
        {
            OwinContext context = httpContext.Items[ItemsKey] as OwinContext;
            if (context == null)
            {
                context = new OwinContext(httpContext);
                httpContext.Items[ItemsKey] = context;
            }
            return context;
        }

        /// <summary>Disposes what the factories made for this request, newest first.</summary>
        internal static void EndRequest(HttpContext httpContext)
        {
            OwinContext context = httpContext == null ? null : httpContext.Items[ItemsKey] as OwinContext;
            if (context == null)
                return;
            httpContext.Items.Remove(ItemsKey);
            for (int i = context.created.Count - 1; i >= 0; i--)
            {
                IDisposable disposable = context.created[i] as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            context.created.Clear();
        }
    }

    /// <summary>Signs in and out with the forms authentication cookie.</summary>
    internal sealed class FormsAuthenticationManager : IAuthenticationManager
    {
        private readonly HttpContext httpContext;

        internal FormsAuthenticationManager(HttpContext httpContext)
        {
            this.httpContext = httpContext;
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            string name = identities == null || identities.Length == 0 || identities[0] == null ? null : identities[0].Name;
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The identity has no name.", "identities");
            FormsAuthentication.SetAuthCookie(name, properties != null && properties.IsPersistent);
            if (httpContext != null)
                httpContext.User = new GenericPrincipal(new GenericIdentity(name, "Forms"), new string[0]);
        }

        public void SignOut(params string[] authenticationTypes)
        {
            FormsAuthentication.SignOut();
            if (httpContext != null)
                httpContext.User = new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]);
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
        IDictionary<string, object> Properties { get; }
    }

    /// <summary>
    /// Register in Web.config (&lt;system.web&gt;&lt;httpModules&gt; on Mono) as
    /// "Owin.OwinStartupModule, AspNetStubs": runs the OwinStartup class once per app domain and
    /// disposes each request's OWIN objects when the request ends.
    /// </summary>
    public sealed class OwinStartupModule : IHttpModule
    {
        private static readonly object gate = new object();
        private static volatile bool started;

        public void Init(HttpApplication application)
        {
            EnsureStarted();
            application.EndRequest += (sender, e) => OwinContext.EndRequest(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        internal static void EnsureStarted()
        {
            if (started)
                return;
            lock (gate)
            {
                if (started)
                    return;
                Type startupType = FindStartupType();
                if (startupType == null)
                    throw new InvalidOperationException("No assembly has an [assembly: OwinStartup(typeof(...))] attribute.");
                MethodInfo configuration = startupType.GetMethod("Configuration",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(IAppBuilder) }, null);
                if (configuration == null)
                    throw new InvalidOperationException(startupType.FullName + " has no public Configuration(IAppBuilder) method.");
                object instance = configuration.IsStatic ? null : Activator.CreateInstance(startupType);
                try
                {
                    configuration.Invoke(instance, new object[] { new AppBuilder() });
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                started = true;
            }
        }

        private static Type FindStartupType()
        {
            Type found = FindStartupType(AppDomain.CurrentDomain.GetAssemblies());
            if (found != null)
                return found;
            ICollection referenced;
            try
            {
                referenced = BuildManager.GetReferencedAssemblies();
            }
            catch (Exception)
            {
                return null;
            }
            return FindStartupType(referenced);
        }

        private static Type FindStartupType(IEnumerable assemblies)
        {
            if (assemblies == null)
                return null;
            foreach (object item in assemblies)
            {
                Assembly assembly = item as Assembly;
                if (assembly == null || assembly.IsDynamic)
                    continue;
                try
                {
                    foreach (OwinStartupAttribute attribute in assembly.GetCustomAttributes(typeof(OwinStartupAttribute), false))
                    {
                        if (attribute.StartupType != null)
                            return attribute.StartupType;
                    }
                }
                catch (Exception)
                {
                    // An assembly whose attributes cannot be read is not the application's.
                }
            }
            return null;
        }

        private sealed class AppBuilder : IAppBuilder
        {
            private readonly IDictionary<string, object> properties = new Dictionary<string, object>();

            public IDictionary<string, object> Properties
            {
                get { return properties; }
            }
        }
    }
}

namespace System.Web
{
    using Owin;

    public static class HttpContextExtensions
    {
        /// <summary>The request's OWIN context, kept in HttpContext.Items.</summary>
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            OwinStartupModule.EnsureStarted();
            return OwinContext.ForRequest(context);
        }
    }
}

// Stand-in replacing Microsoft.AspNet.Identity.Owin (not served by any registry here), with only
// the members this app calls: SignInStatus, SignInManager<TUser, TKey>.PasswordSignIn (with
// lockout counting), IdentityFactoryOptions<T>, the IOwinContext extensions Get<T>() and
// GetUserManager<T>(), and IAppBuilder.CreatePerOwinContext<T>(...), which registers the factories
// that fill each request's OwinContext.
using System;
using System.Security.Claims;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Microsoft.AspNet.Identity.Owin
{
    public enum SignInStatus
    {
        Success,
        LockedOut,
        RequiresVerification,
        Failure
    }

    /// <summary>Passed to the per-request factories registered with CreatePerOwinContext.</summary>
    public class IdentityFactoryOptions<T>
    {
    }

    public class SignInManager<TUser, TKey> : IDisposable
        where TUser : IdentityUser, new()
        where TKey : IEquatable<TKey>
    {
        public SignInManager(UserManager<TUser> userManager, IAuthenticationManager authenticationManager)
        {
            if (userManager == null)
                throw new ArgumentNullException("userManager");
            if (authenticationManager == null)
                throw new ArgumentNullException("authenticationManager");
            UserManager = userManager;
            AuthenticationManager = authenticationManager;
        }

        public UserManager<TUser> UserManager { get; set; }
        public IAuthenticationManager AuthenticationManager { get; set; }

        /// <summary>
        /// Unknown user or wrong password: Failure (counted toward lockout when shouldLockout, and
        /// LockedOut once the count locks the user out). Locked-out user: LockedOut, whatever the
        /// password. Right password: the failure count is reset and the user is signed in.
        /// </summary>
        public virtual SignInStatus PasswordSignIn(string userName, string password, bool isPersistent, bool shouldLockout)
        {
            TUser user = UserManager.FindByName(userName);
            if (user == null)
                return SignInStatus.Failure;
            if (UserManager.IsLockedOut(user.Id))
                return SignInStatus.LockedOut;
            if (UserManager.CheckPassword(user, password))
            {
                UserManager.ResetAccessFailedCount(user.Id);
                SignIn(user, isPersistent, false);
                return SignInStatus.Success;
            }
            if (shouldLockout)
            {
                UserManager.AccessFailed(user.Id);
                if (UserManager.IsLockedOut(user.Id))
                    return SignInStatus.LockedOut;
            }
            return SignInStatus.Failure;
        }

        /// <summary>Signs the user in under their email (their user name when there is no email).</summary>
        public virtual void SignIn(TUser user, bool isPersistent, bool rememberBrowser)
        {
            string name = string.IsNullOrEmpty(user.Email) ? user.UserName : user.Email;
            ClaimsIdentity identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, name),
                new Claim(ClaimTypes.NameIdentifier, user.Id)
            }, "ApplicationCookie");
            AuthenticationManager.SignIn(new AuthenticationProperties { IsPersistent = isPersistent }, identity);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public static class OwinContextExtensions
    {
        private static string Key<T>()
        {
            return typeof(T).AssemblyQualifiedName;
        }

        /// <summary>The request's T, made by the factory registered with CreatePerOwinContext.</summary>
        public static T Get<T>(this IOwinContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            return context.Get<T>(Key<T>());
        }

        public static IOwinContext Set<T>(this IOwinContext context, T value)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            return context.Set(Key<T>(), value);
        }

        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            return context.Get<TManager>();
        }
    }
}

namespace Owin
{
    using Microsoft.AspNet.Identity.Owin;

    public static class AppBuilderExtensions
    {
        /// <summary>Registers a factory for one T per request.</summary>
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class
        {
            if (createCallback == null)
                throw new ArgumentNullException("createCallback");
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        /// <summary>Registers a factory for one T per request; it may read other objects of the request.</summary>
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app,
            Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class
        {
            if (app == null)
                throw new ArgumentNullException("app");
            if (createCallback == null)
                throw new ArgumentNullException("createCallback");
            IdentityFactoryOptions<T> options = new IdentityFactoryOptions<T>();
            OwinContext.Register(typeof(T).AssemblyQualifiedName, context => createCallback(options, context));
            return app;
        }
    }
}

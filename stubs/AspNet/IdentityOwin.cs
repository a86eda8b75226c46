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

    public class SignInManager<TUser, TKey> where TUser : IdentityUser, new()
    {
        public SignInManager(UserManager<TUser> userManager, IAuthenticationManager authenticationManager)
        {
            UserManager = userManager;
            AuthenticationManager = authenticationManager;
        }

        public UserManager<TUser> UserManager { get; set; }
        public IAuthenticationManager AuthenticationManager { get; set; }

        /// <summary>
        /// Unknown user or wrong password: Failure (counted toward lockout when shouldLockout, and
        /// LockedOut once the count locks the user out). Locked-out user: LockedOut, whatever the
        /// password. Right password: the failure count is reset and the user is signed in under
        /// their email, the name the pages look users up by.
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
                ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user.Email) }, "ApplicationCookie");
                AuthenticationManager.SignIn(new AuthenticationProperties { IsPersistent = isPersistent }, identity);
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
    }

    public static class OwinContextExtensions
    {
        /// <summary>The request's T, made by the factory registered with CreatePerOwinContext.</summary>
        public static T Get<T>(this IOwinContext context)
        {
            return context.Get<T>(typeof(T).AssemblyQualifiedName);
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
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        /// <summary>Registers a factory for one T per request; it may read other objects of the request.</summary>
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app,
            Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class
        {
            IdentityFactoryOptions<T> options = new IdentityFactoryOptions<T>();
            OwinContext.Register(typeof(T).AssemblyQualifiedName, context => createCallback(options, context));
            return app;
        }
    }
}

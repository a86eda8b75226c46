/*
 * Sets up Identity for the app: EmailService writes each Identity message as an HTML mail into the
 * pickup folder named in the smtp mail settings, and takes the sender from there too.
 * ApplicationUserManager.Create builds a user manager over the request's ApplicationDbContext,
 * with lockout and this mail service. ApplicationSignInManager.Create pairs the request's user
 * manager with its authentication manager. Both factories read objects from the OWIN context, so
 * the database context and the user manager must be registered there before them.
 */
using System;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    /// <summary>
    /// Sends Identity mail as HTML through SmtpClient, to the pickup directory that
    /// &lt;system.net&gt;&lt;mailSettings&gt; in Web.config names.
    /// </summary>
    public class EmailService : IIdentityMessageService
    {
        public Task SendAsync(IdentityMessage message)
        {
            SmtpSection settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            using (MailMessage mail = new MailMessage(settings.From, message.Destination, message.Subject, message.Body) { IsBodyHtml = true })
            using (SmtpClient client = new SmtpClient())
            {
                // Mono's SmtpClient does not take the delivery method or the pickup directory
                // from the configuration by itself.
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                client.Send(mail);
            }
            // Send finishes before this line runs, so the task returned is already complete.
            return Task.FromResult(0);
        }
    }

    public class ApplicationUserManager : UserManager<ApplicationUser>
    {
        public ApplicationUserManager(UserStore<ApplicationUser> store)
            : base(store)
        {
        }

        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            ApplicationUserManager manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context.Get<ApplicationDbContext>()));
            // With these three settings, each user created through this manager can be locked out:
            // the fifth AccessFailed call sets LockoutEndDateUtc to now plus five minutes and
            // resets the count to zero.
            manager.UserLockoutEnabledByDefault = true;
            manager.DefaultAccountLockoutTimeSpan = TimeSpan.FromMinutes(5);
            manager.MaxFailedAccessAttemptsBeforeLockout = 5;
            manager.EmailService = new EmailService();
            return manager;
        }
    }

    public class ApplicationSignInManager : SignInManager<ApplicationUser, string>
    {
        public ApplicationSignInManager(ApplicationUserManager userManager, IAuthenticationManager authenticationManager)
            : base(userManager, authenticationManager)
        {
        }

        public static ApplicationSignInManager Create(IdentityFactoryOptions<ApplicationSignInManager> options, IOwinContext context)
        {
            return new ApplicationSignInManager(context.GetUserManager<ApplicationUserManager>(), context.Authentication);
        }
    }
}

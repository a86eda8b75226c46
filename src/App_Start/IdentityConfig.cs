using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Web.Hosting;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    /// <summary>
    /// Sends Identity mail as HTML through SmtpClient, set up by &lt;system.net&gt;&lt;mailSettings&gt;
    /// in Web.config (a pickup directory here, created if missing; a relative one is taken from the
    /// site root).
    /// </summary>
    public class EmailService : IIdentityMessageService
    {
        public Task SendAsync(IdentityMessage message)
        {
            SmtpSection settings = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            string from = settings != null && !string.IsNullOrEmpty(settings.From) ? settings.From : "noreply@localhost";

            using (MailMessage mail = new MailMessage(from, message.Destination))
            using (SmtpClient client = new SmtpClient())
            {
                mail.Subject = message.Subject;
                mail.Body = message.Body;
                mail.IsBodyHtml = true;
                // Plain ASCII stays unencoded in the .eml; anything else goes as UTF-8.
                if (!IsAscii(message.Subject))
                    mail.SubjectEncoding = Encoding.UTF8;
                if (!IsAscii(message.Body))
                    mail.BodyEncoding = Encoding.UTF8;

                // Mono's SmtpClient does not take the delivery method or the pickup directory
                // from the configuration by itself.
                if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    string directory = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    if (string.IsNullOrEmpty(directory))
                        throw new InvalidOperationException("mailSettings names no pickup directory.");
                    if (!Path.IsPathRooted(directory))
                        directory = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, directory);
                    Directory.CreateDirectory(directory);
                    client.PickupDirectoryLocation = directory;
                }
                client.Send(mail);
            }
            return Task.FromResult(0);
        }

        private static bool IsAscii(string text)
        {
            if (text != null)
                foreach (char c in text)
                    if (c > 127)
                        return false;
            return true;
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

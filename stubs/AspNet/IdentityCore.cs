// Stand-in replacing Microsoft.AspNet.Identity (Microsoft.AspNet.Identity.Core, not served by any
// registry here), with only the members this app calls: IdentityResult, the mail service
// interface and UserManager<TUser> (look-ups, password check, create, roles,
// lockout counting, email confirmation tokens, SendEmail). The real library's async methods and
// their sync extension methods are plain instance methods here.
//
// Password hashes: "PBKDF2$<iterations>$" + base64(16-byte random salt) + "$" +
// base64(32-byte PBKDF2-HMAC-SHA256); new hashes use 10000 iterations.
// Email confirmation tokens: base64url(8-byte UTC ticks + HMAC-SHA256 over purpose, user id and
// ticks, keyed by the user's security stamp and password hash). Nothing extra is stored.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        private static readonly IdentityResult success = new IdentityResult(true, new string[0]);

        private IdentityResult(bool succeeded, IEnumerable<string> errors)
        {
            Succeeded = succeeded;
            Errors = errors;
        }

        /// <summary>
        /// A null error list gives an empty Errors here, whereas Identity's constructor puts in its
        /// default error message.
        /// </summary>
        public IdentityResult(params string[] errors) : this(false, errors ?? new string[0])
        {
        }

        public bool Succeeded { get; private set; }
        public IEnumerable<string> Errors { get; private set; }

        public static IdentityResult Success
        {
            get { return success; }
        }

        public static IdentityResult Failed(params string[] errors)
        {
            return new IdentityResult(errors);
        }
    }

    public class IdentityMessage
    {
        public virtual string Destination { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
    }

    public interface IIdentityMessageService
    {
        Task SendAsync(IdentityMessage message);
    }

    /// <summary>PBKDF2-HMAC-SHA256 in the format "PBKDF2$iterations$salt$hash" (base64 parts).</summary>
    internal static class PasswordHasher
    {
        private const int Iterations = 10000;

        /// <summary>
        /// Identity's own hasher writes a versioned PBKDF2-HMAC-SHA1 hash instead, so a hash made
        /// by one does not verify in the other.
        /// </summary>
        internal static string HashPassword(string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            return "PBKDF2$" + Iterations + "$" + Convert.ToBase64String(salt) + "$"
                + Convert.ToBase64String(Derive(password, salt, Iterations, 32));
        }

        internal static bool VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            string[] parts = (hashedPassword ?? "").Split('$');
            int iterations;
            if (parts.Length != 4 || parts[0] != "PBKDF2" || !int.TryParse(parts[1], out iterations) || iterations < 1)
                return false;
            byte[] expected = Convert.FromBase64String(parts[3]);
            byte[] actual = Derive(providedPassword, Convert.FromBase64String(parts[2]), iterations, expected.Length);
            int difference = 0;
            for (int i = 0; i < expected.Length; i++)
                difference |= actual[i] ^ expected[i];
            return difference == 0;
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int length)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(length);
        }
    }

    /// <summary>User operations over a UserStore; one instance per request is the usual use.</summary>
    public class UserManager<TUser> : IDisposable where TUser : IdentityUser, new()
    {
        private const string ConfirmationPurpose = "EmailConfirmation";

        public UserManager(UserStore<TUser> store)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            Store = store;
            // Users made by any manager (the course import uses a plain one) can be locked out;
            // the count and time span that do it are set by ApplicationUserManager.Create.
            UserLockoutEnabledByDefault = true;
            DefaultAccountLockoutTimeSpan = TimeSpan.Zero;
        }

        protected internal UserStore<TUser> Store { get; private set; }
        public IIdentityMessageService EmailService { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; }
        /// <summary>Failed attempts that start a lockout; 0 never locks out.</summary>
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }

        public virtual TUser FindById(string userId)
        {
            return Store.FindById(userId);
        }

        public virtual TUser FindByName(string userName)
        {
            return Store.FindByName(userName);
        }

        public virtual TUser FindByEmail(string email)
        {
            return Store.FindByEmail(email);
        }

        /// <summary>Adds a user with a hashed password; user names and emails must be unused.</summary>
        public virtual IdentityResult Create(TUser user, string password)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            if (password == null)
                throw new ArgumentNullException("password");
            if (string.IsNullOrWhiteSpace(user.UserName))
                return IdentityResult.Failed("Name cannot be null or empty.");
            if (Store.FindByName(user.UserName) != null)
                return IdentityResult.Failed("Name " + user.UserName + " is already taken.");
            // Email uniqueness is checked here whenever Email is set, while Identity's default
            // UserValidator checks it only with RequireUniqueEmail. This stub also skips
            // Identity's default rule of alphanumeric user names.
            if (!string.IsNullOrEmpty(user.Email) && Store.FindByEmail(user.Email) != null)
                return IdentityResult.Failed("Email '" + user.Email + "' is already taken.");
            if (password.Length < 6)
                return IdentityResult.Failed("Passwords must be at least 6 characters.");
            if (string.IsNullOrEmpty(user.Id))
                user.Id = Guid.NewGuid().ToString();
            user.PasswordHash = PasswordHasher.HashPassword(password);
            user.SecurityStamp = Guid.NewGuid().ToString();
            user.LockoutEnabled = UserLockoutEnabledByDefault;
            Store.Create(user);
            return IdentityResult.Success;
        }

        public virtual bool CheckPassword(TUser user, string password)
        {
            return user != null && password != null && PasswordHasher.VerifyHashedPassword(user.PasswordHash, password);
        }

        public virtual bool IsLockedOut(string userId)
        {
            TUser user = Get(userId);
            return user.LockoutEnabled && user.LockoutEndDateUtc.HasValue && user.LockoutEndDateUtc.Value > DateTime.UtcNow;
        }

        /// <summary>
        /// Counts a failed attempt; reaching MaxFailedAccessAttemptsBeforeLockout locks the user
        /// out for DefaultAccountLockoutTimeSpan and starts the count again.
        /// </summary>
        public virtual IdentityResult AccessFailed(string userId)
        {
            TUser user = Get(userId);
            user.AccessFailedCount++;
            if (MaxFailedAccessAttemptsBeforeLockout > 0 && user.AccessFailedCount >= MaxFailedAccessAttemptsBeforeLockout)
            {
                user.LockoutEndDateUtc = DateTime.UtcNow.Add(DefaultAccountLockoutTimeSpan);
                user.AccessFailedCount = 0;
            }
            Store.Update(user);
            return IdentityResult.Success;
        }

        public virtual IdentityResult ResetAccessFailedCount(string userId)
        {
            TUser user = Get(userId);
            if (user.AccessFailedCount != 0)
            {
                user.AccessFailedCount = 0;
                Store.Update(user);
            }
            return IdentityResult.Success;
        }

        public virtual bool IsInRole(string userId, string role)
        {
            return Store.IsInRole(userId, role);
        }

        /// <summary>The user's role names; the instance is a List&lt;string&gt;.</summary>
        public virtual IList<string> GetRoles(string userId)
        {
            return Store.GetRoles(userId);
        }

        public virtual IdentityResult AddToRole(string userId, string role)
        {
            Get(userId);
            string roleId = Store.FindRoleId(role);
            if (roleId == null)
                return IdentityResult.Failed("Role " + role + " does not exist.");
            if (Store.IsInRole(userId, role))
                return IdentityResult.Failed("User already in role.");
            Store.AddToRole(userId, roleId);
            return IdentityResult.Success;
        }

        public virtual bool IsEmailConfirmed(string userId)
        {
            return Get(userId).EmailConfirmed;
        }

        /// <summary>
        /// Works without any token provider here; Identity's UserManager throws
        /// NotSupportedException when no UserTokenProvider is registered.
        /// </summary>
        public virtual string GenerateEmailConfirmationToken(string userId)
        {
            TUser user = Get(userId);
            if (string.IsNullOrEmpty(user.SecurityStamp))
            {
                user.SecurityStamp = Guid.NewGuid().ToString();
                Store.Update(user);
            }
            byte[] ticks = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            byte[] mac = TokenMac(user, ConfirmationPurpose, ticks);
            byte[] token = new byte[ticks.Length + mac.Length];
            Buffer.BlockCopy(ticks, 0, token, 0, ticks.Length);
            Buffer.BlockCopy(mac, 0, token, ticks.Length, mac.Length);
            return Convert.ToBase64String(token).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Mails the user's Email address through EmailService; nothing when there is none.</summary>
        public virtual void SendEmail(string userId, string subject, string body)
        {
            if (EmailService == null)
                return;
            TUser user = Get(userId);
            if (string.IsNullOrEmpty(user.Email))
                return;
            IdentityMessage message = new IdentityMessage { Destination = user.Email, Subject = subject, Body = body };
            EmailService.SendAsync(message).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Disposes nothing here, whereas Identity's UserManager disposes its store.
        /// </summary>
        public void Dispose()
        {
        }

        private TUser Get(string userId)
        {
            TUser user = Store.FindById(userId);
            if (user == null)
                throw new InvalidOperationException("UserId not found.");
            return user;
        }

        private static byte[] TokenMac(TUser user, string purpose, byte[] ticks)
        {
            byte[] key = Encoding.UTF8.GetBytes(user.SecurityStamp + "|" + (user.PasswordHash ?? string.Empty));
            byte[] data = Encoding.UTF8.GetBytes(purpose + "|" + user.Id + "|" + Convert.ToBase64String(ticks));
            using (HMACSHA256 hmac = new HMACSHA256(key))
                return hmac.ComputeHash(data);
        }
    }
}

/*
 * Drives the sign-in pages through a SiteClient, which keeps its session across calls, and checks
 * both the rendered HTML and the rows the site writes to userLogins. Each test starts a fresh
 * client, signs in or fails to, and then asserts on the final URL and the page text. The order of
 * Login, PostBack and Get calls inside a test therefore matters. Attempts counts logged attempts
 * for one email so a test can compare counts before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ThreeDLabManager.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Counts userLogins rows for the email with the given loginSuccess flag; these tests pass
        /// 1 for successful and 0 for failed attempts, and the object that COUNT(*) returns is
        /// converted to an int.
        /// </summary>
        private static int Attempts(string email, int success)
        {
            return Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM userLogins WHERE email = @0 AND loginSuccess = @1", email, success));
        }

        [Fact]
        public void AdminSignsInReturnsToThePageThatSentThemWithTheAdminMenu()
        {
            using (var site = new SiteClient())
            {
                // The admin account is shared by every test and run, so the count is read first
                // and compared as before + 1 rather than as a fixed number.
                int before = Attempts(SiteClient.AdminEmail, 1);
                site.Login(returnUrl: "/About");
                Assert.EndsWith("/About", site.Url.AbsolutePath);
                Assert.Contains("Application Log", site.Html);
                // Only the markup from the first "navbar-nav" onward is searched, so the check
                // concerns the menu and not text earlier in the page.
                Assert.DoesNotContain(">Log in</a></li><", site.Html.Substring(site.Html.IndexOf("navbar-nav")));
                Assert.Equal(before + 1, Attempts(SiteClient.AdminEmail, 1));
            }
        }

        [Fact]
        public void WrongPasswordAndUnknownEmailAreBothAnInvalidAttempt()
        {
            string email = TestData.CreateUser("authenticatedUser");
            using (var site = new SiteClient())
            {
                site.Login(email, "Wrong#2026");
                Assert.Contains("Invalid login attempt", site.Html);
                // After a failed attempt the form still holds the typed email; the field is found
                // by its "$Email" suffix because server controls carry prefixed names.
                Assert.Equal(email, site.FormFields().Single(f => f.Key.EndsWith("$Email")).Value);
                // The user was just created, so exactly one failed row is expected.
                Assert.Equal(1, Attempts(email, 0));

                // A GUID makes the address unique so it matches no account; the same message and
                // staying on the login page show that an unknown email is handled like a wrong
                // password.
                string unknown = "nobody" + Guid.NewGuid().ToString("N") + "@example.edu";
                site.Login(unknown, TestData.Password);
                Assert.Contains("Invalid login attempt", site.Html);
                Assert.EndsWith("/Account/Login", site.Url.AbsolutePath);
            }
        }

        [Fact]
        public void RepeatedWrongPasswordsLockTheAccountAndThenTheRightOneIsRefused()
        {
            string email = TestData.CreateUser("authenticatedUser");
            using (var site = new SiteClient())
            {
                // Five wrong passwords in a row are what this test expects to lock the account,
                // and the last response lands on the Lockout page.
                for (int i = 0; i < 5; i++)
                    site.Login(email, "Wrong#2026");
                Assert.EndsWith("/Account/Lockout", site.Url.AbsolutePath);

                // While the account is locked even the correct password is refused, and no
                // successful attempt is recorded for the user.
                site.Login(email, TestData.Password);
                Assert.EndsWith("/Account/Lockout", site.Url.AbsolutePath);
                Assert.Equal(0, Attempts(email, 1));
            }
        }

        [Fact]
        public void UnconfirmedUserGetsTheResendPromptAndTheButtonMailsALink()
        {
            string email = TestData.CreateUser("authenticatedUser", confirmed: false);
            using (var site = new SiteClient())
            {
                site.Login(email, TestData.Password);
                Assert.Contains("You must have a confirmed email address", site.Html);
                Assert.Contains("Resend Confirmation", site.Html);

                // The email and password are posted again with the ResendConfirm button; exactly
                // one mail to that address is then expected, carrying a confirmation link.
                site.PostBack(new Dictionary<string, string> { { "Email", email }, { "Password", TestData.Password } }, button: "ResendConfirm");
                Assert.Contains("Confirmation email sent", site.Html);
                string mail = TestData.Mails(email).Single();
                Assert.Contains("Account/Confirm?code=", mail);
            }
        }

        [Fact]
        public void SignOutLeavesTheSignedOutMenu()
        {
            using (var site = new SiteClient())
            {
                site.Login();
                Assert.Contains("Log off", site.Html);
                // Log off is a link that calls __doPostBack, so the regex lifts the event target
                // out of its HTML-encoded quotes (&#39;) and posts back the same way the link
                // would.
                site.PostBack(eventTarget: Regex.Match(site.Html, @"__doPostBack\(&#39;([^&]*)&#39;,&#39;&#39;\)"">Log off").Groups[1].Value);
                Assert.Contains(">Log in</a>", site.Html);
                Assert.DoesNotContain("Dashboard", site.Html);
                // After signing out, a request for Dashboard ends on the login page.
                site.Get("Dashboard");
                Assert.EndsWith("/Account/Login", site.Url.AbsolutePath);
            }
        }

        [Fact]
        public void PhoneGetsTheMobileMasterAndCanSwitchToTheDesktopView()
        {
            // A phone user-agent string makes the site serve its mobile master page, which the
            // assertions recognise by "(mobile)" in the HTML.
            using (var site = new SiteClient("Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) Mobile/15E148"))
            {
                site.Login(TestData.CreateUser("authenticatedUser"), TestData.Password);   // sign-in returns to the site root
                Assert.Equal("/", site.Url.AbsolutePath);
                Assert.Contains("(mobile)", site.Html);
                site.Get("About");
                Assert.Contains("(mobile)", site.Html);
                Assert.Contains("list-group-item", site.Html);
                // The href of the switch link is HTML-encoded in the page, so it is decoded first;
                // the leading slash is trimmed because Get is given site-relative paths without
                // one.
                string switchUrl = System.Net.WebUtility.HtmlDecode(Regex.Match(site.Html, "href=\"([^\"]*)\"[^>]*>Switch to Desktop").Groups[1].Value);
                site.Get(switchUrl.TrimStart('/'));
                // The switch returns to the same About page, now rendered with the desktop navbar.
                Assert.EndsWith("/About", site.Url.AbsolutePath);
                Assert.DoesNotContain("(mobile)", site.Html);
                Assert.Contains("navbar-nav", site.Html);
            }
        }
    }
}

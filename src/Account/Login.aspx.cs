/*
 * Runs the sign-in page. Page_Load sets the footer links and input focus. LogIn first resets the
 * calendar session values and then looks up the user. If the email is unconfirmed but the password
 * is right, it stops and shows the resend button. Otherwise it signs in through the OWIN sign-in
 * manager with lockout on; on success it stores the user id and roles in session and redirects,
 * and on other outcomes it records the attempt and clears the user's session values.
 * SendEmailConfirmationToken handles the resend button, and Email_TextChanged keeps the
 * forgot-password link in step with the typed email.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Data.SqlClient;
using System.Data;
using ThreeDLabManager.Models;
using log4net;
using System.Security.Principal;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Owin.Security;
using ThreeDLabManager.AppCode;
using System.Configuration;
using System.Web.UI.WebControls;

namespace ThreeDLabManager.Account
{
  public partial class Login : Page
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Read once when the type is first used and shared by every request; RecordLoginAttempt opens
    /// its connections with it.
    /// </summary>
    private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

    /// <summary>
    /// Kept in session under "uid" through SessionVar, so other pages see it. It is set only on a
    /// successful sign-in and emptied on every other outcome.
    /// </summary>
    public string Uid
    {
      get
      {
        return SessionVar.Get<string>("uid");
      }
      set
      {
        SessionVar.Set<string>("uid", value);
      }
    }

    public List<string> UserRoles
    {
      get
      {
        return SessionVar.Get<List<string>>("userRoles");
      }
      set
      {
        SessionVar.Set<List<string>>("userRoles", value);
      }
    }

    /// <summary>
    /// Numeric value of the user's highest-valued role, or 0 when no role matched or the user is
    /// signed out.
    /// </summary>
    public int UserRole
    {
      get
      {
        return SessionVar.Get<int>("userRole");
      }
      set
      {
        SessionVar.Set<int>("userRole", value);
      }
    }

    protected void Page_Load(object sender, EventArgs e)
    {      
      // Always register hyperlink that is shown in the footer
      RegisterHyperLink.NavigateUrl = "Register";
      ForgotPasswordHyperLink.NavigateUrl = "Forgot";
      // The ReturnUrl is encoded before it is appended, so it stays one query value on the
      // Register link.
      string returnUrl = System.Web.HttpUtility.UrlEncode(Request.QueryString["ReturnUrl"]);
      if (!String.IsNullOrEmpty(returnUrl)) 
      {
          RegisterHyperLink.NavigateUrl += "?ReturnUrl=" + returnUrl;
      }
      // A first visit focuses the email box; after a postback, such as a failed attempt, focus
      // goes to the password box.
      if (!this.IsPostBack)
      {
        this.Email.Focus();
      }
      else
      {
        this.Password.Focus();
      }
    }

    protected void LogIn(object sender, EventArgs e)
    {
      log.Debug("Entering LogIn()");

      // This runs before the validity check, so even an invalid submit resets the term, course and
      // calendar keys in session.
      ResetCalendarState();

      if (IsValid)
      {
        // Validate the user password
        var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
        var signinManager = Context.GetOwinContext().GetUserManager<ApplicationSignInManager>();

        // Login failures count towards account lockout
        // To stop password failures from triggering lockout, change to shouldLockout: false
        
        try
        {
          ApplicationUser user = manager.FindByName(Email.Text);
          if (user != null)
          {
            // This branch is taken only for an unlocked account with a correct password. A wrong
            // password falls through to PasswordSignIn, where it counts toward lockout.
            if (user.EmailConfirmed == false && !manager.IsLockedOut(user.Id) && manager.CheckPassword(user, Password.Text))
            {
              if (log.IsFatalEnabled)
                log.Fatal(string.Format("{0} no confirmed email address", Email.Text));
              Uid = string.Empty;
              FailureText.Text = "Invalid login attempt. You must have a confirmed email address. Enter your email and password, then press 'Resend Confirmation'.";
              ErrorMessage.Visible = true;
              ResendConfirm.Visible = true;
              return;
            }

            // With shouldLockout true, each failed password adds to the user's failure count until
            // the account locks.
            var result = signinManager.PasswordSignIn(Email.Text, Password.Text, RememberMe.Checked, shouldLockout: true);

            switch (result)
            {
              case SignInStatus.Success:
                log.Debug(string.Format("{0} login was successful", Email.Text));
                // The flag is 1 for success and verification, and 0 for lockout and failure.
                RecordLoginAttempt(Email.Text, 1);
                Page.Session["calendarUid"] = user.Id;
                Uid = user.Id;
                Page.Session["userName"] = Email.Text;

                try
                {
                  UserRole = 0;

                  log.Debug(string.Format("{0} loading roles", Email.Text));

                  dynamic rolesTable = new ThreeDLabManager.Massive.AspNetRoles();
                  // Roles are ordered by descending RoleValue, so the first match is the highest.
                  // For roles valued 30, 20 and 10 and a user in 20 and 10, UserRole becomes 20. A
                  // match whose value does not parse is skipped, and the loop goes on.
                  var roles = rolesTable.Query(@"SELECT * FROM AspNetRoles ORDER BY RoleValue DESC");
                  foreach (var role in roles)
                  {
                    string roleName = role.Name.ToString();
                    if (manager.IsInRole(Uid, roleName))
                    {
                      int roleValue;
                      if (int.TryParse(role.RoleValue.ToString(), out roleValue))
                      {
                        UserRole = roleValue;
                        break;
                      }
                    }
                  }

                  var context = new ApplicationDbContext();
                  var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));
                  // Holds the names of all the user's roles, alongside the single numeric
                  // UserRole.
                  UserRoles = (List<string>)userManager.GetRoles(Uid);
                }
                catch (Exception exc)
                {
                  // A role-loading error is only logged. The user stays signed in and is still
                  // redirected below.
                  log.Fatal("Unknown Login error", exc);
                }

                // A missing or empty ReturnUrl sends the user to the site root.
                string redirectUrl = Request.QueryString["ReturnUrl"];
  
                // Redirect to default page
                if (redirectUrl == null || string.IsNullOrEmpty(redirectUrl))
                  redirectUrl = "~/";

                IdentityHelper.RedirectToReturnUrl(redirectUrl, Response);
                break;
              case SignInStatus.LockedOut:
                RecordLoginAttempt(Email.Text, 0);
                ClearUserSession();
                log.Fatal(string.Format("{0} was locked out", Email.Text));
                Response.Redirect("/Account/Lockout");
                break;
              // The session is cleared here, so no values from an earlier user remain while the
              // second factor is pending.
              case SignInStatus.RequiresVerification:
                RecordLoginAttempt(Email.Text, 1);
                ClearUserSession();
                log.Debug(string.Format("{0}  was sent for verification", Email.Text));
                // The ReturnUrl taken from the query string is encoded again, so it stays a single
                // query value.
                Response.Redirect(string.Format("/Account/TwoFactorAuthenticationSignIn?ReturnUrl={0}&RememberMe={1}",
                                                HttpUtility.UrlEncode(Request.QueryString["ReturnUrl"]),
                                                RememberMe.Checked), true);
                break;
              // Failure and any other status share this path.
              case SignInStatus.Failure:
              default:
                RecordLoginAttempt(Email.Text, 0);
                ClearUserSession();
                log.Warn(string.Format("{0} login failed", Email.Text));
                FailureText.Text = "Invalid login attempt";
                ErrorMessage.Visible = true;
                break;
            }
          }
          else
          {
            // An unknown user gets the same message as a wrong password, and no attempt is
            // recorded.
            log.Fatal("User does not exist - " + Email.Text);
            ClearUserSession();
            FailureText.Text = "Invalid login attempt";
            ErrorMessage.Visible = true;
          }
        }
        catch (Exception exc)
        {
          // Any exception from the lookup, sign-in or recording is logged and swallowed. The page
          // then re-renders without a failure message.
          log.Info("Login exception. Not known why this occurs.", exc);
        }
      }
      else
        log.Fatal("Page.IsValid == false");

      log.Debug("Leaving LogIn()");
    }

    /// <summary>
    /// Calls the UserLogin stored procedure with the email and the success flag. Each call opens
    /// its own connection, which the using block disposes. Errors propagate to LogIn's outer catch.
    /// </summary>
    private void RecordLoginAttempt(String email, int success)
    {
      using (SqlConnection connection = new SqlConnection(connectionString))
      {
        connection.Open();

        SqlCommand cmd = new SqlCommand("UserLogin", connection);

        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.Add(new SqlParameter("@email", email));
        cmd.Parameters.Add(new SqlParameter("@loginSuccess", success));

        cmd.ExecuteNonQuery();
      }
    }

    private void ResetCalendarState()
    {
      // Picks the term that ends soonest after now. For terms ending last month, next month and
      // next year, this gives next month's term.
      string sql = "SELECT TOP 1 termKeyId FROM term WHERE termEnd > GETDATE() ORDER BY termEnd";
      object value = ThreeDLabManager.Entity.Utility.ExecuteScalar(sql);
      if (value != null)
      {
        int termId;
        // If the value does not parse, termId is 0.
        int.TryParse(value.ToString(), out termId);
        Page.Session["termId"] = termId;
      }
      else
      {
        // With no current or future term, the term id falls back to 0, the same as an unparsable
        // one.
        Page.Session["termId"] = 0;
      }

      Page.Session["courseId"] = 0;
      Page.Session["resourceId"] = 0;
      Page.Session["equipId"] = 0;

      Page.Session["crnCode"] = "0";
      Page.Session["calendarStartDate"] = DateTime.Now;
    }

    /// <summary>
    /// Resets every value the success branch sets. UserRoles becomes an empty list rather than
    /// null.
    /// </summary>
    private void ClearUserSession()
    {
      Page.Session["calendarUid"] = string.Empty;
      Uid = string.Empty;
      UserRoles = new List<string>();
      Page.Session["userName"] = string.Empty;
      UserRole = 0;
    }

    /// <summary>
    /// Acts only for an existing, unconfirmed, unlocked user. For a confirmed or missing user the
    /// page does nothing.
    /// </summary>
    protected void SendEmailConfirmationToken(object sender, EventArgs e)
    {
      var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
      var user = manager.FindByName(Email.Text);
      if (user != null)
      {
        if (!user.EmailConfirmed && !manager.IsLockedOut(user.Id))
        {
          if (!manager.CheckPassword(user, Password.Text))
          {
            // A wrong password here counts toward lockout, just as in PasswordSignIn, and returns
            // without any message.
            manager.AccessFailed(user.Id);
            return;
          }

          // The token is built into the confirmation link that is emailed. The resend button is
          // then hidden so the user does not send it again.
          string code = manager.GenerateEmailConfirmationToken(user.Id);
          string callbackUrl = IdentityHelper.GetUserConfirmationRedirectUrl(code, user.Id, Request);
          manager.SendEmail(user.Id, "Confirm your account", "Please confirm your account by clicking <a href=\"" + callbackUrl + "\">here</a>.");

          FailureText.Text = "Confirmation email sent. Please view the email and confirm your account.";
          ErrorMessage.Visible = true;
          ResendConfirm.Visible = false;
        }
      }
    }

    protected void Email_TextChanged(object sender, EventArgs e)
    {
      if (Email != null && !String.IsNullOrWhiteSpace(Email.Text))
      {
        // Email.Text is encoded, so a plus sign or other reserved character reaches the link as typed.
        ForgotPasswordHyperLink.NavigateUrl = "Forgot?Username=" + HttpUtility.UrlEncode(Email.Text);
      }
      else
      {
        // A blank email restores the plain Forgot link.
        ForgotPasswordHyperLink.NavigateUrl = "Forgot";
      }    
    }
  }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Data.SqlClient;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using ThreeDLabManager.Models;

namespace ThreeDLabManager.Tests
{
    /// <summary>Sets up rows for a test through the app's own Identity classes and plain SQL.</summary>
    public static class TestData
    {
        public const string Password = "Student#2026";
        public const string MailDir = "/tmp/ThreeDLabManager/mail";
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        /// <summary>A new user with a unique email in the given role; returns the email.</summary>
        public static string CreateUser(string role, bool confirmed = true, string prefix = "user")
        {
            string email = Unique(prefix) + "@example.edu";
            var manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext()));
            var user = new ApplicationUser { UserName = email, Email = email, EmailConfirmed = confirmed };
            if (!manager.Create(user, Password).Succeeded || !manager.AddToRole(user.Id, role).Succeeded)
                throw new InvalidOperationException("could not create " + email);
            return email;
        }

        /// <summary>The prefix followed by random hex digits.</summary>
        public static string Unique(string prefix, int length = 8)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, length).ToUpperInvariant();
        }

        /// <summary>The texts of the mails written to the pickup folder for this address.</summary>
        public static List<string> Mails(string to)
        {
            return Directory.GetFiles(MailDir, "*.eml").Select(File.ReadAllText).Where(m => m.Contains("To: " + to)).ToList();
        }

        public static string UserId(string email)
        {
            return Convert.ToString(Scalar("SELECT Id FROM AspNetUsers WHERE Email = @0", email));
        }

        /// <summary>Runs SQL with the arguments bound as @0, @1, ... and returns the first value.</summary>
        public static object Scalar(string sql, params object[] args)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }
    }
}

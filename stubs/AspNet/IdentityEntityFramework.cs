// Stand-in replacing Microsoft.AspNet.Identity.EntityFramework (not served by any registry here),
// with only the members this app calls: IdentityUser, IdentityDbContext<TUser> (which only names
// a connection string; it is not an Entity Framework DbContext) and UserStore<TUser>, which keeps
// users and their roles in the AspNetUsers, AspNetRoles and AspNetUserRoles tables through
// System.Data.SqlClient with parameterized SQL.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>A row of AspNetUsers.</summary>
    public class IdentityUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public virtual string Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual bool EmailConfirmed { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
        /// <summary>UTC end of a lockout; null or past when the user is not locked out.</summary>
        public virtual DateTime? LockoutEndDateUtc { get; set; }
        public virtual bool LockoutEnabled { get; set; }
        public virtual int AccessFailedCount { get; set; }
    }

    /// <summary>Names the connection string of the database that holds the AspNet* tables.</summary>
    public class IdentityDbContext<TUser> where TUser : IdentityUser
    {
        private readonly string name;

        public IdentityDbContext(string name)
        {
            this.name = name;
        }

        internal string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings[name].ConnectionString; }
        }
    }

    /// <summary>Reads and writes users and role memberships with parameterized SQL.</summary>
    public class UserStore<TUser> where TUser : IdentityUser, new()
    {
        private const string UserColumns =
            "Id, UserName, Email, EmailConfirmed, PasswordHash, SecurityStamp, LockoutEndDateUtc, LockoutEnabled, AccessFailedCount";

        private readonly IdentityDbContext<TUser> context;

        /// <summary>
        /// A null context is accepted here, unlike Identity's UserStore, which throws
        /// ArgumentNullException.
        /// </summary>
        public UserStore(IdentityDbContext<TUser> context)
        {
            this.context = context;
        }

        internal TUser FindById(string userId)
        {
            return FindBy("Id", userId);
        }

        internal TUser FindByName(string userName)
        {
            return FindBy("UserName", userName);
        }

        internal TUser FindByEmail(string email)
        {
            return FindBy("Email", email);
        }

        /// <param name="column">One of this class's own constant column names, never user input.</param>
        private TUser FindBy(string column, string value)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("SELECT " + UserColumns + " FROM AspNetUsers WHERE " + column + " = @value", connection))
            {
                command.Parameters.AddWithValue("@value", (object)value ?? DBNull.Value);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    return new TUser
                    {
                        Id = (string)reader["Id"],
                        UserName = (string)reader["UserName"],
                        Email = reader["Email"] as string,
                        EmailConfirmed = (bool)reader["EmailConfirmed"],
                        PasswordHash = reader["PasswordHash"] as string,
                        SecurityStamp = reader["SecurityStamp"] as string,
                        LockoutEndDateUtc = reader["LockoutEndDateUtc"] as DateTime?,
                        LockoutEnabled = (bool)reader["LockoutEnabled"],
                        AccessFailedCount = (int)reader["AccessFailedCount"]
                    };
                }
            }
        }

        internal void Create(TUser user)
        {
            Write(user, "INSERT INTO AspNetUsers (" + UserColumns + ") VALUES (@Id, @UserName, @Email, @EmailConfirmed, " +
                        "@PasswordHash, @SecurityStamp, @LockoutEndDateUtc, @LockoutEnabled, @AccessFailedCount)");
        }

        internal void Update(TUser user)
        {
            Write(user, "UPDATE AspNetUsers SET UserName = @UserName, Email = @Email, EmailConfirmed = @EmailConfirmed, " +
                        "PasswordHash = @PasswordHash, SecurityStamp = @SecurityStamp, LockoutEndDateUtc = @LockoutEndDateUtc, " +
                        "LockoutEnabled = @LockoutEnabled, AccessFailedCount = @AccessFailedCount WHERE Id = @Id");
        }

        internal bool IsInRole(string userId, string roleName)
        {
            return Convert.ToInt32(Scalar(
                "SELECT COUNT(*) FROM AspNetUserRoles INNER JOIN AspNetRoles ON AspNetUserRoles.RoleId = AspNetRoles.Id " +
                "WHERE AspNetUserRoles.UserId = @0 AND AspNetRoles.Name = @1", userId, roleName)) > 0;
        }

        internal List<string> GetRoles(string userId)
        {
            List<string> roles = new List<string>();
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "SELECT AspNetRoles.Name FROM AspNetUserRoles INNER JOIN AspNetRoles ON AspNetUserRoles.RoleId = AspNetRoles.Id " +
                "WHERE AspNetUserRoles.UserId = @userId ORDER BY AspNetRoles.Name", connection))
            {
                command.Parameters.AddWithValue("@userId", userId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        roles.Add(reader.GetString(0));
                }
            }
            return roles;
        }

        /// <summary>The Id of the role with this name, or null.</summary>
        internal string FindRoleId(string roleName)
        {
            return Scalar("SELECT Id FROM AspNetRoles WHERE Name = @0", roleName) as string;
        }

        internal void AddToRole(string userId, string roleId)
        {
            Scalar("INSERT INTO AspNetUserRoles (UserId, RoleId) VALUES (@0, @1)", userId, roleId);
        }

        private SqlConnection Open()
        {
            SqlConnection connection = new SqlConnection(context.ConnectionString);
            connection.Open();
            return connection;
        }

        private object Scalar(string sql, params object[] args)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@" + i, args[i]);
                return command.ExecuteScalar();
            }
        }

        private void Write(TUser user, string sql)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Id", user.Id);
                command.Parameters.AddWithValue("@UserName", user.UserName);
                command.Parameters.AddWithValue("@Email", (object)user.Email ?? DBNull.Value);
                command.Parameters.AddWithValue("@EmailConfirmed", user.EmailConfirmed);
                command.Parameters.AddWithValue("@PasswordHash", (object)user.PasswordHash ?? DBNull.Value);
                command.Parameters.AddWithValue("@SecurityStamp", (object)user.SecurityStamp ?? DBNull.Value);
                command.Parameters.AddWithValue("@LockoutEndDateUtc", (object)user.LockoutEndDateUtc ?? DBNull.Value);
                command.Parameters.AddWithValue("@LockoutEnabled", user.LockoutEnabled);
                command.Parameters.AddWithValue("@AccessFailedCount", user.AccessFailedCount);
                command.ExecuteNonQuery();
            }
        }
    }
}

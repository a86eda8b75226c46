// Stand-in replacing Microsoft.AspNet.Identity.EntityFramework (not served by any registry here),
// with only the members this app calls: IdentityUser, IdentityDbContext<TUser> (which only names
// a connection string; it is not an Entity Framework DbContext) and UserStore<TUser>, which keeps
// users and their roles in the AspNetUsers, AspNetRoles and AspNetUserRoles tables through
// System.Data.SqlClient with parameterized SQL.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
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

        public IdentityUser(string userName) : this()
        {
            UserName = userName;
        }

        public virtual string Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual bool EmailConfirmed { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual bool PhoneNumberConfirmed { get; set; }
        public virtual bool TwoFactorEnabled { get; set; }
        /// <summary>UTC end of a lockout; null or past when the user is not locked out.</summary>
        public virtual DateTime? LockoutEndDateUtc { get; set; }
        public virtual bool LockoutEnabled { get; set; }
        public virtual int AccessFailedCount { get; set; }
    }

    /// <summary>
    /// Names the database that holds the AspNet* tables: a connection string name from
    /// &lt;connectionStrings&gt; (also written "name=X"), or a connection string itself.
    /// </summary>
    public class IdentityDbContext<TUser> : IDisposable where TUser : IdentityUser
    {
        private readonly string nameOrConnectionString;

        public IdentityDbContext(string nameOrConnectionString)
        {
            if (string.IsNullOrEmpty(nameOrConnectionString))
                throw new ArgumentNullException("nameOrConnectionString");
            this.nameOrConnectionString = nameOrConnectionString;
        }

        /// <summary>Resolved when first used, so a context can be made before configuration is read.</summary>
        internal string ConnectionString
        {
            get
            {
                string name = nameOrConnectionString;
                if (name.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(5).Trim();
                ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
                if (settings != null)
                    return settings.ConnectionString;
                if (name.IndexOf('=') >= 0)
                    return name;
                throw new InvalidOperationException("No connection string named '" + name + "' was found in the configuration.");
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Reads and writes users and role memberships with parameterized SQL.</summary>
    public class UserStore<TUser> : IDisposable where TUser : IdentityUser, new()
    {
        private const string UserColumns =
            "Id, UserName, Email, EmailConfirmed, PasswordHash, SecurityStamp, PhoneNumber, PhoneNumberConfirmed, " +
            "TwoFactorEnabled, LockoutEndDateUtc, LockoutEnabled, AccessFailedCount";

        public UserStore(IdentityDbContext<TUser> context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            Context = context;
        }

        public IdentityDbContext<TUser> Context { get; private set; }

        public void Dispose()
        {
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
            if (value == null)
                return null;
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("SELECT " + UserColumns + " FROM AspNetUsers WHERE " + column + " = @value", connection))
            {
                AddText(command, "@value", value);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadUser(reader) : null;
                }
            }
        }

        internal void Create(TUser user)
        {
            Write(user, "INSERT INTO AspNetUsers (" + UserColumns + ") VALUES (@Id, @UserName, @Email, @EmailConfirmed, " +
                        "@PasswordHash, @SecurityStamp, @PhoneNumber, @PhoneNumberConfirmed, @TwoFactorEnabled, " +
                        "@LockoutEndDateUtc, @LockoutEnabled, @AccessFailedCount)");
        }

        internal void Update(TUser user)
        {
            Write(user, "UPDATE AspNetUsers SET UserName = @UserName, Email = @Email, EmailConfirmed = @EmailConfirmed, " +
                        "PasswordHash = @PasswordHash, SecurityStamp = @SecurityStamp, PhoneNumber = @PhoneNumber, " +
                        "PhoneNumberConfirmed = @PhoneNumberConfirmed, TwoFactorEnabled = @TwoFactorEnabled, " +
                        "LockoutEndDateUtc = @LockoutEndDateUtc, LockoutEnabled = @LockoutEnabled, " +
                        "AccessFailedCount = @AccessFailedCount WHERE Id = @Id");
        }

        internal bool IsInRole(string userId, string roleName)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "SELECT COUNT(*) FROM AspNetUserRoles INNER JOIN AspNetRoles ON AspNetUserRoles.RoleId = AspNetRoles.Id " +
                "WHERE AspNetUserRoles.UserId = @userId AND AspNetRoles.Name = @roleName", connection))
            {
                AddText(command, "@userId", userId);
                AddText(command, "@roleName", roleName);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        internal List<string> GetRoles(string userId)
        {
            List<string> roles = new List<string>();
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "SELECT AspNetRoles.Name FROM AspNetUserRoles INNER JOIN AspNetRoles ON AspNetUserRoles.RoleId = AspNetRoles.Id " +
                "WHERE AspNetUserRoles.UserId = @userId ORDER BY AspNetRoles.Name", connection))
            {
                AddText(command, "@userId", userId);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        roles.Add(Convert.ToString(reader[0]));
                }
            }
            return roles;
        }

        /// <summary>The Id of the role with this name, or null.</summary>
        internal string FindRoleId(string roleName)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("SELECT Id FROM AspNetRoles WHERE Name = @roleName", connection))
            {
                AddText(command, "@roleName", roleName);
                object id = command.ExecuteScalar();
                return id == null || id is DBNull ? null : Convert.ToString(id);
            }
        }

        internal void AddToRole(string userId, string roleId)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("INSERT INTO AspNetUserRoles (UserId, RoleId) VALUES (@userId, @roleId)", connection))
            {
                AddText(command, "@userId", userId);
                AddText(command, "@roleId", roleId);
                command.ExecuteNonQuery();
            }
        }

        private SqlConnection Open()
        {
            SqlConnection connection = new SqlConnection(Context.ConnectionString);
            connection.Open();
            return connection;
        }

        private void Write(TUser user, string sql)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                AddText(command, "@Id", user.Id);
                AddText(command, "@UserName", user.UserName);
                AddText(command, "@Email", user.Email);
                Add(command, "@EmailConfirmed", SqlDbType.Bit, user.EmailConfirmed);
                AddText(command, "@PasswordHash", user.PasswordHash);
                AddText(command, "@SecurityStamp", user.SecurityStamp);
                AddText(command, "@PhoneNumber", user.PhoneNumber);
                Add(command, "@PhoneNumberConfirmed", SqlDbType.Bit, user.PhoneNumberConfirmed);
                Add(command, "@TwoFactorEnabled", SqlDbType.Bit, user.TwoFactorEnabled);
                Add(command, "@LockoutEndDateUtc", SqlDbType.DateTime, user.LockoutEndDateUtc);
                Add(command, "@LockoutEnabled", SqlDbType.Bit, user.LockoutEnabled);
                Add(command, "@AccessFailedCount", SqlDbType.Int, user.AccessFailedCount);
                command.ExecuteNonQuery();
            }
        }

        private static void AddText(SqlCommand command, string name, string value)
        {
            Add(command, name, SqlDbType.NVarChar, value);
        }

        private static void Add(SqlCommand command, string name, SqlDbType type, object value)
        {
            SqlParameter parameter = command.Parameters.Add(name, type);
            if (type == SqlDbType.NVarChar)
                parameter.Size = value == null ? 1 : Math.Max(1, ((string)value).Length);
            parameter.Value = value ?? DBNull.Value;
        }

        private static TUser ReadUser(IDataRecord record)
        {
            TUser user = new TUser();
            user.Id = Text(record, "Id");
            user.UserName = Text(record, "UserName");
            user.Email = Text(record, "Email");
            user.EmailConfirmed = Flag(record, "EmailConfirmed");
            user.PasswordHash = Text(record, "PasswordHash");
            user.SecurityStamp = Text(record, "SecurityStamp");
            user.PhoneNumber = Text(record, "PhoneNumber");
            user.PhoneNumberConfirmed = Flag(record, "PhoneNumberConfirmed");
            user.TwoFactorEnabled = Flag(record, "TwoFactorEnabled");
            object end = record["LockoutEndDateUtc"];
            user.LockoutEndDateUtc = end is DBNull
                ? (DateTime?)null
                : DateTime.SpecifyKind(Convert.ToDateTime(end), DateTimeKind.Utc);
            user.LockoutEnabled = Flag(record, "LockoutEnabled");
            object count = record["AccessFailedCount"];
            user.AccessFailedCount = count is DBNull ? 0 : Convert.ToInt32(count);
            return user;
        }

        private static string Text(IDataRecord record, string column)
        {
            object value = record[column];
            return value is DBNull ? null : Convert.ToString(value);
        }

        private static bool Flag(IDataRecord record, string column)
        {
            object value = record[column];
            if (value is DBNull)
                return false;
            if (value is bool)
                return (bool)value;
            string text = value as string;
            if (text != null)
                return text.Trim() == "1" || string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToInt64(value) != 0;
        }
    }
}

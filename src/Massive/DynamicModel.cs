/*
 * A small data-access base bound to one table. Each call opens its own connection from a named
 * connection string, builds a command with positional parameters, runs it, and closes the
 * connection before returning. Query copies every row into a list first, so its results stay
 * usable after the connection is gone. Insert, Update and Delete build their SQL from TableName,
 * PrimaryKeyField and the property names of a plain object, then hand that SQL to Scalar or
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;

namespace ThreeDLabManager.Massive
{
    /// <summary>
    /// Table-bound data access base class. Arguments are bound in order as @0, @1, ...;
    /// query rows come back as dynamic objects whose members are the column names.
    /// </summary>
    public class DynamicModel : DynamicObject
    {
        private readonly DbProviderFactory _factory;
        private readonly string _connectionString;

        public string TableName { get; private set; }
        public string PrimaryKeyField { get; private set; }
        public string DescriptorField { get; private set; }

        public DynamicModel(string connectionStringName, string tableName = "", string primaryKeyField = "", string descriptorField = "")
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionStringName];
            // When the connection string entry names no provider, SQL Server's client provider is
            // used.
            string providerName = string.IsNullOrEmpty(settings.ProviderName) ? "System.Data.SqlClient" : settings.ProviderName;
            _factory = DbProviderFactories.GetFactory(providerName);
            _connectionString = settings.ConnectionString;
            TableName = tableName;
            // The key column defaults to ID; Update and Delete use it in their WHERE clauses.
            PrimaryKeyField = string.IsNullOrEmpty(primaryKeyField) ? "ID" : primaryKeyField;
            DescriptorField = descriptorField;
        }

        private DbConnection OpenConnection()
        {
            DbConnection conn = _factory.CreateConnection();
            conn.ConnectionString = _connectionString;
            conn.Open();
            return conn;
        }

        private DbCommand CreateCommand(DbConnection conn, string sql, object[] args)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "@" + i;
                // A null argument is sent as DBNull, so every parameter has a value; args {5,
                // null} give @0 = 5 and @1 = NULL.
                p.Value = args[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public virtual IEnumerable<dynamic> Query(string sql, params object[] args)
        {
            var rows = new List<dynamic>();
            using (DbConnection conn = OpenConnection())
            using (DbCommand cmd = CreateCommand(conn, sql, args))
            using (DbDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    // Each row becomes an ExpandoObject filled through its dictionary interface,
                    // so columns known only at run time become members; a SQL NULL column becomes
                    // a null member.
                    IDictionary<string, object> row = new ExpandoObject();
                    for (int i = 0; i < rdr.FieldCount; i++)
                        row[rdr.GetName(i)] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public virtual object Scalar(string sql, params object[] args)
        {
            using (DbConnection conn = OpenConnection())
            using (DbCommand cmd = CreateCommand(conn, sql, args))
            {
                object result = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row comes back and DBNull when the first column
                // is NULL; both reach the caller as null.
                return result == DBNull.Value ? null : result;
            }
        }

        public virtual int Execute(string sql, params object[] args)
        {
            using (DbConnection conn = OpenConnection())
            using (DbCommand cmd = CreateCommand(conn, sql, args))
                return cmd.ExecuteNonQuery();
        }

        private static IDictionary<string, object> ToDictionary(object o)
        {
            // The keys are the object's public property names. Keys and Values of the resulting
            // dictionary enumerate in the same order, which keeps each column paired with its @i
            // parameter in Insert and Update.
            return o.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(o, null));
        }

        /// <summary>
        /// Inserts the object's properties as columns and returns the new key.
        /// </summary>
        public virtual object Insert(object o)
        {
            var values = ToDictionary(o);
            // For new { Name = "x", Hours = 3 } and table Labs, this builds "INSERT INTO Labs
            // (Name, Hours) VALUES (@0, @1); SELECT SCOPE_IDENTITY()" with args ["x", 3]. The new
            // identity value comes back through Scalar. SCOPE_IDENTITY is SQL Server syntax.
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2}); SELECT SCOPE_IDENTITY()", TableName,
                string.Join(", ", values.Keys), string.Join(", ", values.Keys.Select((k, i) => "@" + i)));
            return Scalar(sql, values.Values.ToArray());
        }

        public virtual int Update(object o, object key)
        {
            var values = ToDictionary(o);
            // The key is bound last, so its index equals values.Count. For new { Name = "x", Hours
            // = 3 } and key 7, this gives "UPDATE T SET Name = @0, Hours = @1 WHERE ID = @2" with
            // args ["x", 3, 7].
            string sql = string.Format("UPDATE {0} SET {1} WHERE {2} = @{3}", TableName,
                string.Join(", ", values.Keys.Select((k, i) => k + " = @" + i)), PrimaryKeyField, values.Count);
            return Execute(sql, values.Values.Concat(new[] { key }).ToArray());
        }

        public virtual int Delete(object key)
        {
            // Returns the count of deleted rows, which is 0 when no row has this key.
            return Execute(string.Format("DELETE FROM {0} WHERE {1} = @0", TableName, PrimaryKeyField), key);
        }
    }
}

using System;
using System.Web;
using log4net;
using System.Reflection;
using System.Configuration;
using System.Data.SqlClient;

namespace ThreeDLabManager.AppCode
{
    /// <summary>
    /// Group model over resourceGroups; the static helpers use raw ADO.NET instead of the base
    /// model's calls.
    /// </summary>
    public class resourceGroupsDB : Massive.DynamicModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;
        
        public int resourceGroupsKeyId { get; set; }
        public string resourceGroupName { get; set; }

        public resourceGroupsDB()
            : base("MainConnectionString", "resourceGroups", "resourceGroupsKeyId")
        {
        }


        /// <summary>
        /// Returns the catalog id of one site equipment row, or -1 when no row matches or the stored
        /// value does not parse as an integer.
        /// </summary>
        internal static int GetCatalogIdByEquipmentId(int equipmentKeyId)
        {
            int catId = -1;
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("SELECT equipmentCatalogKeyId FROM siteEquipment WHERE siteEquipmentKeyId = @equipmentKeyId", conn);
            cmd.Parameters.AddWithValue("@equipmentKeyId", equipmentKeyId);

            using (conn)
            {
                conn.Open();
                // ExecuteScalar gives null when no row matches, which Convert.ToString turns into
                // "", so the call falls back to -1.
                if (!int.TryParse(Convert.ToString(cmd.ExecuteScalar()), out catId))
                {
                    catId = -1;
                }
            }

            return catId;
        }

        /// <summary>
        /// Without a connectionString the class's own MainConnectionString is used.
        /// </summary>
        internal static resourceGroupsDB GetByKeyId(int groupId, string connectionString = null)
        {
            resourceGroupsDB grp = new resourceGroupsDB();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            conn = new SqlConnection(connectionString ?? resourceGroupsDB.connectionString);
            cmd = new SqlCommand("SELECT resourceGroupName FROM dbo.resourceGroups WHERE resourceGroupsKeyId = @resourceGroupsKeyId", conn);
            cmd.Parameters.AddWithValue("@resourceGroupsKeyId", groupId);


            try
            {
                conn.Open();
                SqlDataReader rdr = cmd.ExecuteReader();
                // With no matching row the returned group keeps key 0 and a null name, and callers
                // cannot tell that from a read error.
                if (rdr.Read())
                {
                    grp.resourceGroupsKeyId = groupId;
                    grp.resourceGroupName = rdr.GetString(0);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get an empty group in place of an
                // exception.
                log.Fatal("SQL read error " , ex);
            }
            finally
            {
                conn.Close();
            }

            return grp;
        }

        /// <summary>
        /// Returns the new key, or -1 when any step throws. Without a connectionString the class's
        /// own MainConnectionString is used.
        /// </summary>
        internal static int InsertIntoResourceGroupsDB(resourceGroupsDB grp, string connectionString = null)
        {
            int kid = -1;

            SqlConnection conn = null;
            SqlCommand cmd = null;

            conn = new SqlConnection(connectionString ?? resourceGroupsDB.connectionString);
            cmd = new SqlCommand("INSERT INTO dbo.resourceGroups (resourceGroupName) VALUES (@resourceGroupName); SELECT SCOPE_IDENTITY()", conn);
            // This parameter is not referenced by the INSERT text; the key comes from the table.
            cmd.Parameters.AddWithValue("@resourceGroupsKeyId", grp.resourceGroupsKeyId);            
            cmd.Parameters.AddWithValue("@resourceGroupName", grp.resourceGroupName);

            try
            {
                conn.Open();
                // The batch returns the new row's key from SCOPE_IDENTITY().
                object newKey = cmd.ExecuteScalar();
                int.TryParse(newKey.ToString(), out kid);
            }
            catch (Exception ex)
            {
                log.Fatal("SQL write error ", ex);
            }
            finally
            {
                conn.Close();
            }

            return kid;
        }


    }
}

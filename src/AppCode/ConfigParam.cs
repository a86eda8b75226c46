/*
 * Looks up one configuration value in the config_params table by its code, opening a new
 * connection from MainConnectionString on each call.
 */
using System.Web;
using System.Reflection;
using System.Data.SqlClient;
using System.Configuration;
using log4net;

namespace ThreeDLabManager.AppCode
{
    public class ConfigParam
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        /// <summary>
        /// Returns null when no row matches. If several rows share the code, each read overwrites
        /// the one before, so the last row's value wins.
        /// </summary>
        public static string Get(string paramCode)
        {
            string returnVal = null;
            string sql = "SELECT param_val FROM config_params WHERE param_code = @param_code";

            using (SqlConnection sqlConn = new SqlConnection(connectionString))
            using (SqlCommand sqlCmd = new SqlCommand(sql, sqlConn))
            {
                // The code is passed as a parameter and is not spliced into the SQL text.
                sqlCmd.Parameters.AddWithValue("@param_code", paramCode);
                sqlConn.Open();
                SqlDataReader reader = sqlCmd.ExecuteReader();
                while (reader.Read())
                {
                    returnVal = reader["param_val"].ToString();
                }
                return returnVal;
            }
        }
    }
}

/*
 * Runs an SQL statement given as text and returns the first column of its first row as a string.
 */
using System.Reflection;
using System.Data.SqlClient;
using System.Configuration;
using log4net;

namespace ThreeDLabManager.AppCode
{
    public class Utility
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        public static string GetScalarString(string sql)
        {
            string returnVal = "";

            using (SqlConnection sqlConn = new SqlConnection(connectionString))
            using (SqlCommand sqlCmd = new SqlCommand(sql, sqlConn))
            {
                sqlConn.Open();
                // The 'as' cast gives null, not the empty default, when the result is DBNull,
                // absent or not a string.
                returnVal = sqlCmd.ExecuteScalar() as string;
            }
            return returnVal;
        }
    }
}

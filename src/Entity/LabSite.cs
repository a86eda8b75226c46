/*
 * Holds one lab site row and moves it to and from the site table. AddSite checks the name. It then
 * either derives the next four-digit key from the current maximum or checks that a supplied key is
 * unused. Finally it inserts the row and reports the outcome as an integer code. GetByKeyID reads
 * one row back and turns missing optional columns into empty strings.
 */
using System;
using System.Reflection;
using System.Web;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using log4net;
using ThreeDLabManager.AppCode;

namespace ThreeDLabManager.Entity
{
    public class LabSite
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        public string SiteKeyId { get; set; }

        public string SiteName { get; set; }

        public string ShortSiteName { get; set; }

        public string SiteAddress { get; set; }

        public string SiteCity { get; set; }

        public string SiteStateProv { get; set; }

        public string SitePostalCode { get; set; }

        public string SiteContact { get; set; }

        public string SiteContactEmail { get; set; }

        public string SiteContactTelephone { get; set; }        

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Instance form that inserts this object through the static AddSite.
        /// </summary>
        internal int AddSite()
        {
            return AddSite(this);
        }

        /// <summary>
        /// Returns -2 for a missing name, -3 when no key can be derived and -1 when the supplied
        /// key already exists. Otherwise it returns the insert's row count, which is 1 on success.
        /// When no key is supplied, the generated key is written back into newSite.SiteKeyId.
        /// </summary>
        internal static int AddSite(LabSite newSite)
        {
            int retVal = -10;

            if (string.IsNullOrEmpty(newSite.SiteName))
            {
                return -2;
            }

            if (string.IsNullOrEmpty(newSite.SiteKeyId))
            {
                // On an empty table MAX returns NULL and GetScalarString gives null. The parse
                // then fails and the method returns -3.
                string currKeyString = Utility.GetScalarString("SELECT MAX(siteKeyId) FROM site");
                int currKeyInt;
                if ( int.TryParse(currKeyString, out currKeyInt) )
                {
                    // Pads the next number to four digits by prefixing zeros and keeping the last
                    // four characters. A current maximum of 0041 parses to 41, becomes 42, then
                    // 00042, then 0042.
                    newSite.SiteKeyId = "000" + (++currKeyInt).ToString();
                    newSite.SiteKeyId = newSite.SiteKeyId.Substring(newSite.SiteKeyId.Length - 4, 4);
                }
                else
                {
                    return -3;
                }
            }
            else
            {
                // make sure that codec is unique (it is the code)
                string strCount;
                using (SqlConnection countConn = new SqlConnection(connectionString))
                using (SqlCommand countCmd = new SqlCommand("SELECT COUNT(*) FROM site WHERE siteKeyId = @siteKeyId", countConn))
                {
                    countCmd.Parameters.AddWithValue("@siteKeyId", newSite.SiteKeyId);
                    countConn.Open();
                    strCount = Convert.ToString(countCmd.ExecuteScalar());
                }
                // Any count other than 0 means the key is already taken.
                if (!string.IsNullOrWhiteSpace(strCount) && !strCount.Equals("0"))
                {
                    return -1;
                }
            }
            
            using (SqlConnection sqlConn = new SqlConnection(connectionString))
            {
                sqlConn.Open();

                string sql = "INSERT INTO [site] ([siteKeyId],[siteName],[shortSiteName],[siteAddress],[siteCity],[siteStateProv],[sitePostalCode], ";
                sql +=       "[siteContact],[siteContactEmail],[siteContactTelephone],[lastUpdated]) VALUES (@siteKeyId, @siteName, @shortSiteName, ";
                // lastUpdated is filled by the server's GETDATE(), so the LastUpdated property is
                // not written.
                sql += "@siteAddress, @siteCity, @siteStateProv, @sitePostalCode, @siteContact, @siteContactEmail, @siteContactTelephone, GETDATE())";

                SqlCommand sqlCmd = new SqlCommand(sql, sqlConn);
                sqlCmd.Parameters.AddWithValue("@siteKeyId", newSite.SiteKeyId);
                sqlCmd.Parameters.AddWithValue("@siteName", newSite.SiteName);
                sqlCmd.Parameters.AddWithValue("@shortSiteName", newSite.ShortSiteName);
                // Optional fields that are null are sent as DBNull so that they are stored as SQL
                // NULL.
                sqlCmd.Parameters.AddWithValue("@siteAddress", (object)newSite.SiteAddress ?? DBNull.Value);
                sqlCmd.Parameters.AddWithValue("@siteCity", (object)newSite.SiteCity ?? DBNull.Value);
                sqlCmd.Parameters.AddWithValue("@siteStateProv", (object)newSite.SiteStateProv ?? DBNull.Value);
                sqlCmd.Parameters.AddWithValue("@sitePostalCode", (object)newSite.SitePostalCode ?? DBNull.Value);
                sqlCmd.Parameters.AddWithValue("@siteContact", (object)newSite.SiteContact ?? DBNull.Value);
                sqlCmd.Parameters.AddWithValue("@siteContactEmail", (object)newSite.SiteContactEmail ?? DBNull.Value);
                sqlCmd.Parameters.AddWithValue("@siteContactTelephone", (object)newSite.SiteContactTelephone ?? DBNull.Value);

                retVal = sqlCmd.ExecuteNonQuery();
            }

            return retVal;
        }

        /// <summary>
        /// When no row matches, returns a new LabSite with every property unset. On an SQL error it
        /// logs the error and returns whatever was filled before the failure.
        /// </summary>
        internal static LabSite GetByKeyID(object siteKeyId)
        {
            LabSite retVal = new LabSite();
            SqlConnection sqlConn = new SqlConnection(connectionString);
            // ISNULL turns NULL optional columns into empty strings so that the GetString calls
            // below do not throw on them. siteName and shortSiteName are read without it.
            string sql = @"SELECT siteName, shortSiteName, ISNULL(siteAddress,'') AS siteAddress, ISNULL(siteCity,'') AS siteCity, ISNULL(siteStateProv,'') AS siteStateProv, 
                ISNULL(sitePostalCode,'') AS sitePostalCode, ISNULL(siteContactEmail,'') AS siteContactEmail, ISNULL(siteContact,'') AS siteContact, 
                ISNULL(siteContactTelephone,'') AS siteContactTelephone, ISNULL(lastUpdated,'') AS lastUpdated FROM site WHERE siteKeyId = @siteKeyId";
            SqlCommand sqlCmd = new SqlCommand(sql, sqlConn);
            sqlCmd.Parameters.AddWithValue("@siteKeyId", siteKeyId);

            try
            {
                sqlConn.Open();
                SqlDataReader reader = sqlCmd.ExecuteReader();
                while (reader.Read())
                {
                    retVal.SiteKeyId = siteKeyId.ToString();
                    retVal.SiteName = reader.GetString(0);
                    retVal.ShortSiteName = reader.GetString(1);
                    retVal.SiteAddress = reader.GetString(2);
                    retVal.SiteCity = reader.GetString(3);
                    retVal.SiteStateProv = reader.GetString(4);
                    retVal.SitePostalCode = reader.GetString(5);
                    retVal.SiteContactEmail = reader.GetString(6);
                    retVal.SiteContact = reader.GetString(7);
                    retVal.SiteContactTelephone = reader.GetString(8);
                    // SQL Server converts the '' fallback for lastUpdated to 1900-01-01, so a
                    // missing date reads as that value rather than failing.
                    retVal.LastUpdated = reader.GetDateTime(9);
                }
            }
            catch (Exception ex)
            {
                log.Fatal("SQL error accessing site ", ex);
            }
            finally
            {
                // The connection is closed here rather than by a using block, and only when it
                // reached the Open state.
                if (sqlConn.State.ToString().Equals("Open"))
                {
                    sqlConn.Close();
                }
            }
            return retVal;
        }
    }
}

/*
 * Loads site-scoped name/value settings from the siteInformation table. GetBySiteKeyId runs a
 * parameterized query through the Utility command helpers and hands the reader to BuildCollection,
 * which maps each row with the SafeGet reader extensions. GetValueByValueName fetches a single
 * Value for a site and DescriptionKey through Utility.GetScalarString. Both methods send a null
 * argument as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Reflection;
using System.Configuration;
using log4net;
using System.Data.SqlClient;



namespace ThreeDLabManager.Entity{
    public class SiteInformation
    {
    	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string connectionString
            = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        public int SiteInformationKeyId { get; set; }
        public string DescriptionKey { get; set; }
        public string Value { get; set; }
        public string ApplicationLocationInfo { get; set; }
        public string SiteKeyId { get; set; }
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Returns every row for the site, or an empty list when none match or the read fails. The
        /// list is replaced only after BuildCollection returns, so an error partway through reading
        /// still leaves it empty.
        /// </summary>
        internal static List<SiteInformation> GetBySiteKeyId(string siteId)
        {
            List<SiteInformation> list = new List<SiteInformation>();
            string query = "SELECT siteInformationKeyId, DescriptionKey, Value, siteKeyId, ";
            query += "ApplicationLocationInfo, lastUpdated FROM siteInformation WHERE siteKeyId = @siteKeyId";
            SqlCommand cmd = Utility.GetSqlCommand(query);
            // A null siteId is sent as an empty string, so it matches only rows whose siteKeyId is
            // empty.
            cmd.Parameters.AddWithValue("@siteKeyId", siteId ?? "");
            try
            {
                Utility.OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();

                list = BuildCollection(reader);
            }
            catch (Exception ex)
            {
                log.Error("SQL error " + query, ex);
            }
            finally
            {
                Utility.CloseSqlCommand(cmd);
            }

            return list;
        }


        /// <summary>
        /// Builds a sparse SiteInformation instance
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private static List<SiteInformation> BuildCollection(SqlDataReader reader)
        {
            List<SiteInformation> list = new List<SiteInformation>();
            SiteInformation info;

            while (reader.Read())
            {
                info = new SiteInformation();

                // A NULL key becomes -1, NULL text becomes "" and other text is trimmed, and a
                // NULL lastUpdated becomes default(DateTime).
                info.SiteInformationKeyId = reader.SafeGetInt32("siteInformationKeyId");
                info.Value = reader.SafeGetString("Value");
                // Columns are found by name through GetOrdinal, which falls back to a
                // case-insensitive match, so "applicationLocationInfo" still finds the
                // ApplicationLocationInfo column of the SELECT.
                info.ApplicationLocationInfo = reader.SafeGetString("applicationLocationInfo");
                info.DescriptionKey = reader.SafeGetString("DescriptionKey");
                info.SiteKeyId = reader.SafeGetString("siteKeyId");
                info.LastUpdated = reader.SafeGetDateTime("lastUpdated");

                list.Add(info);
            }

            return list;
        }

        /// <summary>
        /// pull a value based on the siteinformation value, pass
        /// the site key of the user the current user, and the value name.
        /// 
        /// Primarily used to get the QAO application url from a site
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="valName"></param>
        /// <returns></returns>
        internal static string GetValueByValueName(string siteId, string valName)
        {
            string query = "SELECT Value FROM siteInformation WHERE siteKeyId = @siteKeyId"
                            + " AND DescriptionKey = @descriptionKey";
            SqlCommand cmd = Utility.GetSqlCommand(query);
            cmd.Parameters.AddWithValue("@siteKeyId", siteId ?? "");
            cmd.Parameters.AddWithValue("@descriptionKey", valName ?? "");
            // Returns "" when no row matches. If several rows share the site and key,
            // ExecuteScalar takes the first row, and the query does not fix which row that is.
            return Utility.GetScalarString(cmd);
        }
    }
}

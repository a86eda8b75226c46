/*
 * Reads site equipment through plain ADO.NET, apart from the table mapping the base class is built
 * with. GetSiteCatalogIdString builds a parenthesized SQL IN list, like "(0,3,7)", of the catalog
 * ids used by site equipment. GetSiteEquipByGroup reuses that list as a filter to narrow it to one
 * resource group. GetByKeyId fills one instance from a row and logs failures instead of throwing
 * them. All three share the static connection string, which is read from configuration when the
 * class is first used.
 */
using System;
using System.Web;
using log4net;
using System.Reflection;
using System.Configuration;
using System.Data.SqlClient;

namespace ThreeDLabManager.AppCode
{
    public class SiteEquipmentDB : ThreeDLabManager.Massive.DynamicModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This is read once during type initialization, and a missing MainConnectionString entry
        /// makes that initialization fail, which breaks every use of the class.
        /// </summary>
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        public int SiteEquipmentKeyId { get; set; }
        public string EquipmentSerialNumber { get; set; }
        public double HourlyRate { get; set; }
        public string Description { get; set; }
        public int EquipmentCatalogKeyId { get; set; }
        public string Comments { get; set; }
        public string LocalName { get; set; }
        public DateTime LastUpdated { get; set; }
        public bool InActive { get; set; }

        public SiteEquipmentDB()
            : base("MainConnectionString", "siteEquipment", "siteEquipmentKeyId")
        {
        }


        /// <summary>
        /// A groupId of 0 returns the full site list unchanged. For example, if the site list is
        /// "(0,3,7)" and only 7 belongs to group 2, the result is "(0,7)"; a group with no matching
        /// ids gives "(0)".
        /// </summary>
        internal static string GetSiteEquipByGroup(int groupId = 0)
        {
            string catalogIdList = GetSiteCatalogIdString();
            if (groupId != 0 && catalogIdList.Length >= 3)
            {
                // The leading 0 keeps the IN list valid SQL even when the query reads no rows.
                string catIdList = "(0,";
                SqlConnection conn = new SqlConnection(connectionString);
                // catalogIdList is joined straight into the SQL text; it is built only from integers read
                // by GetSiteCatalogIdString.
                string sql = "SELECT [equipmentCatalogKeyId] FROM equipmentCatalog WHERE resourceGroupsKeyId = @groupId AND equipmentCatalogKeyId IN " + catalogIdList;
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@groupId", groupId);

                using (conn)
                {
                    conn.Open();
                    var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        catIdList += (int)rdr["equipmentCatalogKeyId"] + ",";
                    }
                }

                // Drops the comma after the last id, or after the leading 0 when no rows were
                // read.
                if (catIdList.EndsWith(","))
                {
                    catIdList = catIdList.Substring(0, catIdList.Length - 1);
                }
                catIdList += ")";
                catalogIdList = catIdList;
            }

            return catalogIdList;
        }


        /// <summary>
        /// A new instance is returned in every case, and when no row matches or a read throws
        /// before the last assignment, SiteEquipmentKeyId stays 0, which is the only sign of
        /// failure.
        /// </summary>
        internal static SiteEquipmentDB GetByKeyId(int kid)
        {
            SiteEquipmentDB equip = new SiteEquipmentDB();
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand("SELECT [equipmentSerialNumber],[hourlyRate],[description],[equipmentCatalogKeyId],[comments],[localName],[lastUpdated],[inActive] FROM [siteEquipment] WHERE [siteEquipmentKeyId] = @kid", conn);

            cmd.Parameters.AddWithValue("@kid", kid);
            try
            {
                conn.Open();
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    equip.EquipmentSerialNumber = rdr.GetString(0);
                    object rateValue = rdr["hourlyRate"];
                    try
                    {
                        double tempHourlyRate;
                        // hourlyRate is parsed from its text form, so a decimal or string column
                        // also yields a double; for example, 12.50 gives 12.5, using the current
                        // culture. DB NULL has empty text, so it fails the parse, makes GetDouble
                        // throw, and ends at 0.0 via the catch.
                        if (double.TryParse(rateValue.ToString(), out tempHourlyRate))
                        {
                            equip.HourlyRate = tempHourlyRate;
                        }
                        else
                        {
                            equip.HourlyRate = rdr.GetDouble(1);
                        }

                    }
                    catch (Exception)
                    {
                        equip.HourlyRate = 0.0;
                    }

                    // GetString throws on DB NULL, which the outer catch logs, leaving the rest of
                    // the fields at defaults and SiteEquipmentKeyId at 0.
                    equip.Description = rdr.GetString(2);
                    equip.EquipmentCatalogKeyId = rdr.GetInt32(3);
                    equip.Comments = rdr.GetString(4);
                    equip.LocalName = rdr.GetString(5);
                    equip.LastUpdated = rdr.GetDateTime(6);
                    equip.InActive = rdr.GetBoolean(7);
                    equip.SiteEquipmentKeyId  = kid;
                }
            }
            catch (Exception ex)
            {
                log.Fatal("SQL read error ", ex);
            }
            finally
            {
                conn.Close();
            }

            return equip;
        }

        /// <summary>
        /// Reads each distinct catalog id in siteEquipment; ids 3 and 7 give "(0,3,7)", and no rows
        /// gives "(0)".
        /// </summary>
        internal static string GetSiteCatalogIdString()
        {
            string catIdList = "(0,";
            SqlConnection conn = new SqlConnection(connectionString);
            string sql = "SELECT equipmentCatalogKeyId FROM siteEquipment GROUP BY equipmentCatalogKeyId";
            SqlCommand cmd = new SqlCommand(sql, conn);

            using (conn)
            {
                conn.Open();
                var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    catIdList += (int)rdr["equipmentCatalogKeyId"] +",";
                }
            }

            if (catIdList.EndsWith(","))
            {
                catIdList = catIdList.Substring(0, catIdList.Length - 1);
            }
            catIdList += ")";
            return catIdList;
        }

    }
}

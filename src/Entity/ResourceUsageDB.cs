/*
 * Loads and stores the actual-usage record tied to a reservation event in the resourceUsage table.
 * Lookups go from event id to usage key through GetKeyIdFromEventId, then to a full row through
 * GetByKeyId. Save chooses Update or Insert by whether a key is set or can be found for the event.
 * Unset dates are written as NULL and comments go in as a parameter. Failures are logged and
 * reported as negative return codes instead of exceptions.
 */
using log4net;
using System;
using System.Configuration;
using System.Reflection;
using System.Data.SqlClient;

namespace ThreeDLabManager.Entity
{
    public class ResourceUsageDB
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        public int ResourceUsageKeyId { get; set; }

        public int EventKeyId { get; set; }

        /// <summary>
        /// A default zero-tick value means unset and is written as NULL.
        /// </summary>
        public DateTime UsageStart { get; set; }

        public DateTime UsageEnd { get; set; }

        public string Comments { get; set; }

        public bool CommentsReviewed { get; set; }

        public bool MaintenanceRequested { get; set; }

        public DateTime LastUpdated { get; set; }

        internal int Save()
        {
            return ResourceUsageDB.Save(this);
        }

        /// <summary>
        /// Returns the row key, or a negative code on failure. A key that is already set means
        /// update. Otherwise the event is checked for an existing row, so that row is updated
        /// rather than duplicated. Example: a blank entity from GetByEventId has key 0, the lookup
        /// returns -4, so Insert runs.
        /// </summary>
        internal static int Save(ResourceUsageDB ru)
        {
            int kid = -1;
            if (ru.ResourceUsageKeyId > 0)
            {
                return ru.Update();
            }
            else
            {
                kid = ResourceUsageDB.GetKeyIdFromEventId(ru.EventKeyId);
                if (kid > 0)
                {
                    ru.ResourceUsageKeyId = kid;
                    return ru.Update();
                } 
                else 
                {
                    return ru.Insert();
                }
            }
        }

        private int Update()
        {
            int rtnVal = -2;
            string usageStartSql = DbFormatDate(UsageStart);
            string usageEndSql = DbFormatDate(UsageEnd);
            // Every column is rewritten, including CommentsReviewed and MaintenanceRequested. The
            // entity must be loaded first, or those flags are reset to false.
            string sql = "UPDATE resourceUsage SET event_id = " + EventKeyId + ", usageStart = " + usageStartSql;
            sql += ", usageEnd = " + usageEndSql + ", comments = @comments, commentsReviewed = " + (CommentsReviewed ? 1 : 0);
            sql += ", maintenanceRequested = " + (MaintenanceRequested ? 1 : 0) + ", lastUpdated = GETDATE() WHERE resourceUsageKeyId = " + ResourceUsageKeyId;
            SqlCommand cmd = Utility.GetSqlCommand(sql);
            try
            {
                cmd.Parameters.AddWithValue("@comments", Comments ?? "");
                Utility.OpenSqlCommand(cmd);
                cmd.ExecuteNonQuery();
                Utility.CloseSqlCommand(cmd);
                rtnVal = ResourceUsageKeyId;
            }
            catch (Exception ex)
            {
                log.Error("UPDATE error " + sql, ex);
            }
            finally
            {
                // Closing in finally releases the connection when the command throws. The result
                // then stays -2.
                Utility.CloseSqlCommand(cmd);
            }
            return rtnVal;
        }

        private int Insert()
        {
            int rtnVal = -2;
            string usageStartSql = DbFormatDate(UsageStart);
            string usageEndSql = DbFormatDate(UsageEnd);
            string sql = "INSERT INTO resourceUsage (event_id, usageStart, usageEnd, comments, commentsReviewed, maintenanceRequested, lastUpdated) ";
            sql += " VALUES (" + EventKeyId + ", " + usageStartSql + ", " + usageEndSql + ", @comments, " + (CommentsReviewed?1:0);
            sql += ", " + (MaintenanceRequested?1:0) + ", GETDATE())";
            SqlCommand cmd = Utility.GetSqlCommand(sql);
            try
            {
                cmd.Parameters.AddWithValue("@comments", Comments ?? "");
                Utility.OpenSqlCommand(cmd);
                cmd.ExecuteNonQuery();
                Utility.CloseSqlCommand(cmd);
                // The new key is read back by event id. If an event has several rows, the first
                // one returned wins.
                rtnVal = ResourceUsageDB.GetKeyIdFromEventId(EventKeyId); 
            }
            catch (Exception ex)
            {
                log.Error("INSERT error " + sql, ex);
            }
            finally
            {
                Utility.CloseSqlCommand(cmd);
            }
            return rtnVal;
        }

        /// <summary>
        /// Any value under 10 ticks, including default(DateTime), becomes NULL. Other values keep
        /// only hours and minutes in yyyy-MM-dd HH:mm form, so 14:30:45 is written as 14:30 and the
        /// seconds are dropped.
        /// </summary>
        private string DbFormatDate(DateTime dt)
        {
            string rtnVal = "";
            if (dt.Ticks < 10)
            {
                rtnVal = "NULL";
            }
            else
            {
                rtnVal = "'" + dt.ToString("yyyy-MM-dd HH:mm") + "'";
            }
            return rtnVal;
        }

        /// <summary>
        /// Returns the key, -4 when no row exists or the value is not an integer, and -3 when the
        /// query throws.
        /// </summary>
        private static int GetKeyIdFromEventId(int eventKeyId)
        {
            int rtnVal = -3;
            string sql = "SELECT resourceUsageKeyId FROM resourceUsage WHERE event_id = " + eventKeyId;
            try
            {
                object scalar = Utility.ExecuteScalar(sql);
                if (scalar == null || !(Int32.TryParse(scalar.ToString(), out rtnVal))) return -4;
            }
            catch (Exception ex)
            {
                log.Error("SELECT error " + sql, ex);
            }

            return rtnVal;
        }
        internal static ResourceUsageDB GetByEventId(int eventKeyId)
        {
            // A missing row passes -3 or -4 to GetByKeyId, which finds nothing and returns a blank
            // entity rather than null.
            return GetByKeyId(GetKeyIdFromEventId(eventKeyId));
        }

        /// <summary>
        /// Never returns null. With no match or an error, the result has default values and key 0,
        /// which Save treats as new.
        /// </summary>
        internal static ResourceUsageDB GetByKeyId(int kid)
        {
            ResourceUsageDB ru = new ResourceUsageDB();
            string sql = "SELECT * FROM resourceUsage WHERE resourceUsageKeyId = " + kid.ToString();
            SqlCommand cmd = Utility.GetSqlCommand(sql);
            try
            {
                Utility.OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    ru.ResourceUsageKeyId = reader.SafeGetInt32("resourceUsageKeyId", -1);
                    ru.EventKeyId = reader.SafeGetInt32("event_id", -1);
                    ru.UsageStart = reader.SafeGetDateTime("usageStart", new DateTime());
                    ru.UsageEnd = reader.SafeGetDateTime("usageEnd", new DateTime());
                    ru.Comments = reader.SafeGetString("comments", "");
                    ru.CommentsReviewed = reader.SafeGetBool("commentsReviewed", false);
                    ru.MaintenanceRequested = reader.SafeGetBool("maintenanceRequested", false); 
                    ru.LastUpdated = reader.SafeGetDateTime("lastUpdated", new DateTime());
                }
            }
            catch (Exception ex)
            {
                log.Error("SQL Error " + sql, ex);
            }
            finally
            {
                Utility.CloseSqlCommand(cmd);
            }

            return ru;
        }
    }
}

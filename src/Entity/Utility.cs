using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Configuration;
using log4net;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;



namespace ThreeDLabManager.Entity{
    /// <summary>
    /// Shared SQL helpers. Each command gets its own connection built from MainConnectionString.
    /// </summary>
    public class Utility
    {
    	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    	private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;



        public static int ExecuteNonQuery(string query)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand(query, conn);

            // Returns the number of rows affected, -1 as the starting value, or -2 after an error.
            int retVal = -1;

            try
            {
                conn.Open();
                retVal = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                retVal = -2;
                log.Error("SQL Error", ex);
            }

            if (cmd.Connection.State.ToString() == "Open")
            {
                cmd.Connection.Close();
            }

            return retVal;
        } 

    	public static object ExecuteScalar(string query)
    	{
			SqlConnection conn = new SqlConnection(connectionString);
			SqlCommand cmd = new SqlCommand(query, conn);

			// Returns null when the query yields no rows and 0 after an error. Callers that check
			// only for null treat an error as a value.
			object retVal = 0;

			try
			{
				conn.Open();
				retVal = cmd.ExecuteScalar();
			}
			catch (Exception ex)
			{
                log.Error("SQL Error", ex);
			}

			if (cmd.Connection.State.ToString() == "Open")
			{
				cmd.Connection.Close();
			}

			return retVal;
    	} 

        /// <summary>
        /// runs a prepared, parameterized command and returns its single value
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        internal static object ExecuteScalar(SqlCommand cmd)
        {
            object retVal = 0;

            try
            {
                OpenSqlCommand(cmd);
                retVal = cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                log.Error("SQL Error", ex);
            }
            finally
            {
                CloseSqlCommand(cmd);
            }

            return retVal;
        }

        internal static SqlCommand GetSqlCommand(string query)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            return new SqlCommand(query, conn);
        }

        internal static void OpenSqlCommand(SqlCommand cmd)
        {
            // Opening only when not already open lets a command be passed through these helpers
            // more than once.
            if (cmd.Connection.State.ToString() != "Open")
            {
                cmd.Connection.Open();
            }
        }

        internal static void CloseSqlCommand(SqlCommand cmd)
        {
            if (cmd.Connection.State.ToString() == "Open")
            {
                cmd.Connection.Close();
            }
        }

        /// <summary>
        /// takes a passed table name as a string and generates a CSV with the format of the table
        /// and the data of the table. If the name is bad or the table cannot be read the method
        /// returns an empty string. This is used to generate CSV files in .NET
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal static string FormatTableToCsv(string tableName)
        {
            char LF = '\n'; //will be used to sepearte the lines with chomp 
            char CR = '\r'; //this is a new line character for excel files
            string myCsvString = "";

            // Only word characters, dots and brackets are allowed, so names like dbo.[Lab] pass
            // and anything with spaces or quotes returns "".
            if (tableName == null || !Regex.IsMatch(tableName, @"^[\w\.\[\]]+$"))
            {
                log.Error("Invalid table name for CSV export");
                return myCsvString;
            }

            string query = "SELECT * FROM " + tableName;
            SqlCommand cmd = Utility.GetSqlCommand(query);

            cmd.CommandType = CommandType.Text;

            SqlDataReader sqlDataReader = null;

            try
            {
                cmd.Connection.Open();

                sqlDataReader = cmd.ExecuteReader();
                DataTable schema = sqlDataReader.GetSchemaTable();

                //chopping the last character off included CR and LF
                foreach (DataRow myField in schema.AsEnumerable())
                {
                    // The first item of each schema row is the column name.
                    myCsvString += myField.ItemArray[0] + ",";
                }
                // Removes the trailing "," and ends the line with CR LF.
                myCsvString = myCsvString.Substring(0,myCsvString.Length - 1) + CR + LF;

                while (sqlDataReader.Read())
                {
                    for (int i = 0; i < sqlDataReader.VisibleFieldCount; i++)
                    {
                        // Each value is written as its ToString form in double quotes, with its own
                        // double quotes doubled, so commas, quotes and line breaks stay in the value.
                        myCsvString += "\"" + sqlDataReader.GetValue(i).ToString().Replace("\"", "\"\"") + "\",";
                    }
                    myCsvString = myCsvString.Substring(0, myCsvString.Length - 1) + CR + LF;
                }
            }
            catch (Exception ex)
            {
                // An error during reading leaves the rows built so far in the returned string.
                log.Error("SQL Data Reader Error", ex);
            }
            finally
            {
                Utility.CloseSqlCommand(cmd);
            }

            return myCsvString;
        }

        #region Time Math
        /// <summary>
        /// The goal of this method is, given a time, and a hint as to what day is intended, 
        /// returns a time with that date, 
        /// 
        /// The assumption is that if the students enter records during an afternoon time slot,
        /// but logout of one just after midnight, the system will be able to assume the date 
        /// is the same. 
        /// 
        /// 
        /// </summary>
        /// <param name="timeToParse">the time string from the database</param>
        /// <param name="dateTimeHint">the time string to get the date from </param>
        /// <returns></returns>
        internal static DateTime ParseTimeWithHint(string timeToParse, string dateTimeHint)
        {
            // Null or empty input returns new DateTime().
            if (timeToParse == null || string.IsNullOrEmpty(timeToParse))
            {
                return new DateTime();
            }

            char[] timeSeperators = new char[] { ':', '.' };
            char[] dateSeparators = new char[] { '/', '-' };
            string[] timeParts;
            DateTime hintTime;
            // A hint that does not parse leaves hintTime at 1/1/0001.
            DateTime.TryParse(dateTimeHint, out hintTime);
            
            


            //identifing the needed blocks time *and time block block
            string[] dateElements = hintTime.ToString("M/d/yyyy", CultureInfo.InvariantCulture).Split(dateSeparators);
            int hintYear;
            Int32.TryParse(dateElements[2], out hintYear);
            int hintMonth;
            Int32.TryParse(dateElements[0], out hintMonth);
            int hintDay;
            Int32.TryParse(dateElements[1], out hintDay);

            timeParts = timeToParse.Split(timeSeperators);

            //this part was added because MSAccess tends to add the current date infront of what we want
            if (timeParts[0].Contains(" "))
            {
                // Keeps the text from the space onward; the leading space is accepted by
                // Int32.TryParse.
                timeParts[0] = timeParts[0].Substring(timeParts[0].IndexOf(" "));
            }

            int hours;
            Int32.TryParse(timeParts[0], out hours);


            // AM/PM comes from the hint, not from the time string. "3:15" with hint "2/3/2012 4:08
            // PM" gives 15:15 on 2/3/2012, and 12 stays 12.
            if(hintTime.ToString("tt", CultureInfo.InvariantCulture).Contains("P"))
            {
                hours += 12;
                hours = hours == 24 ? 12 : hours;
            }

            int minutes;
            Int32.TryParse(timeParts[1], out minutes);

            
            return new DateTime(hintYear, hintMonth, hintDay, hours, minutes, 0);
        }

        #endregion

        internal static int GetRoleValueFromRoleName(string roleName)
        {
            int roleValue = 0;
            string query = "SELECT RoleValue FROM AspNetRoles WHERE Name = @name;";
            SqlCommand cmd = GetSqlCommand(query);
            cmd.Parameters.AddWithValue("@name", roleName ?? "");
            object rslt = ExecuteScalar(cmd);
            if (rslt != null)
            {
                int.TryParse(rslt.ToString(),out roleValue);
            }

            return roleValue;
        }

        /// <summary>
        /// Pass in a query that selects one column, and returns them all in single quotes
        /// comma separated for use in IN() of a query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static string GetSqlList(string query)
        {
            string list = "";
            SqlCommand cmd = GetSqlCommand(query);
            try {
                OpenSqlCommand(cmd);
                SqlDataReader reader = cmd.ExecuteReader();
                list = BuildCommaSeparatedString(reader);
            }
            catch (Exception ex)
            {
                log.Error("Error getting sql list ", ex);
            }
            finally
            {
                CloseSqlCommand(cmd);
            }

            return list;
        }

        /// <summary>
        /// builds a comma separated string from the the first column in a passed query
        /// with single quotes
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static string BuildCommaSeparatedString(SqlDataReader reader)
        {
            string returnStr = "";

            while (reader.Read())
            {
                // Each value is trimmed, its single quotes doubled, and wrapped in single quotes,
                // e.g. 'A', 'O''Brien'.
                returnStr += "'" + reader.SafeGetString(0).Replace("'", "''") + "', ";
            }
            
            //trim ", " off the end
            returnStr = returnStr.Length > 1 ? returnStr.Remove(returnStr.Length - 2) : "";
            
            return returnStr;
        }


        /// <summary>
        /// for building sql statemends. This one allows passthroughs of datetime strings
        /// which at any time could be NULL. If the DateTime passed is blank, or not set
        /// passes back 'NULL' so that the sql code processes as expected.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        internal static string GetSqlNullableDateTimeString(DateTime date)
        {
            // An unset DateTime (0 ticks) becomes NULL. The fixed format does not depend on the
            // current culture.
            if (date.Ticks > 0)
            {
                //full string example...using English time format here
                //GETDATE() format:
                //2/3/2012 4:08:31 PM
                //http://msdn.microsoft.com/en-us/library/ms180878.aspx
                return "'" + date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            }
            else
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Use this for building sql strings, allows for the instance where you have an int
        /// that is nullable, otherwise you'd have to include 'if' checks.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        internal static string GetSqlNullableIntString(long i)
        {
            // Negative values mean NULL; 0 is written as a real value.
            if (i >= 0)
            {
                return i.ToString();
            }
            else
            {
                return "NULL";
            }
        }

        /// <summary>
        /// gets a string from a single value query, returns empty string if nothing found
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        internal static string GetScalarString(string query)
        {
            // After an error, ExecuteScalar returns 0, so this gives "0", not "".
            object val =  ExecuteScalar(query);
            if (val != null)
            {
                return val.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// gets a string from a single value parameterized command, returns empty string if nothing found
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        internal static string GetScalarString(SqlCommand cmd)
        {
            object val = ExecuteScalar(cmd);
            if (val != null)
            {
                return val.ToString();
            }
            else
            {
                return "";
            }
        }
    }
}

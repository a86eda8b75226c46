using System;
using System.Data;
using System.Data.SqlClient;
using log4net;
using System.Configuration;
using System.Reflection;

namespace ThreeDLabManager.Entity
{
    /// <summary>
    /// Readers that return a default instead of throwing when a column is DBNull. The by-name
    /// overloads resolve the ordinal and call the index versions.
    /// </summary>
    public static class SqlDataReaderExtensions
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        /// <summary>
        /// Int32 overload
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnIndex"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int SafeGetInt32(this System.Data.Common.DbDataReader reader, int columnIndex, int defaultValue = -1)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                // Parsing the text form lets any numeric column type convert. A fraction is
                // dropped, so "3.5" returns 3; text that is not a number leaves the default.
                decimal value;
                if (Decimal.TryParse(reader.GetValue(columnIndex).ToString(), out value))
                {
                    defaultValue = (int)value;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Int32 overload
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int SafeGetInt32(this System.Data.Common.DbDataReader reader, string columnName, int defaultValue = -1)
        {
            int columnIndex = reader.GetOrdinal(columnName);
            return SafeGetInt32(reader, columnIndex, defaultValue);
        }

        /// <summary>
        /// this method is an extension method for DbDataReader
        /// By providing a second parameter in addition to index number this method
        /// determines if the value being returned to DbDataReader is of type null
        /// so that the default value can be provided. C# does not allow the use of a return value
        /// of type null for a variable with its scope declared of any other type. This is default
        /// in single parameter version of the DbDataReader method
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnIndex">index value of the column requested</param>
        /// <param name="defaultValue">value to return if the value returned is null by default it will be "" empty string</param>
        /// <returns></returns>
        public static string SafeGetString(this System.Data.Common.DbDataReader reader, int columnIndex, string defaultValue = "", bool trimResult = true)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                // Non-string columns come back in their ToString form. Trimming removes the
                // padding of fixed-width char columns.
                string retVal = reader.GetValue(columnIndex).ToString();
                if (trimResult)
                {
                    retVal = retVal.Trim();
                }
                return retVal;
            }
            else
            {
                return defaultValue;
            }
        }


        /// <summary>
        /// Gets columnIndex number from provided DbDataReader and provided column name. If value return by reader is null
        /// returns a default value which by default is set to ""
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName">name of the column being requested</param>
        /// <param name="defaultValue">value to return if the value returned is null; by default it will be "" empty string</param>
        /// <returns></returns>
        public static string SafeGetString(this System.Data.Common.DbDataReader reader, string columnName, string defaultValue = "")
        {
            int ordinal = reader.GetOrdinal(columnName);
            // The named overload always trims.
            return SafeGetString(reader, ordinal, defaultValue);
        }
        
        /// <summary>
        /// Runs the SafeGetDateTime against the DbDataReader by providing DbDataReader,
        /// column index number, optional - default value to be returned; by default it is (0 ticks).
        /// 
        /// This method returns a default date value if the date is null or cannot be read.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnIndex">index number for the date being requested</param>
        /// <param name="defaultValue">value to return if date being returned is null or 0 ticks</param>
        /// <returns></returns>
        public static DateTime SafeGetDateTime(this System.Data.Common.DbDataReader reader, int columnIndex,
                                               DateTime defaultValue = default(DateTime))
        {
            if (!reader.IsDBNull(columnIndex))
            {
                try
                {
                    //format coming back from sqlserver
                    //3/1/2012 5:44:00 PM
                    object val = reader.GetValue(columnIndex);

                    // A datetime column comes back as a DateTime, which is returned as it is.
                    if (val is DateTime)
                    {
                        return (DateTime)val;
                    }

                    // Other values are expected in the "M/d/yyyy h:mm:ss tt" text form, e.g.
                    // "3/1/2012 5:44:00 PM" gives 17:44:00. If a part is missing, indexing throws
                    // and the catch returns the default.
                    var dateTimeParts = val.ToString().Split(' ');
                    var dateData = dateTimeParts[0].Split('/'); //yyyy 0-month 1-day

                    // Code to get the time
                    int hours = 0;
                    int minutes = 0;
                    int seconds = 0;
                    if (dateTimeParts[1] != null)
                    {
                        var time = dateTimeParts[1].Split(':');
                        if (int.TryParse(time[0], out hours) && int.TryParse(time[1], out minutes) &&
                            int.TryParse(time[2], out seconds))
                        {
                            // Sets the time based on if its 12/24 hour time
                            if (hours == 12)
                            {
                                hours = 0;
                            }
                            if (dateTimeParts[2] != null)
                            {
                                var pm = dateTimeParts[2];
                                if (pm != null && pm.Equals("PM"))
                                {
                                    hours = hours + 12;
                                }
                            }
                        }
                    }

                    // Trys to get the Date from the code
                    int year;
                    int month;
                    int day;
                    // If a date part does not parse, the default passed in is returned unchanged.
                    if (int.TryParse(dateData[2], out year) &&
                        int.TryParse(dateData[0], out month) &&
                        int.TryParse(dateData[1], out day))
                    {
                        defaultValue = new DateTime(year, month, day, hours, minutes, seconds);
                    }

                }
                catch (Exception e)
                {
                    //the DateTime ran across a date that it could not convert like 40/01/2012 10:50:45
                    //This just returns the default
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Ontop of the normal DateTime based SafeGet overload provides a string based SafeGet 
        /// overload making it much easier to call from regular code
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static DateTime SafeGetDateTime(this System.Data.Common.DbDataReader reader, string columnName,
                                               DateTime defaultValue = new DateTime())
        {
            int ordinal = reader.GetOrdinal(columnName);
            return SafeGetDateTime(reader, ordinal, defaultValue);
        }

        /// <summary>
        /// Runst he SafeGetBool against the DbDataReader by providing DbDataReader,
        /// column index number, optional - default value to be returned; by default it is false. 
        /// 
        /// This method is needed because if the value returned by DbDataReader is NULL it cannot 
        /// be passed to a variable that has the scope declare as anything besides string
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnIndex">index number for the bool being requested</param>
        /// <param name="defaultValue">value to return if requested bool is null by default it is false</param>
        /// <returns></returns>
        public static bool SafeGetBool(this System.Data.Common.DbDataReader reader, int columnIndex, bool defaultValue = false)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                try
                {
                    // GetBoolean only works on bit columns. Other column types throw and fall
                    // through to the text check below.
                    defaultValue = reader.GetBoolean(columnIndex);
                }
                catch (Exception e)
                {
                    defaultValue = false;
                    string val = reader.SafeGetString(columnIndex);
                    if (val.Length > 0)
                    {
                        // Any text containing Y, T or 1 counts as true, in any case. "Yes",
                        // "true", "1" and "10" are true; "N" and "0" are false.
                        if (val.ToUpper().Contains("Y") ||
                            val.ToUpper().Contains("T") ||
                            val.Contains("1"))
                        {
                            defaultValue = true;
                        }
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        ///  Convenience overload for simpler coding
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static bool SafeGetBool(this System.Data.Common.DbDataReader reader, string columnName, bool defaultValue = false)
        {
            int columnIndex = reader.GetOrdinal(columnName);
            return SafeGetBool(reader, columnIndex, defaultValue);
        }

        /// <summary>
        /// Runs the SafeGetDouble against the DbDataReader by providing DbDataReader,
        /// column index number, optional - default value to be returned; by default it is 0.
        /// 
        /// This method is needed because if the value returned by DbDataReader is NULL it cannot 
        /// be passed to a variable that has the scope declare as anything besides string
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnIndex">index number for the double being requested</param>
        /// <param name="defaultValue">value to return if requested double is null by default it is 0</param>
        /// <returns></returns>
        public static double SafeGetDouble(this System.Data.Common.DbDataReader reader, int columnIndex, double defaultValue = 0.0)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                // An unparseable value gives 0, because TryParse zeroes the out value.
                Double.TryParse(reader.GetValue(columnIndex).ToString(), out defaultValue);
            }

            return defaultValue;
        }

        /// <summary>
        /// when callng SafeGetDouble on small money columns in SQL server, 
        /// I'm getting the datatype decimal, which causes the statement to
        /// blow up. The above using the int index just reports that the column
        /// is double type.
        /// 
        /// This second method uses the string as an index, which works in such situations
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="columnName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static double SafeGetDouble(this System.Data.Common.DbDataReader reader, string columnName, double defaultValue = 0.0)
        {
            int columnIndex = reader.GetOrdinal(columnName);
            return SafeGetDouble(reader, columnIndex, defaultValue);
        }

        /// <summary>
        /// Turns a six-character term code (four-digit year plus a two-digit term) into the first
        /// of a month. "201110" gives 1 June 2010, "201130" gives 1 January 2011 and "201135" gives
        /// 1 March 2011. A null value or any other length returns new DateTime().
        /// </summary>
        internal static DateTime CollegeTermToDate(object term)
        {
            //takes a string based term
            //4 digit year 2 digit term(10-20-30-35)
            //201110
            DateTime time = new DateTime();
            if (term != null && term.ToString().Length == 6)
            {
                int month;
                int year;
                int.TryParse(term.ToString().Substring(4, 2), out month);
                int.TryParse(term.ToString().Substring(0, 4), out year);

                //converts the formatting from month/term to more usable C# format
                switch (month)
                {
                    case 10:
                        month = 6;
                        year--;
                        break;
                    case 15:
                        month = 8;
                        year--;
                        break;
                    case 20:
                        month = 9;
                        year--;
                        break;
                    case 25:
                        month = 10;
                        year--;
                        break;
                    case 30:
                        month = 1;
                        break;
                    case 35:
                        month = 3;
                        break;
                    default:
                        month = 1;
                        year = 1;
                        break;
                }

                time = new DateTime(year, month, 1);
            }

            return time;
        }

    }
}

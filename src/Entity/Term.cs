/*
 * Reads and writes rows of the term table and picks the current term. Save chooses between update
 * and insert. A positive TermKeyId updates that row. Otherwise the CalvevanTermCode is looked up:
 * a match is updated, and anything else is inserted and then looked up again by code to learn its
 * new key. Reads go through BuildCollection, which maps columns by name with the SafeGet
 * extensions. Errors raised while commands run are logged rather than thrown, so callers see -1,
 * an empty list or a blank Term instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Configuration;
using log4net;
using System.Data.SqlClient;




namespace ThreeDLabManager.Entity{
    /// <summary>
    /// One academic term row, keyed by termKeyId and also looked up by CalvevanTermCode.
    /// </summary>
    public class Term
    {
    	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    	/// <summary>
    	/// Read once when the type is first used. Insert, Update and the read methods open their
    	/// own connections with it, while the code lookup goes through the Utility helpers.
    	/// </summary>
    	private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;



    	public int TermKeyId { get; set; }
    	public string CalvevanTermCode { get; set; }
    	public string TermDescription { get; set; }
    	public DateTime TermStart { get; set; }
    	public DateTime TermEnd { get; set; }

    	/// <summary>
    	/// Returns the row's key, or a value of 0 or less when the write could not be confirmed.
    	/// </summary>
    	public int Save()
    	{
    		return Save(this);
    	}

    	internal static int Save(Term term)
    	{
			int id = -1;
			if (term.TermKeyId > 0)
			{
				//this needs to be set for the updae to work in
				//if caller passes in 271375, we'll process it as an update
				//and don't have to reselect with the CalvevanTermCode
				id = term.TermKeyId;
			}
			else
			{
	    		// The lookup gives -1 when no row has this code and -2 for a key that is not an
	    		// int. It gives 0 when the query fails, because Utility.ExecuteScalar then returns
	    		// its starting value 0. All of these lead to Insert.
	    		id = GetTermKeyIdFromCalvevanTermCode(term.CalvevanTermCode);
			}
    		if (id > 0)
    		{
    			// Storing the found key lets Update match the row by termKeyId.
    			term.TermKeyId = id;
    			id = Update(term);
    		}
    		else
    		{
    			//was -1, insert, then update by calvevanTermCode (Updates are by _kKeyId as calvevanTermCode could change)
    			id = Insert(term);
    		}
    		return id;
    	}

    	/// <summary>
    	/// The code is sent as its ToString text, and null becomes an empty string.
    	/// </summary>
    	internal static int GetTermKeyIdFromCalvevanTermCode(object code)
    	{
    		int id = -1;

    		code = code ?? "";

    		string query = "SELECT termKeyId FROM term WHERE calvevanTermCode = @calvevanTermCode;";
    		SqlCommand cmd = Utility.GetSqlCommand(query);
    		cmd.Parameters.AddWithValue("@calvevanTermCode", code.ToString());

    		object scalar = Utility.ExecuteScalar(cmd);

    		//utility returns null if there was no value returned, 
    		//couldn't find this record, so return -1
    		if (scalar != null && !Int32.TryParse(scalar.ToString(), out id))
    		{
    			id = -2;
    		}
    		return id;
    	}

    	/// <summary>
    	/// The new key is not taken from the INSERT but from looking the code up again afterwards.
    	/// A failed insert therefore yields -1 unless a row with that code already exists.
    	/// </summary>
    	private static int Insert(Term term)
    	{
			string query = "INSERT INTO term (calvevanTermCode, termDescription, termStart, termEnd) VALUES ";
			query += "(@calvevanTermCode, @termDescription, @termStart, @termEnd)";

			SqlConnection conn = new SqlConnection(connectionString);
			SqlCommand cmd = new SqlCommand(query, conn);

			cmd.Parameters.AddWithValue("@calvevanTermCode", term.CalvevanTermCode);
			cmd.Parameters.AddWithValue("@termDescription", term.TermDescription);
			cmd.Parameters.AddWithValue("@termStart", term.TermStart);
			cmd.Parameters.AddWithValue("@termEnd", term.TermEnd);

			try
			{
				conn.Open();
				cmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				log.Error("SQL update error ", ex);
			}
			finally
			{
				// The state check lets finally close only a connection that actually opened, on
				// both the success and the error path.
				if (cmd.Connection.State.ToString().Equals("Open"))
				{
					cmd.Connection.Close();				
				}
			}

			return GetTermKeyIdFromCalvevanTermCode(term.CalvevanTermCode);
    	}

    	private static int Update(Term term)
        {
            string query = "UPDATE term SET calvevanTermCode = @calvevanTermCode, termDescription = @termDescription, ";
            query += "termStart = @termStart, termEnd = @termEnd WHERE termKeyId = @termKeyId";


            int id = -1;

            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = new SqlCommand(query, conn);

            cmd.Parameters.AddWithValue("@calvevanTermCode", term.CalvevanTermCode);
            cmd.Parameters.AddWithValue("@termDescription", term.TermDescription);
            cmd.Parameters.AddWithValue("@termStart", term.TermStart);
            cmd.Parameters.AddWithValue("@termEnd", term.TermEnd);
            cmd.Parameters.AddWithValue("@termKeyId", term.TermKeyId);

            try
            {
                conn.Open();
                // ExecuteNonQuery gives the number of rows changed.
                id = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Error("SQL update error ", ex);
            }
            finally
            {
                if (cmd.Connection.State.ToString().Equals("Open"))
                {
                    cmd.Connection.Close();
                }
            }

            // Only exactly one changed row counts as success. A termKeyId that matches no row
            // gives 0, and a failed command leaves id at -1; both are returned as -1, and no
            // insert is tried instead.
            if(id != 1)
            {
                return -1;
            }
            return term.TermKeyId;
        }


    	/// <summary>
    	/// Returns the first row with this key, or a new Term (key 0, null strings, default dates)
    	/// when none matches or the read fails. termKeyId must not be null, since ToString is
    	/// called on it before the try. Text that is not an integer parses to 0.
    	/// </summary>
    	public static Term GetTermFromTermKeyId(object termKeyId)
    	{
    		int keyId;
    		Int32.TryParse(termKeyId.ToString(), out keyId);

			// Only the parsed int goes into the query text, so the text holds just digits and
			// perhaps a minus sign.
			string query = "SELECT * FROM term WHERE termKeyId = "
							+ keyId + ";";

			List<Term> list = new List<Term>();
			Term term = new Term();

			SqlConnection conn = new SqlConnection(connectionString);
			SqlCommand cmd = new SqlCommand(query, conn);
			try
			{
				conn.Open();
				SqlDataReader reader = cmd.ExecuteReader();
				//error expected here if no records returned
				//but this should never be actually called when it will return
				//nothing hopefully
				if(reader.HasRows)
				{
					list = BuildCollection(reader);
				}
				if (list.Count > 0)
				{
					term = list[0];
				}
			}
			catch (Exception ex)
			{
				log.Error("SQL error", ex);
			}
			finally
			{
				if (cmd.Connection.State.ToString().Equals("Open"))
				{
					cmd.Connection.Close();
				}
			}

			return term;
    	}

		/// <summary>
		/// Returns all rows, or an empty list if the read fails.
		/// </summary>
		public static List<Term> GetTerms()
    	{
		    string query = "SELECT * FROM term;";

			List<Term> list = new List<Term>();

			SqlConnection conn = new SqlConnection(connectionString);
			SqlCommand cmd = new SqlCommand(query, conn);
			try
			{
				conn.Open();
				SqlDataReader reader = cmd.ExecuteReader();
				if(reader.HasRows)
				{
					list = BuildCollection(reader);
				}
			}
			catch (Exception ex)
			{
				log.Error("SQL error", ex);
			}
			finally
			{
				if (cmd.Connection.State.ToString().Equals("Open"))
				{
					cmd.Connection.Close();
				}
			}

			return list;
    	}

    	/// <summary>
    	/// Columns are read by name, so the SELECT must return termKeyId, calvevanTermCode,
    	/// termDescription, termStart and termEnd.
    	/// </summary>
    	private static List<Term> BuildCollection(SqlDataReader reader)
    	{
			List<Term> list = new List<Term>();

			while (reader.Read())
			{
				Term term = new Term();

				// A NULL key reads as -1, NULL text as "" with other text trimmed, and NULL dates
				// as default(DateTime).
				term.TermKeyId = reader.SafeGetInt32("termKeyId");
				term.CalvevanTermCode = reader.SafeGetString("calvevanTermCode");
				term.TermDescription = reader.SafeGetString("termDescription");
				term.TermStart = reader.SafeGetDateTime("termStart");
				term.TermEnd = reader.SafeGetDateTime("termEnd");

				list.Add(term);
			}

			return list;
    	}

        internal static Term GetCurrentTerm()
        {
            Term term = new Term();
            // Picks the term that ends soonest among those the server clock says have not yet
            // ended. For example, with terms ending in two days and in four months, the two-day
            // term wins.
            string query = "SELECT TOP 1 termKeyId FROM term WHERE termEnd > GETDATE() ORDER BY termEnd";
            object rslt = Utility.ExecuteScalar(query);
            // With no unfinished term the scalar is null and a blank Term is returned. If the
            // query fails, the helper's starting value 0 is passed on, and looking up key 0 gives
            // a blank Term unless a row has that key.
            if(rslt != null)
            {
                term = GetTermFromTermKeyId(rslt.ToString());
            }

            return term;
        }
    }
}

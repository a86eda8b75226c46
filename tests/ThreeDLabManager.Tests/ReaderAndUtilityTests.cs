/*
 * Checks the SafeGet reader extensions and the Utility SQL helpers against the test database. One
 * test reads a row whose column is NULL through each typed reader. The other saves a Term, reads
 * it back under a culture that puts the day first, and runs its text through the list and CSV
 * helpers.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using ThreeDLabManager.Entity;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>The data readers and SQL helpers of src/Entity against the SQL Server stand-in.</summary>
    public class ReaderAndUtilityTests
    {
        [Fact]
        public void NamedReadersKeepTheCallersDefaultAndTheIntReaderTakesADecimal()
        {
            // A term with a NULL description, so that the query below has a NULL column to read.
            TestData.Scalar("INSERT INTO term (calvevanTermCode, termDescription, termStart, termEnd) VALUES (@0, NULL, '2001-01-01', '2001-02-01')", TestData.Unique("N", 6));
            using (var conn = new SqlConnection(TestData.ConnectionString))
            using (var cmd = new SqlCommand("SELECT termDescription AS n, 3.75 AS d FROM term WHERE termDescription IS NULL", conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // For a NULL column, each reader returns the default the caller passes, not
                    // one of its own.
                    Assert.Equal(7, reader.SafeGetInt32("n", 7));
                    Assert.Equal("none", reader.SafeGetString("n", "none"));
                    Assert.Equal(new DateTime(2000, 1, 2), reader.SafeGetDateTime("n", new DateTime(2000, 1, 2)));
                    Assert.Equal(1.5, reader.SafeGetDouble("n", 1.5));
                    // 3.75 arrives as a decimal. The int reader drops the fraction and gives 3,
                    // not a rounded 4.
                    Assert.Equal(3, reader.SafeGetInt32("d"));
                }
            }
        }

        [Fact]
        public void ATermReadsItsDatesUnderADayFirstCultureAndItsTextGoesSafelyIntoListsAndCsv()
        {
            // Day and month are both 12 or under and differ. A date written month-first and read
            // day-first would therefore land on another day, and the equality below would fail.
            var start = new DateTime(2001, 1, 2, 17, 44, 0);
            string text = TestData.Unique("Fall, O'Brien ");
            int id = new Term { CalvevanTermCode = TestData.Unique("D", 6), TermDescription = text, TermStart = start, TermEnd = start.AddDays(100) }.Save();
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
                Assert.Equal(start, Term.GetTermFromTermKeyId(id).TermStart);
            }
            finally
            {
                // The thread culture is restored even when the assertion throws, so later tests on
                // this thread parse under their own culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The single value comes back in single quotes with its apostrophe doubled, ready for
            // an SQL IN list.
            Assert.Equal("'" + text.Replace("'", "''") + "'", Utility.GetSqlList("SELECT termDescription FROM term WHERE termKeyId = " + id));
            // The comma in the description makes the CSV writer wrap the field in double quotes.
            Assert.Contains("\"" + text + "\"", Utility.FormatTableToCsv("term"));
            // No term has this key, so Save updates nothing and reports -1.
            Assert.Equal(-1, new Term { TermKeyId = id + 100000, CalvevanTermCode = "X", TermStart = start, TermEnd = start }.Save());
        }
    }
}

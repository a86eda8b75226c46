/*
 * Calls the data classes directly against the test database: Term, RoomHours, SiteHours,
 * ResourceUsageDB, EventDAO and CalendarEvent. Rows are seeded with TestData.Scalar or through the
 * classes' own Save, then read back through their lookup methods. The hours-feed test instead goes
 * through the admin page and HoursJson.ashx over HTTP. NewEquipment creates a catalog entry with a
 * chosen number of active units, and Booking builds an unsaved CalendarEvent for EventDAO.addEvent
 * or HasTimeConflict.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using ThreeDLabManager.AppCode;
using ThreeDLabManager.Entity;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>The project's data classes against the SQL Server stand-in.</summary>
    public class DataTests
    {
        [Fact]
        public void TermSaveInsertsThenUpdatesAndTheCurrentTermEndsFirstInTheFuture()
        {
            // Starts yesterday and ends five years out, so it has not ended.
            var term = new Term { CalvevanTermCode = TestData.Unique("T"), TermDescription = "Test term", TermStart = DateTime.Today.AddDays(-1), TermEnd = DateTime.Today.AddYears(5) };
            int id = term.Save();
            Assert.True(id > 0);
            term.TermDescription = "Renamed";
            // A second Save on the same object updates the row and returns the same key.
            Assert.Equal(id, term.Save());
            Assert.Equal("Renamed", Term.GetTermFromTermKeyId(id).TermDescription);

            var current = Term.GetCurrentTerm();
            Assert.True(current.TermEnd > DateTime.Now);
            // The current term must not have ended and must end no later than this one.
            Assert.True(current.TermEnd <= term.TermEnd);
        }

        [Fact]
        public void RoomHoursSavedForADayAreFoundByAyyyyMMddRange()
        {
            string crn = TestData.Unique("C");
            var day = DateTime.Today.AddDays(3);
            // A single dated row (days = 0) for room 1 in term 1, keyed by a unique CRN so other
            // rows do not interfere.
            var rh = new RoomHours { HoursType = "Open", Days = 0, Dates = day, OpenTime = "09:00:00", CloseTime = "12:00:00", Comments = "", Crn = crn, TermKeyId = 1, RoomKeyId = 1 };
            int id = rh.Save();
            Assert.True(id > 0);
            // A range from the day before up to the day itself includes the row.
            Assert.Equal(id, RoomHours.GetRoomHoursByStartEndDateCrn(day.AddDays(-1), day, crn, 1).Single().RoomHoursKeyId);
            Assert.Empty(RoomHours.GetRoomHoursByStartEndDateCrn(day.AddDays(1), day.AddDays(7), crn, 1));

            // The key returned is the new row's: for a row like another and for one with no date.
            int same = rh.Save();
            // Saving the same object again inserts a second row and returns its larger key.
            Assert.True(same > id);
            // A default DateTime, with no date set, still saves and can be read back by its key.
            rh.Dates = new DateTime();
            Assert.Equal(crn, RoomHours.GetRoomHoursByKeyId(rh.Save()).Crn);
            Assert.Null(RoomHours.GetRoomHoursByKeyId(-1));
        }

        [Fact]
        public void ScheduledOpenHoursTakeTheStartDayAndLeaveTheEndDay()
        {
            // A random term key keeps other SiteHours rows out of the result.
            int term = new Random().Next(100000, 900000);
            var day = new DateTime(2026, 3, 2);
            foreach (var d in new[] { day, day.AddDays(1) })
                TestData.Scalar("INSERT INTO SiteHours (hoursType, days, dates, openTime, closeTime, comments, siteKeyId, termKeyId, lastUpdated) VALUES ('Special', 0, @0, '10:00', '12:00', '', '0001', @1, GETDATE())", d, term);
            var hours = SiteHours.GetScheduledOpenHours("0001", term, day, day.AddDays(1));
            // Rows fall on the start day and the end day; only the start day's row comes back.
            Assert.Equal(day, hours.Single().Dates);
        }

        [Fact]
        public void HoursFeedForASiteWithoutASundayRowAndTwoSpecialsOnADay_KeepsEachDaysHoursAndEscapesComments()
        {
            // A unique five-character site key and a random six-digit CRN.
            string key = TestData.Unique("S", 5), crn = new Random().Next(100000, 999999).ToString();
            int term = Convert.ToInt32(TestData.Scalar("SELECT termKeyId FROM term WHERE calvevanTermCode = 'CURRENT'"));
            // The stored procedure generates the new site's weekly hours for the term; the next
            // line removes the Sunday row (days = 0).
            TestData.Scalar("INSERT INTO site (siteKeyId, siteName, shortSiteName) VALUES (@0, @0, @0); EXEC GenerateSiteHours @0, @1", key, term);
            TestData.Scalar("DELETE FROM SiteHours WHERE siteKeyId = @0 AND days = 0", key);
            int lab = Convert.ToInt32(TestData.Scalar("INSERT INTO Lab (siteKeyId, RoomNum) VALUES (@0, @0); SELECT SCOPE_IDENTITY()", key));
            TestData.Scalar("INSERT INTO crn (crn, courseKeyId, courseSection, termKeyId, LabKeyId) VALUES (@0, 1, 'L1', @1, @2)", crn, term, lab);
            // The Sunday two weeks ahead: today is day n of the week, so 14 - n days forward. For
            // a Wednesday (3) that is 11 days. tue is two days later.
            DateTime sun = DateTime.Today.AddDays(14 - (int)DateTime.Today.DayOfWeek), tue = sun.AddDays(2);
            // Two Special rows on the same Tuesday, closing at 11:00 and at 12:00.
            foreach (string close in new[] { "11:00:00", "12:00:00" })
                TestData.Scalar("INSERT INTO SiteHours (hoursType, dates, openTime, closeTime, comments, siteKeyId, termKeyId) VALUES ('Special', @0, '10:00:00', @1, '', @2, @3)", tue, close, key, term);
            // The comment holds a newline and a backslash to test JSON escaping.
            TestData.Scalar("INSERT INTO RoomHours (hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, roomKeyId) VALUES ('', 0, @0, '14:00:00', '15:00:00', @1, @2, @3, @4)",
                tue, "Line one\nback\\slash", crn, term, lab);
            using (var site = new SiteClient())
            {
                site.Login();
                // Chooses the CRN for the hours feed. The CRN travels under Comments and the type
                // under HoursType.
                site.PageMethod("SiteAdmin/AdminPage.aspx", "Crn_SelectedIndexChanged", "{\"sels\":{\"HoursType\":\"0\",\"Comments\":\"" + crn + "\",\"TermKeyId\":" + term + "}}");
                string json = site.Get("SiteAdmin/HoursJson.ashx?start=" + sun.ToString("yyyy-MM-dd") + "&end=" + sun.AddDays(7).ToString("yyyy-MM-dd"));
                // The text opening a closed block on day d of the week that runs from time t to
                // the next midnight.
                Func<int, string, string> closedFrom = (d, t) => "{ \"start\": \"" + sun.AddDays(d).ToString("yyyy-MM-dd") + "T" + t + "\", \"end\": \"" + sun.AddDays(d + 1).ToString("yyyy-MM-dd") + "T00:00:00\"";
                Assert.Contains(closedFrom(0, "00:00:00"), json);   // no Sunday row: closed all day
                Assert.Contains(closedFrom(3, "21:00:00"), json);   // Wednesday keeps its own hours
                Assert.Contains(closedFrom(5, "21:00:00"), json);
                Assert.Contains(closedFrom(6, "17:00:00"), json);
                // The newline comes out as \n and the backslash doubled.
                Assert.Contains("\"title\": \"Line one\\nback\\\\slash\"", json);
            }
        }

        [Fact]
        public void AUsageRecordLoadsAgainAndAgainWithoutRunningOutOfConnections()
        {
            int ev = new Random().Next(100000, 900000);
            int key = Convert.ToInt32(TestData.Scalar("INSERT INTO resourceUsage (event_id, comments) VALUES (@0, 'c'); SELECT SCOPE_IDENTITY()", ev));
            // A thousand loads in a row. A connection left open per call would exhaust the default
            // pool of 100 and time out.
            for (int i = 0; i < 1000; i++)
                Assert.Equal(key, ResourceUsageDB.GetByEventId(ev).ResourceUsageKeyId);
        }

        internal static int NewEquipment(int units)
        {
            // Active catalog entry in resource group 1; its units are active and sit in lab 1.
            int catalog = Convert.ToInt32(TestData.Scalar("INSERT INTO equipmentCatalog (equipmentDescription, equipmentModelNumber, resourceGroupsKeyId, inActive) VALUES (@0, 'M', 1, 0); SELECT SCOPE_IDENTITY()", TestData.Unique("E")));
            for (int i = 0; i < units; i++)
                TestData.Scalar("INSERT INTO siteEquipment (equipmentSerialNumber, description, equipmentCatalogKeyId, LabKeyId, inActive) VALUES (@0, 'unit', @1, 1, 0)", TestData.Unique("S"), catalog);
            return catalog;
        }

        private static CalendarEvent Booking(int equipment, DateTime start, DateTime end)
        {
            // An unsaved booking for section 10001 by user "u".
            return new CalendarEvent { title = "t", description = "d", start = start, end = end, userId = "u", equipmentKeyId = equipment, crn = "10001" };
        }

        [Fact]
        public void AddEventTakesTheSecondFreeUnitThenAnswersMinusTwo()
        {
            int catalog = NewEquipment(2);
            var start = DateTime.Today.AddDays(2).AddHours(10);
            int first = EventDAO.addEvent(Booking(catalog, start, start.AddHours(1)));
            int second = EventDAO.addEvent(Booking(catalog, start, start.AddHours(1)));
            Assert.True(first > 0 && second > first);
            Assert.NotEqual(CalendarEvent.GetByEventKeyId(first).equipmentKeyId, CalendarEvent.GetByEventKeyId(second).equipmentKeyId);
            // At 10:30-12:00 both units overlap the two bookings, so addEvent answers -2.
            Assert.Equal(-2, EventDAO.addEvent(Booking(catalog, start.AddMinutes(30), start.AddHours(2))));
        }

        [Fact]
        public void TimeConflictIsAnOverlapButNotAnAdjacentBooking()
        {
            int catalog = NewEquipment(1);
            var start = DateTime.Today.AddDays(4).AddHours(9);
            int booked = EventDAO.addEvent(Booking(catalog, start, start.AddHours(2)));
            int unit = CalendarEvent.GetByEventKeyId(booked).equipmentKeyId;

            // The conflict check takes the unit key stored on the booking, not the catalog key.
            var overlapping = Booking(unit, start.AddHours(1), start.AddHours(3));
            Assert.True(overlapping.HasTimeConflict());
            var adjacent = Booking(unit, start.AddHours(2), start.AddHours(3));
            // Starting exactly when the other ends is not a conflict.
            Assert.False(adjacent.HasTimeConflict());
        }

        [Fact]
        public void AFailingStatementRaisesSqlException()
        {
            using (var conn = new SqlConnection(TestData.ConnectionString))
            using (var cmd = new SqlCommand("SELECT nothere FROM term", conn))
            {
                conn.Open();
                // An unknown column makes ExecuteScalar throw SqlException.
                Assert.Throws<SqlException>(() => cmd.ExecuteScalar());
            }
        }
    }
}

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
            var term = new Term { CalvevanTermCode = TestData.Unique("T"), TermDescription = "Test term", TermStart = DateTime.Today.AddDays(-1), TermEnd = DateTime.Today.AddYears(5) };
            int id = term.Save();
            Assert.True(id > 0);
            term.TermDescription = "Renamed";
            Assert.Equal(id, term.Save());
            Assert.Equal("Renamed", Term.GetTermFromTermKeyId(id).TermDescription);

            var current = Term.GetCurrentTerm();
            Assert.True(current.TermEnd > DateTime.Now);
            Assert.True(current.TermEnd <= term.TermEnd);
        }

        [Fact]
        public void RoomHoursSavedForADayAreFoundByAyyyyMMddRange()
        {
            string crn = TestData.Unique("C");
            var day = DateTime.Today.AddDays(3);
            var rh = new RoomHours { HoursType = "Open", Days = 0, Dates = day, OpenTime = "09:00:00", CloseTime = "12:00:00", Comments = "", Crn = crn, TermKeyId = 1, RoomKeyId = 1 };
            int id = rh.Save();
            Assert.True(id > 0);
            Assert.Equal(id, RoomHours.GetRoomHoursByStartEndDateCrn(day.AddDays(-1), day, crn, 1).Single().RoomHoursKeyId);
            Assert.Empty(RoomHours.GetRoomHoursByStartEndDateCrn(day.AddDays(1), day.AddDays(7), crn, 1));
        }

        [Fact]
        public void ScheduledOpenHoursTakeTheStartDayAndLeaveTheEndDay()
        {
            int term = new Random().Next(100000, 900000);
            var day = new DateTime(2026, 3, 2);
            foreach (var d in new[] { day, day.AddDays(1) })
                TestData.Scalar("INSERT INTO SiteHours (hoursType, days, dates, openTime, closeTime, comments, siteKeyId, termKeyId, lastUpdated) VALUES ('Special', 0, @0, '10:00', '12:00', '', '0001', @1, GETDATE())", d, term);
            var hours = SiteHours.GetScheduledOpenHours("0001", term, day, day.AddDays(1));
            Assert.Equal(day, hours.Single().Dates);
        }

        private static int NewEquipment(int units)
        {
            int catalog = Convert.ToInt32(TestData.Scalar("INSERT INTO equipmentCatalog (equipmentDescription, equipmentModelNumber, resourceGroupsKeyId, inActive) VALUES (@0, 'M', 1, 0); SELECT SCOPE_IDENTITY()", TestData.Unique("E")));
            for (int i = 0; i < units; i++)
                TestData.Scalar("INSERT INTO siteEquipment (equipmentSerialNumber, description, equipmentCatalogKeyId, LabKeyId, inActive) VALUES (@0, 'unit', @1, 1, 0)", TestData.Unique("S"), catalog);
            return catalog;
        }

        private static CalendarEvent Booking(int equipment, DateTime start, DateTime end)
        {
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
            Assert.Equal(-2, EventDAO.addEvent(Booking(catalog, start.AddMinutes(30), start.AddHours(2))));
        }

        [Fact]
        public void TimeConflictIsAnOverlapButNotAnAdjacentBooking()
        {
            int catalog = NewEquipment(1);
            var start = DateTime.Today.AddDays(4).AddHours(9);
            int booked = EventDAO.addEvent(Booking(catalog, start, start.AddHours(2)));
            int unit = CalendarEvent.GetByEventKeyId(booked).equipmentKeyId;

            var overlapping = Booking(unit, start.AddHours(1), start.AddHours(3));
            Assert.True(overlapping.HasTimeConflict());
            var adjacent = Booking(unit, start.AddHours(2), start.AddHours(3));
            Assert.False(adjacent.HasTimeConflict());
        }

        [Fact]
        public void AFailingStatementRaisesSqlException()
        {
            using (var conn = new SqlConnection(TestData.ConnectionString))
            using (var cmd = new SqlCommand("SELECT nothere FROM term", conn))
            {
                conn.Open();
                Assert.Throws<SqlException>(() => cmd.ExecuteScalar());
            }
        }
    }
}

/*
 * Runs the reservation calendar over HTTP as signed-in users. NewLab writes a fresh room, course
 * section, equipment and open hours straight into the database. Open signs a user in and posts the
 * course and resource choice through the Ddl_SelectedIndexChanged page method. Add, Move and Call
 * then invoke the page's other page methods and pull a number or message out of the JSON reply.
 * The choice posted on a client shapes what that client's later feed and page-method calls see.
 * Results are checked against the EventsJson feed, read with regexes, and against event rows
 * queried directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>ReservationCalendar's page methods, the EventsJson feed and Calendar.aspx, through HTTP.</summary>
    public class CalendarTests
    {
        /// <summary>
        /// The path for page-method calls; plain page loads use the extensionless
        /// "ReservationCalendar" or "Calendar".
        /// </summary>
        private const string Page = "ReservationCalendar.aspx";

        /// <summary>A course section of its own: a new room open 08:00-17:00 on Day and the day after, two units of one new equipment.</summary>
        private class Lab
        {
            /// <summary>
            /// Crn also serves as the section number and as the prefix of both unit serial numbers.
            /// </summary>
            public string Crn, Room, Equipment;
            /// <summary>
            /// Catalog is the equipmentCatalog key the page takes as equipmentKeyId when a resource
            /// is chosen. Events store one of the Units keys instead (see the check on
            /// equipmentKeyId in the first test).
            /// </summary>
            public int Term, Catalog;
            /// <summary>
            /// The two siteEquipment keys created for Catalog, so two bookings can share a slot
            /// before the third is refused.
            /// </summary>
            public int[] Units = new int[2];
            /// <summary>
            /// A weekday at least ten days from today, at midnight; At adds hours to it.
            /// </summary>
            public DateTime Day;
        }

        /// <summary>
        /// Appends SCOPE_IDENTITY so the insert and the key read run in one batch and the new row's
        /// identity is returned.
        /// </summary>
        private static int Id(string sql, params object[] args)
        {
            return Convert.ToInt32(TestData.Scalar(sql + "; SELECT SCOPE_IDENTITY()", args));
        }

        private static Lab NewLab(params string[] students)
        {
            // An eight-digit CRN from a Random seeded by a Guid hash, so tests starting in the
            // same clock tick do not draw the same value.
            var lab = new Lab { Crn = new Random(Guid.NewGuid().GetHashCode()).Next(10000000, 99999999).ToString(), Room = TestData.Unique("R", 6) };
            lab.Equipment = "Printer " + lab.Crn;
            // The term sign-in puts in the session.
            lab.Term = Convert.ToInt32(TestData.Scalar("SELECT TOP 1 termKeyId FROM term WHERE termEnd > GETDATE() ORDER BY termEnd"));
            lab.Day = DateTime.Today.AddDays(10);
            // Moves forward past a weekend: if today plus ten is a Saturday, two steps land on
            // Monday.
            while (lab.Day.DayOfWeek == DayOfWeek.Saturday || lab.Day.DayOfWeek == DayOfWeek.Sunday)
                lab.Day = lab.Day.AddDays(1);
            int room = Id("INSERT INTO Lab (siteKeyId, RoomNum) VALUES ('0001', @0)", lab.Room);
            // @0 fills both crn and courseSection; the course is the smallest key with code
            // MET101.
            TestData.Scalar("INSERT INTO crn (crn, courseKeyId, courseSection, termKeyId, LabKeyId) VALUES (@0, (SELECT MIN(courseKeyId) FROM course WHERE course = 'MET101'), @0, @1, @2)", lab.Crn, lab.Term, room);
            lab.Catalog = Id("INSERT INTO equipmentCatalog (equipmentDescription, equipmentModelNumber) VALUES (@0, 'CT-1')", lab.Equipment);
            for (int i = 0; i < 2; i++)
                lab.Units[i] = Id("INSERT INTO siteEquipment (equipmentSerialNumber, description, equipmentCatalogKeyId, LabKeyId) VALUES (@0, @1, @2, @3)", lab.Crn + "-" + i, lab.Equipment, lab.Catalog, room);
            // Linking the catalog entry to the section is what offers it as a resource for this
            // course.
            TestData.Scalar("INSERT INTO courseEquipment (equipmentCatalogKeyId, crn) VALUES (@0, @1)", lab.Catalog, lab.Crn);
            for (int d = 0; d < 2; d++)
                TestData.Scalar("INSERT INTO RoomHours (hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, roomKeyId) VALUES ('Open', 0, @0, '08:00:00', '17:00:00', 'Open Lab', @1, @2, @3)", lab.Day.AddDays(d), lab.Crn, lab.Term, room);
            foreach (string email in students)
                TestData.Scalar("INSERT INTO courseEnrollment (AspNetUsersId, crn) VALUES (@0, @1)", TestData.UserId(email), lab.Crn);
            return lab;
        }

        /// <summary>Signs in, opens the reservation calendar and reports the choices as the page's script does.</summary>
        private static SiteClient Open(string email, Lab lab, int? resource = null)
        {
            var site = new SiteClient();
            // The admin signs in with its own password, every other user with the shared test
            // password.
            site.Login(email, email == SiteClient.AdminEmail ? SiteClient.AdminPassword : TestData.Password);
            site.Get("ReservationCalendar");
            // The choice must be accepted ({"d":1}); a null resource means the lab's catalog
            // entry.
            Assert.Equal("{\"d\":1}", Choose(site, lab, resource ?? lab.Catalog));
            // The feed is loaded once after the choice, as the page does; its reply is discarded
            // here.
            Feed(site, lab);
            return site;
        }

        private static string Choose(SiteClient site, Lab lab, int resource)
        {
            // The argument is built by concatenation without escaping. The term travels under the
            // key eventKeyId and the CRN under title, as the page method's field names require.
            return site.PageMethod(Page, "Ddl_SelectedIndexChanged", "{\"sels\":{\"title\":\"" + lab.Crn + "\",\"equipmentKeyId\":" + resource + ",\"eventKeyId\":" + lab.Term + "}}");
        }

        private static string Feed(SiteClient site, Lab lab)
        {
            // A seven-day window from the day before Day, covering both open days.
            return site.Get("EventsJson.ashx?start=" + lab.Day.AddDays(-1).ToString("yyyy-MM-dd") + "&end=" + lab.Day.AddDays(6).ToString("yyyy-MM-dd"));
        }

        private static string At(Lab lab, double hour)
        {
            // Local time without offset; an hour of 10.5 gives Day's date with T10:30:00.
            return lab.Day.AddHours(hour).ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        private static int Add(SiteClient site, Lab lab, double from, double to, string description = "print job", int? resource = null)
        {
            string json = site.PageMethod(Page, "addEvent", "{\"improperEvent\":{\"description\":\"" + description + "\",\"start\":\"" + At(lab, from) + "\",\"end\":\"" + At(lab, to) + "\",\"equipmentKeyId\":" + (resource ?? lab.Catalog) + "}}");
            // Takes the first signed integer in the reply. A positive value is the new event's id;
            // the tests expect -1 or -2 for a refusal.
            return int.Parse(Regex.Match(json, "-?\\d+").Value);
        }

        private static string Call(SiteClient site, string method, int eventId, string fields)
        {
            // UpdateEvent binds its argument as cevent while the other methods use improperEvent;
            // a wrong name would fail to bind.
            string arg = method == "UpdateEvent" ? "cevent" : "improperEvent";
            string json = site.PageMethod(Page, method, "{\"" + arg + "\":{\"eventKeyId\":" + eventId + "," + fields + "}}");
            // Returns the string value of d, or an empty string when d is not a quoted string; the
            // greedy group runs to the last quote.
            return Regex.Match(json, "\"d\":\"(.*)\"").Groups[1].Value;
        }

        private static string Move(SiteClient site, Lab lab, int eventId, double from, double to)
        {
            return Call(site, "UpdateEventTime", eventId, "\"start\":\"" + At(lab, from) + "\",\"end\":\"" + At(lab, to) + "\"");
        }

        /// <summary>The feed's event object with this id, or null.</summary>
        private static string FeedEvent(string feed, int eventId)
        {
            // Needs the feed's exact spacing ("id": followed by one space). The trailing comma
            // stops id 12 from matching 123, and [^}]* ends the match at the first closing brace.
            var m = Regex.Match(feed, "\\{\"id\": " + eventId + ",[^}]*\\}");
            return m.Success ? m.Value : null;
        }

        private static object Column(int eventId, string column)
        {
            // The column name is spliced into the SQL. Null comes back when no row has this id,
            // which is how deletion is checked.
            return TestData.Scalar("SELECT " + column + " FROM event WHERE event_id = @0", eventId);
        }

        private static List<string> Mails(string to)
        {
            // Keeps only the schedule-change messages sent to this address.
            return TestData.Mails(to).Where(t => t.Contains("CALVEVAN Lab Site Schedule Change")).ToList();
        }

        [Fact]
        public void StudentChoosesCourseAndResourceOnThePageAndReservesInTheLegendColour()
        {
            string student = TestData.CreateUser("authenticatedUser");
            var lab = NewLab(student);
            using (var site = new SiteClient())
            {
                site.Login(student, TestData.Password);
                site.Get("ReservationCalendar");
                Assert.Contains("Enrolled Courses:", site.Html);
                // A postback with eventTarget acts as a change of that drop-down.
                site.PostBack(new Dictionary<string, string> { { "ddlEnrolledCourses", lab.Crn } }, eventTarget: "ddlEnrolledCourses");
                Assert.Contains(">" + lab.Room + "</span>", site.Html);
                site.PostBack(new Dictionary<string, string> { { "ddlAvailableResources", lab.Catalog.ToString() } }, eventTarget: "ddlAvailableResources");
                // With a resource chosen, the legend holds that equipment alone.
                var legend = Regex.Matches(site.Html, "value=\"([^\"]*)\" style=\"margin: 1px; color: #\\w{6}; background-color: #(\\w{6})\"");
                // Single fails unless exactly one legend entry is shown.
                Assert.Equal(lab.Equipment, legend.Cast<Match>().Single().Groups[1].Value);

                Assert.Equal("{\"d\":1}", Choose(site, lab, lab.Catalog));
                Feed(site, lab);
                int id = Add(site, lab, 10, 11, "first layer test");
                Assert.True(id > 0);
                string ev = FeedEvent(Feed(site, lab), id);
                // The new event is drawn in the legend's background colour for its equipment.
                Assert.Contains("\"color\": \"#" + legend[0].Groups[2].Value + "\"", ev);
                Assert.Contains("\"description\": \"first layer test\"", ev);
                Assert.Contains("\"editable\": true", ev);
                Assert.Equal(TestData.UserId(student), Column(id, "user_id"));
                Assert.Equal(lab.Crn, Column(id, "crn"));
                // The stored equipment key is one of the two units, not the catalog key that was
                // sent.
                Assert.Contains((int)Column(id, "equipmentKeyId"), lab.Units);
            }
        }

        [Fact]
        public void SameSlotTakesTheOtherUnitThenIsRefusedAsAreClosedHoursPunctuationAndNoResource()
        {
            string[] s = { TestData.CreateUser("authenticatedUser"), TestData.CreateUser("authenticatedUser"), TestData.CreateUser("authenticatedUser") };
            var lab = NewLab(s);
            using (var a = Open(s[0], lab))
            using (var b = Open(s[1], lab))
            using (var c = Open(s[2], lab))
            {
                // Two students booking the same hour each get a unit.
                int first = Add(a, lab, 10, 11), second = Add(b, lab, 10, 11);
                Assert.True(first > 0 && second > 0);
                // Sorting both sides makes the check hold whichever unit each booking took.
                Assert.Equal(lab.Units.OrderBy(u => u), new[] { (int)Column(first, "equipmentKeyId"), (int)Column(second, "equipmentKeyId") }.OrderBy(u => u));
                // At 10:30-11:30 both units overlap the first two bookings.
                Assert.Equal(-2, Add(c, lab, 10.5, 11.5));   // both units taken
                Assert.Equal(-2, Add(c, lab, 16.5, 17.5));   // the room closes at 17:00
                // A description with punctuation is refused with -1, as is resource 0 on the next
                // line.
                Assert.Equal(-1, Add(c, lab, 12, 13, "print; now!"));
                Assert.Equal(-1, Add(c, lab, 12, 13, resource: 0));
                // None of the refused attempts left a row for the third student.
                Assert.Equal(0, Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM event WHERE user_id = @0", TestData.UserId(s[2]))));
            }
        }

        [Fact]
        public void OwnerDragsToAFreeTimeButNotOntoATakenUnitAndAnotherStudentsDragIsLocked()
        {
            string owner = TestData.CreateUser("authenticatedUser"), other = TestData.CreateUser("authenticatedUser");
            var lab = NewLab(owner, other);
            using (var a = Open(owner, lab))
            using (var b = Open(other, lab))
            {
                int id = Add(a, lab, 10, 11);
                int unit = (int)Column(id, "equipmentKeyId");
                // Occupies the owner's unit from 13:00 to 14:00 directly, so the move onto that
                // time meets a conflict.
                TestData.Scalar("INSERT INTO event (title, description, event_start, event_end, user_id, equipmentKeyId, crn) VALUES ('x', 'taken', @0, @1, @2, @3, @4)",
                    lab.Day.AddHours(13), lab.Day.AddHours(14), TestData.UserId(other), unit, lab.Crn);

                // Moves 10-11 to 11-12, which is free.
                Assert.StartsWith("updated event with id:" + id, Move(a, lab, id, 11, 12));
                Assert.Equal(lab.Day.AddHours(11), Column(id, "event_start"));
                Assert.EndsWith("there is a time conflict", Move(a, lab, id, 13, 14));
                // Another student's move is refused, and the next check shows the start still at
                // 11:00.
                Assert.EndsWith("the event is Locked", Move(b, lab, id, 15, 16));
                Assert.Equal(lab.Day.AddHours(11), Column(id, "event_start"));
                // An owner moving their own booking sends no schedule-change mail.
                Assert.Empty(Mails(owner));
            }
        }

        [Fact]
        public void AdminBooksForAStudentThenMovesAndDeletesItAndTheStudentIsMailedEachTime()
        {
            string student = TestData.CreateUser("authenticatedUser");
            var lab = NewLab(student);
            // Makes the admin an instructor of the section so it shows under Assigned Courses.
            TestData.Scalar("INSERT INTO courseInstructor (AspNetUsersId, crn) VALUES (@0, @1)", TestData.UserId(SiteClient.AdminEmail), lab.Crn);
            using (var admin = new SiteClient())
            {
                admin.Login();
                admin.Get("ReservationCalendar");
                Assert.Contains("Assigned Courses:", admin.Html);
                admin.PostBack(new Dictionary<string, string> { { "ddlEnrolledCourses", lab.Crn } }, eventTarget: "ddlEnrolledCourses");
                admin.PostBack(new Dictionary<string, string> { { "ddlAvailableResources", lab.Catalog.ToString() } }, eventTarget: "ddlAvailableResources");
                Assert.Contains(">Add an Instructor Reservation</option>", admin.Html);
                // Choosing a student in ddlUser makes the next booking theirs: user_id is the
                // student and title their email.
                admin.PostBack(new Dictionary<string, string> { { "ddlUser", TestData.UserId(student) } }, eventTarget: "ddlUser");
                int id = Add(admin, lab, 9, 10);
                Assert.Equal(TestData.UserId(student), Column(id, "user_id"));
                Assert.Equal(student, Column(id, "title"));

                Assert.StartsWith("updated event with id:" + id, Move(admin, lab, id, 14, 15));
                Assert.Equal(lab.Day.AddHours(14), Column(id, "event_start"));
                // Single demands exactly one rescheduling mail so far.
                Assert.Contains("has rescheduled your reservation", Mails(student).Single());

                Assert.Equal("deleted event with id:" + id, Call(admin, "deleteEvent", id, "\"description\":\"bench repair\""));
                Assert.Null(Column(id, "event_id"));
                // The description sent with deleteEvent is quoted in the deletion mail as the
                // comment.
                string deleted = Mails(student).Single(m => m.Contains("has deleted your reservation"));
                Assert.Contains("The comment is: bench repair", deleted);
            }
        }

        [Fact]
        public void OwnerRenamesAndDeletesOwnReservationButPunctuationAndOtherStudentsAreRefused()
        {
            string owner = TestData.CreateUser("authenticatedUser"), other = TestData.CreateUser("authenticatedUser");
            var lab = NewLab(owner, other);
            using (var a = Open(owner, lab))
            using (var b = Open(other, lab))
            {
                int id = Add(a, lab, 10, 11);
                Assert.StartsWith("updated event with id:" + id, Call(a, "UpdateEvent", id, "\"title\":\"" + owner + "\",\"description\":\"second try\""));
                Assert.Equal("second try", Column(id, "description"));
                // Markup in a description is refused and the stored text stays "second try".
                Assert.StartsWith("unable to update", Call(a, "UpdateEvent", id, "\"title\":\"" + owner + "\",\"description\":\"x<b>\""));
                Assert.EndsWith("the event is Locked", Call(b, "UpdateEvent", id, "\"title\":\"" + other + "\",\"description\":\"mine now\""));
                // Another student can neither rename nor delete the booking.
                Assert.EndsWith("the event is Locked", Call(b, "deleteEvent", id, "\"description\":\"\""));
                Assert.Equal("second try", Column(id, "description"));

                Assert.Equal("deleted event with id:" + id, Call(a, "deleteEvent", id, "\"description\":\"second try\""));
                Assert.Null(Column(id, "event_id"));
            }
        }

        [Fact]
        public void FeedLocksOtherStudentsDescriptionsAddsClosedHoursAndFollowsTheChosenResource()
        {
            string owner = TestData.CreateUser("authenticatedUser"), other = TestData.CreateUser("authenticatedUser");
            var lab = NewLab(owner, other);
            // A second equipment with one unit and no room, linked to the same section.
            int laser = Id("INSERT INTO equipmentCatalog (equipmentDescription, equipmentModelNumber) VALUES (@0, 'CT-2')", "Laser " + lab.Crn);
            TestData.Scalar("INSERT INTO siteEquipment (equipmentSerialNumber, description, equipmentCatalogKeyId) VALUES (@0, 'laser', @1)", "L" + lab.Crn, laser);
            TestData.Scalar("INSERT INTO courseEquipment (equipmentCatalogKeyId, crn) VALUES (@0, @1)", laser, lab.Crn);
            using (var a = Open(owner, lab))
            using (var b = new SiteClient())
            {
                int mine = Add(a, lab, 10, 11, "secret part");
                b.Login(other, TestData.Password);
                b.Get("ReservationCalendar");
                b.PostBack(new Dictionary<string, string> { { "ddlEnrolledCourses", lab.Crn } }, eventTarget: "ddlEnrolledCourses");
                // The other student chooses resource 0, and the feed then shows bookings on the
                // printer units. Add still sends the printer's catalog key.
                Assert.Equal("{\"d\":1}", Choose(b, lab, 0));
                int theirs = Add(b, lab, 12, 13, "their part");
                // refreshCal takes an empty argument and answers 1.
                Assert.Equal("{\"d\":1}", b.PageMethod(Page, "refreshCal", "{}"));

                string feed = Feed(b, lab);
                // Another student's booking comes through with its description replaced by Locked
                // and marked not editable.
                Assert.Contains("\"description\": \"Locked\"", FeedEvent(feed, mine));
                Assert.Contains("\"editable\": false", FeedEvent(feed, mine));
                Assert.Contains("\"description\": \"their part\"", FeedEvent(feed, theirs));
                string day = lab.Day.ToString("yyyy-MM-dd");
                // The open day is bracketed by closed background blocks from midnight to 08:00 and
                // from 17:00 to the next midnight.
                Assert.Contains("{ \"start\": \"" + day + "T00:00:00\", \"end\": \"" + day + "T08:00:00\", \"overlap\": false, \"rendering\": \"background\"", feed);
                Assert.Contains("{ \"start\": \"" + day + "T17:00:00\", \"end\": \"" + lab.Day.AddDays(1).ToString("yyyy-MM-dd") + "T00:00:00\"", feed);

                // Only the ids the feed marked editable pass the page methods' check.
                Assert.EndsWith("the event is Locked", Move(b, lab, mine, 14, 15));

                // Choosing the laser takes the printer bookings out of the feed.
                Choose(b, lab, laser);
                feed = Feed(b, lab);
                Assert.Null(FeedEvent(feed, mine));
                Assert.Null(FeedEvent(feed, theirs));
            }
        }

        [Fact]
        public void CalendarListsCoursesByRoleAndShowsTheChosenCoursesEvents()
        {
            string student = TestData.CreateUser("authenticatedUser"), instructor = TestData.CreateUser("instructor");
            var lab = NewLab(student);
            TestData.Scalar("INSERT INTO courseInstructor (AspNetUsersId, crn) VALUES (@0, @1)", TestData.UserId(instructor), lab.Crn);
            // Inserted directly, on the first unit, so the Calendar page shows it without a
            // reservation step.
            int id = Id("INSERT INTO event (title, description, event_start, event_end, user_id, equipmentKeyId, crn) VALUES (@0, 'calendar view', @1, @2, @3, @4, @5)",
                student, lab.Day.AddHours(9), lab.Day.AddHours(10), TestData.UserId(student), lab.Units[0], lab.Crn);
            foreach (var who in new[] { student, instructor, SiteClient.AdminEmail })
                using (var site = new SiteClient())
                {
                    // A fresh client for each of student, instructor and admin.
                    site.Login(who, who == SiteClient.AdminEmail ? SiteClient.AdminPassword : TestData.Password);
                    site.Get("Calendar");
                    // Each of them gets the course listed as MET101- followed by the CRN.
                    Assert.Contains("<option value=\"" + lab.Crn + "\">MET101-" + lab.Crn, site.Html);
                    // The option with value 10004 is listed for the admin alone.
                    Assert.Equal(who == SiteClient.AdminEmail, site.Html.Contains("<option value=\"10004\">"));
                    if (who != student) continue;
                    // Catalog + 1 is a different equipment, chosen on the client before the
                    // Calendar postback.
                    Choose(site, lab, lab.Catalog + 1);   // another equipment chosen on Reserve Equipment before
                    site.PostBack(new Dictionary<string, string> { { "ddlEnrolledCourses", lab.Crn } }, eventTarget: "ddlEnrolledCourses");
                    Assert.Contains("<option selected=\"selected\" value=\"" + lab.Crn + "\">", site.Html);
                    // After the course is chosen on Calendar, the feed shows this course's event
                    // despite the different equipment chosen earlier.
                    Assert.Contains("\"description\": \"calendar view\"", FeedEvent(Feed(site, lab), id));
                }
        }
    }
}

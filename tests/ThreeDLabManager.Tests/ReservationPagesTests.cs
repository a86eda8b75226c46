/*
 * Drives the reservation pages of the running site through SiteClient, signing in as newly created
 * users. It checks both the rendered grids and the rows left in the event and resourceUsage
 * tables. Each test makes its own equipment and reservations with raw SQL, so it can find them
 * again by their unique names. The last test calls ResourceUsageDB.Save directly to show how it
 * chooses between insert and update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using ThreeDLabManager.Entity;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>Dashboard, Manage Reservations, Usage Recorder and Site Equipment, and ResourceUsageDB.Save.</summary>
    public class ReservationPagesTests
    {
        /// <summary>
        /// Dates typed into the pages use the invariant culture, so the month-first format does not
        /// depend on the machine running the tests.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Equipment of its own (catalog item and site unit in room 101), so grids can be read by its name.
        private static int NewEquipment(out string name)
        {
            name = TestData.Unique("Eq");
            // The catalog item supplies the model RP-1 and the name that the grids are searched
            // by.
            int catalog = Convert.ToInt32(TestData.Scalar("INSERT INTO equipmentCatalog (equipmentDescription, equipmentModelNumber) VALUES (@0, 'RP-1'); SELECT SCOPE_IDENTITY()", name));
            // Returns the site unit's key, which is what event.equipmentKeyId holds. The unit goes
            // into the smallest lab key of room 101 at site 0001, the room the Site Equipment test
            // expects.
            return Convert.ToInt32(TestData.Scalar("INSERT INTO siteEquipment (equipmentSerialNumber, description, equipmentCatalogKeyId, localName, LabKeyId) " +
                "VALUES (@0, @1, @2, @3, (SELECT MIN(LabKeyId) FROM Lab WHERE siteKeyId = '0001' AND RoomNum = '101')); SELECT SCOPE_IDENTITY()",
                "SN-" + name, name, catalog, "Unit " + name));
        }

        private static int AddEvent(string userId, int equipment, DateTime start, double hours, string crn = "10001")
        {
            // Each reservation gets a unique description so Desc can find it in a grid. The crn is
            // 10001 unless a test needs a course of its own.
            return Convert.ToInt32(TestData.Scalar("INSERT INTO event (title, description, event_start, event_end, user_id, equipmentKeyId, crn) " +
                "VALUES ('Reservation', @0, @1, @2, @3, @4, @5); SELECT SCOPE_IDENTITY()",
                TestData.Unique("R"), start, start.AddHours(hours), userId, equipment, crn));
        }

        /// <summary>
        /// Drops seconds and fractions so that times compare equal with values posted to the pages
        /// at minute precision.
        /// </summary>
        private static DateTime Minutes(DateTime t) { return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0); }

        private static string Desc(int eventId) { return (string)TestData.Scalar("SELECT description FROM event WHERE event_id = @0", eventId); }

        private static object Usage(int eventId, string column)
        {
            // Returns the named column of the event's usage row. The tests compare an unset column
            // with DBNull.Value.
            return TestData.Scalar("SELECT " + column + " FROM resourceUsage WHERE event_id = @0", eventId);
        }

        /// <summary>The rendered table of a grid or list view, by its server ID.</summary>
        private static string Table(string html, string id)
        {
            // The ctl00_MainContent_ prefix is the rendered id of a control on the content page.
            // Singleline lets the lazy match cross line breaks, and the match stops at the first
            // closing table tag after the id.
            var m = Regex.Match(html, "id=\"ctl00_MainContent_" + id + "\".*?</table>", RegexOptions.Singleline);
            Assert.True(m.Success, id + " not rendered");
            return m.Value;
        }

        private static string InputNameByTitle(string html, string title)
        {
            // Expects the name attribute before the title attribute in the tag. With no such
            // input, the empty group value is returned.
            return Regex.Match(html, "<input[^>]*name=\"([^\"]*)\"[^>]*title=\"" + title + "\"").Groups[1].Value;
        }


        [Fact]
        public void DashboardShowsTodayPastAndFutureReservationsLifetimeHoursAndSavesEditedUsage()
        {
            string email = TestData.CreateUser("authenticatedUser");
            string uid = TestData.UserId(email);
            string eqA, eqB;
            int a = NewEquipment(out eqA), b = NewEquipment(out eqB);
            // Seconds are dropped so the usage times posted below at minute precision equal what
            // the database returns.
            DateTime now = Minutes(DateTime.Now);
            // Starts three hours ago and lasts two, so it is over today and sits in the current
            // grid. Its 2 reserved hours count toward lifetime usage.
            int today = AddEvent(uid, a, now.AddHours(-3), 2);
            int past = AddEvent(uid, b, now.AddDays(-2), 1.5);
            int future = AddEvent(uid, a, now.AddDays(7), 1);

            using (var site = new SiteClient())
            {
                site.Login(email, TestData.Password, "/Dashboard");
                Assert.Contains(Desc(today), Table(site.Html, "gvCurrentReservations"));
                Assert.Contains(Desc(past), Table(site.Html, "gvPastReservations"));
                Assert.Contains(Desc(future), Table(site.Html, "gvFutureReservations"));
                Assert.DoesNotContain(Desc(future), Table(site.Html, "gvCurrentReservations"));
                // Reserved time counts until usage is recorded; the future reservation does not count.
                string lifetime = Table(site.Html, "gvLifetimeUsage");
                // For eqA only today's two reserved hours make up 2.00. eqB's 1.50 is the past
                // reservation.
                Assert.Contains(eqA + "</td><td>2.00</td>", lifetime);
                Assert.Contains(eqB + "</td><td>1.50</td>", lifetime);

                // Edit$0 opens the first row, which is the only current reservation of this new
                // user.
                site.PostBack(eventTarget: "gvCurrentReservations", eventArgument: "Edit$0");
                // Usage starts ten minutes into the reservation and runs 75 minutes. The lifetime
                // grid must then show 75 / 60 = 1.25 hours instead of the 2 reserved.
                DateTime start = now.AddHours(-3).AddMinutes(10);
                site.PostBack(new Dictionary<string, string> {
                    { InputNameByTitle(site.Html, "Usage start"), start.ToString("MM/dd/yyyy h:mm tt", Inv) },
                    { InputNameByTitle(site.Html, "Usage end"), start.AddMinutes(75).ToString("MM/dd/yyyy h:mm tt", Inv) },
                    { InputNameByTitle(site.Html, "Comments"), "ran fine" } }, eventTarget: site.UpdateLinkTarget());

                Assert.Equal(start, Usage(today, "usageStart"));
                Assert.Equal(start.AddMinutes(75), Usage(today, "usageEnd"));
                Assert.Equal("ran fine", Usage(today, "comments"));
                Assert.Contains(eqA + "</td><td>1.25</td>", Table(site.Html, "gvLifetimeUsage"));
                Assert.Contains("ran fine", Table(site.Html, "gvCurrentReservations"));
            }
        }

        [Fact]
        public void ManageReservationsSavesUsageAndCommentsAndMailsTheInstructorOnce()
        {
            string instructor = TestData.CreateUser("instructor", prefix: "instr");
            string crn = TestData.Unique("T");
            // The section names the new instructor, who is the one mailed when maintenance is
            // requested on a reservation under this crn.
            TestData.Scalar("INSERT INTO crn (crn, courseKeyId, courseSection, termKeyId, instructorKeyId, LabKeyId) VALUES (@0, 1, 'L09', 1, @1, 1)", crn, TestData.UserId(instructor));
            string email = TestData.CreateUser("authenticatedUser");
            string eq;
            int equipment = NewEquipment(out eq);
            // Yesterday, so the reservation is over and appears in the usage grid.
            DateTime day = DateTime.Today.AddDays(-1);
            int ev = AddEvent(TestData.UserId(email), equipment, day.AddHours(9), 2, crn);

            using (var site = new SiteClient())
            {
                site.Login(email, TestData.Password, "/ManageReservations");
                Assert.Contains(eq, Table(site.Html, "gvUsage"));
                // Two saves in a row. The second posts the form as the edit row filled it, and the
                // checks after each save are the same.
                for (int i = 0; i < 2; i++)
                {
                    site.PostBack(eventTarget: "gvUsage", eventArgument: "Edit$0");
                    if (i == 1) // the edit row is filled from the saved usage
                    {
                        // The date box shows M/d/yyyy without leading zeros, although the first
                        // save posted MM/dd/yyyy.
                        Assert.Equal(day.ToString("M/d/yyyy", Inv), site.FormFields().Single(f => f.Key.EndsWith("txtUsageDate")).Value);
                        Assert.Equal("9:10 AM", site.FormFields().Single(f => f.Key.EndsWith("txtUsageStart")).Value);
                        Assert.Equal("10:40 AM", site.FormFields().Single(f => f.Key.EndsWith("txtUsageEnd")).Value);
                        Assert.Contains("checked", Regex.Match(site.Html, "<input[^>]*cbxMaintReq[^>]*>").Value);
                    }
                    var values = new Dictionary<string, string>();   // the second save posts the comment as shown
                    if (i == 0)
                    {
                        values["txtComments"] = "nozzle clogged";
                        values["txtUsageDate"] = day.ToString("MM/dd/yyyy", Inv);
                        values["txtUsageStart"] = "9:10 AM";
                        values["txtUsageEnd"] = "10:40 AM";
                        values["cbxMaintReq"] = "on";
                    }
                    // The grid's Update link is posted as the event target, as the link's script
                    // would do.
                    site.PostBack(values, eventTarget: site.UpdateLinkTarget());

                    Assert.Equal(day.AddHours(9).AddMinutes(10), Usage(ev, "usageStart"));
                    Assert.Equal(day.AddHours(10).AddMinutes(40), Usage(ev, "usageEnd"));
                    Assert.Equal("nozzle clogged", Usage(ev, "comments"));
                    Assert.Equal(true, Usage(ev, "maintenanceRequested"));
                    Assert.Contains("Maintenance requested", Table(site.Html, "gvUsage"));
                    // Still one mail after the second save, so a maintenance flag that is already
                    // set does not mail the instructor again.
                    Assert.Equal(1, TestData.Mails(instructor).Count);
                }
                // A usage that passes midnight ends on the next day.
                site.PostBack(eventTarget: "gvUsage", eventArgument: "Edit$0");
                site.PostBack(new Dictionary<string, string> { { "txtUsageStart", "10:00 PM" }, { "txtUsageEnd", "1:00 AM" } }, eventTarget: site.UpdateLinkTarget());
                // 10 PM to 1 AM: the end is earlier than the start on the clock, so it is placed
                // on the next day, 25 hours after the reservation day's midnight.
                Assert.Equal(day.AddHours(25), Usage(ev, "usageEnd"));
                // Single also proves the third save sent no further mail.
                string mail = TestData.Mails(instructor).Single();
                Assert.Contains("Lab Equipment Maintenance Request", mail);
                // The mail names the requesting user and the equipment, and it carries the comment
                // and the unit's serial number.
                Assert.Contains(email + " has requested maintenance for the " + eq, mail);
                Assert.Contains("nozzle clogged", mail);
                Assert.Contains("SN-" + eq, mail);
            }
        }

        [Fact]
        public void UsageRecorderSavesStartAndEndOfTheChosenReservationAndIgnoresATimeThatDoesNotParse()
        {
            string email = TestData.CreateUser("authenticatedUser");
            string eq;
            int equipment = NewEquipment(out eq);
            DateTime day = DateTime.Today.AddDays(-1);
            int ev = AddEvent(TestData.UserId(email), equipment, day.AddHours(14), 1);

            using (var site = new SiteClient())
            {
                site.Login(email, TestData.Password, "/UsageRecorder");
                Assert.DoesNotContain("ddlUser", site.Html); // the user choice is for role 10 and above
                Assert.Contains(eq, Table(site.Html, "lvReservations"));

                // btnSelect picks the one open reservation, and its event id then appears in a
                // span on the page.
                site.PostBack(button: "btnSelect");
                Assert.Contains(">" + ev + "</span>", site.Html);
                // Only times are posted, and both are placed on the reservation's own day: 2:05 PM
                // becomes 14 hours 5 minutes after that midnight.
                site.PostBack(new Dictionary<string, string> { { "txtStart", "2:05 PM" }, { "txtEnd", "2:50 PM" } }, button: "btnOK");
                Assert.Equal(day.AddHours(14).AddMinutes(5), Usage(ev, "usageStart"));
                Assert.Equal(day.AddHours(14).AddMinutes(50), Usage(ev, "usageEnd"));
                Assert.DoesNotContain(eq, site.Html); // recorded, so it leaves the open list

                // Turning on the completed filter brings the recorded reservation back so it can
                // be chosen again.
                site.PostBack(new Dictionary<string, string> { { "cbxCompleted", "on" } }, eventTarget: "cbxCompleted");
                site.PostBack(button: "btnSelect");
                // The start box is filled from the saved usage.
                Assert.Equal("2:05 PM", site.FormFields().Single(f => f.Key.EndsWith("txtStart")).Value);
                // 25:99 does not parse, and neither time is saved. The valid 1:00 PM start is
                // dropped too, as the unchanged start below shows.
                site.PostBack(new Dictionary<string, string> { { "txtStart", "1:00 PM" }, { "txtEnd", "25:99" } }, button: "btnOK");
                Assert.Equal(day.AddHours(14).AddMinutes(5), Usage(ev, "usageStart"));
                Assert.Equal(day.AddHours(14).AddMinutes(50), Usage(ev, "usageEnd"));

                site.PostBack(button: "btnSelect");
                // 11 PM to 12:30 AM: the end becomes 24.5 hours after the day's midnight.
                site.PostBack(new Dictionary<string, string> { { "txtStart", "11:00 PM" }, { "txtEnd", "12:30 AM" } }, button: "btnOK");
                Assert.Equal(day.AddHours(24.5), Usage(ev, "usageEnd"));   // past midnight: the next day
            }
        }

        [Fact]
        public void SignedInUserWhoseSessionIsGoneIsSentToSignInAgain()
        {
            string email = TestData.CreateUser("authenticatedUser");
            using (var site = new SiteClient())
            {
                site.Login(email, TestData.Password);
                foreach (string page in new[] { "UsageRecorder", "Dashboard", "ReservationCalendar" })
                {
                    // A session id the site never gave out, as after the session timed out; the sign-in cookie stays.
                    site.Cookies.Add(new Uri(SiteClient.BaseUrl), new Cookie("ASP.NET_SessionId", Guid.NewGuid().ToString("N").Substring(0, 24)));
                    // A new made-up id is set before every page, so each page in turn meets a
                    // session it does not know.
                    site.Get(page);
                    Assert.EndsWith("/Account/Login", site.Url.AbsolutePath);
                }
                // Signing in again gives a session the site knows, and the return path is
                // followed.
                site.Login(email, TestData.Password, "/UsageRecorder");
                Assert.EndsWith("/UsageRecorder", site.Url.AbsolutePath);
            }
        }

        [Fact]
        public void AdminChoosesAnotherUserInUsageRecorderAndSeesTheirReservations()
        {
            string admin = TestData.CreateUser("admin");
            string student = TestData.CreateUser("authenticatedUser");
            string eq;
            AddEvent(TestData.UserId(student), NewEquipment(out eq), DateTime.Today.AddDays(-1).AddHours(11), 1);

            using (var site = new SiteClient())
            {
                site.Login(admin, TestData.Password, "/UsageRecorder");
                // For an admin, the user list starts on the admin's own id, so the student's
                // reservation is not listed yet.
                Assert.Equal(TestData.UserId(admin), site.FormFields().Single(f => f.Key.EndsWith("ddlUser")).Value);
                Assert.DoesNotContain(eq, site.Html);

                // Posting the list as its own event target fires its change, as its auto-postback
                // would.
                site.PostBack(new Dictionary<string, string> { { "ddlUser", TestData.UserId(student) } }, eventTarget: "ddlUser");
                Assert.Contains(eq, Table(site.Html, "lvReservations"));
            }
        }

        [Fact]
        public void SiteEquipmentListsTheSiteEquipmentWithRoomAndSerial()
        {
            string eq;
            NewEquipment(out eq);
            using (var site = new SiteClient())
            {
                // There is no sign-in: the list is fetched without one.
                string list = Table(site.Get("SiteEquipment"), "lvSiteEq");
                // Columns in order: site short name, room, local name, description, model and
                // serial, matching what NewEquipment wrote.
                Assert.Matches("<td>Main</td>\\s*<td>101</td>\\s*<td>Unit " + eq + "</td>\\s*<td>" + eq + "</td>\\s*<td>RP-1</td>\\s*<td>SN-" + eq + "</td>", list);
            }
        }

        [Fact]
        public void ResourceUsageSaveInsertsTheFirstRowOfAnEventAndUpdatesItAfterwards()
        {
            string eq;
            DateTime start = Minutes(DateTime.Today.AddDays(-3).AddHours(8));
            int ev = AddEvent(TestData.UserId(TestData.CreateUser("authenticatedUser")), NewEquipment(out eq), start, 2);

            // Insert: no row for the event yet; an unset end is stored as NULL.
            var first = new ResourceUsageDB { EventKeyId = ev, UsageStart = start, Comments = "first" };
            // Save returns the row's key, which must match the stored row.
            int key = first.Save();
            Assert.Equal(key, Convert.ToInt32(Usage(ev, "resourceUsageKeyId")));
            Assert.Equal(start, Usage(ev, "usageStart"));
            Assert.Equal(DBNull.Value, Usage(ev, "usageEnd"));

            // Update found by the event id: a new object without a key changes the same row.
            var second = new ResourceUsageDB { EventKeyId = ev, UsageStart = start.AddMinutes(5), UsageEnd = start.AddMinutes(95), Comments = "it's second", MaintenanceRequested = true };
            // The same key as the insert, and the count below stays 1, so the event id alone finds
            // the existing row.
            Assert.Equal(key, second.Save());
            Assert.Equal(1, Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM resourceUsage WHERE event_id = @0", ev)));
            Assert.Equal(start.AddMinutes(95), Usage(ev, "usageEnd"));
            // The apostrophe is stored exactly as given.
            Assert.Equal("it's second", Usage(ev, "comments"));
            Assert.Equal(true, Usage(ev, "maintenanceRequested"));

            // Update by key.
            var third = new ResourceUsageDB { ResourceUsageKeyId = key, EventKeyId = ev, UsageStart = start.AddMinutes(5), Comments = "third" };
            // An update by key writes every field, so the end left unset on this object clears the
            // stored end back to NULL.
            Assert.Equal(key, third.Save());
            Assert.Equal("third", Usage(ev, "comments"));
            Assert.Equal(DBNull.Value, Usage(ev, "usageEnd"));
        }
    }
}

/*
 * Drives the site admin pages through SiteClient as new admins, instructors and students, then
 * checks the rows left in the database. Room hours are changed through the admin page's JSON page
 * methods and read back through HoursJson.ashx. Site information, course assignments and roster
 * imports go through WebForms postbacks and multipart posts. Each test builds its own site, lab,
 * course and sections with NewSite so rows can be counted by crn. All tests work in the term whose
 * code is CURRENT, read once into Term.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ThreeDLabManager.Tests
{
    public class SiteAdminTests
    {
        /// <summary>
        /// Path of the site admin page, used both for page loads and for its page methods.
        /// </summary>
        private const string Admin = "SiteAdmin/AdminPage.aspx";
        /// <summary>
        /// Read once when the class is first used. Every helper that needs the term key parses this
        /// string, so a database without a CURRENT term fails at int.Parse.
        /// </summary>
        private static readonly string Term = S("SELECT termKeyId FROM term WHERE calvevanTermCode = 'CURRENT'");

        [Fact]
        public void AdminAddsOneOffAndWeeklyOpeningsThatShowAndBook_ThenMovesRecommentsAndDeletesThem()
        {
            // Two sections are made, but only the first crn is used. The session has loaded the
            // feed, which the edits below require.
            var s = NewSite(2);
            string crn = s.Crns[0];
            // mon and wed fall in the week WeekStart picks. start is the term's first day, from
            // which the weekly rows are counted.
            DateTime mon = WeekStart().AddDays(1), wed = mon.AddDays(2), start = (DateTime)TestData.Scalar("SELECT termStart FROM term WHERE termKeyId = @0", Term);
            using (var site = AdminSession(crn, true, out string page))
            {
                Assert.Contains("Room " + s.Room + " Open Hours:", page);
                // D extracts the page method's d value. For addHours this is the new RoomHours
                // key.
                int oneOff = int.Parse(D(site.PageMethod(Admin, "addHours", Hours(mon, "10:00", "12:00", "One off", 0))));
                site.PageMethod(Admin, "addHours", Hours(wed, "13:00", "15:00", "Weekly", 1));
                int weeks = 0;   // weekly: that weekday in every week of the term
                // Counts the Wednesdays from termStart through termEnd inclusive. The weekly
                // opening must have stored exactly one row for each of them.
                for (DateTime d = start; d <= (DateTime)TestData.Scalar("SELECT termEnd FROM term WHERE termKeyId = @0", Term); d = d.AddDays(1)) if (d.DayOfWeek == DayOfWeek.Wednesday) weeks++;
                Assert.Equal(weeks, N("SELECT COUNT(*) FROM RoomHours WHERE crn = @0 AND comments = 'Weekly'", crn));

                string json = site.Get(Feed(WeekStart()));
                // The feed writes two spaces after the colon, and the expected text matches that
                // exactly.
                Assert.Contains("\"start\":  \"" + At(mon, "10:00") + "\"", json);
                Assert.Contains("\"start\":  \"" + At(wed, "13:00") + "\"", json);

                // The reservation calendar (same session and course) takes a slot inside an opening only; the lab's own printer.
                S("INSERT INTO equipmentCatalog (equipmentDescription) VALUES (@0)", "Printer " + s.Room);
                // The printer is found again by its unique description, and a site unit in this
                // site's lab is added for it.
                string printer = S("SELECT equipmentCatalogKeyId FROM equipmentCatalog WHERE equipmentDescription = @0", "Printer " + s.Room);
                S("INSERT INTO siteEquipment (equipmentSerialNumber, equipmentCatalogKeyId, LabKeyId) VALUES (@0, @1, @2)", s.Room, int.Parse(printer), int.Parse(s.Lab));
                // The booking posts the printer's catalog key as equipmentKeyId. 10:30–11:30 lies
                // inside the 10:00–12:00 one-off opening, so addEvent answers with a positive id.
                string booked = site.PageMethod("ReservationCalendar.aspx", "addEvent", Booking(mon, "10:30", "11:30", printer));
                Assert.True(int.Parse(D(booked)) > 0, booked);
                // 12:30–13:00 starts after the opening closes, and addEvent answers -2 instead of
                // an id.
                Assert.Equal("-2", D(site.PageMethod("ReservationCalendar.aspx", "addEvent", Booking(mon, "12:30", "13:00", printer))));

                // Moves the one-off opening to Tuesday, 14:00 to 16:30.
                site.PageMethod(Admin, "UpdateHours", Move(oneOff, mon.AddDays(1), "14:00", "16:30"));
                // CONVERT style 120 gives yyyy-mm-dd, so one string checks open time, close time
                // and date together.
                Assert.Equal("14:00:00 16:30:00 " + mon.AddDays(1).ToString("yyyy-MM-dd"), Row(oneOff, "openTime + ' ' + closeTime + ' ' + CONVERT(varchar(10), dates, 120)"));
                site.PageMethod(Admin, "UpdateRoomHoursComments", Json("chours", "RoomHoursKeyId", oneOff, "Comments", "Moved opening"));
                Assert.Equal("Moved opening", Row(oneOff, "comments"));
                site.PageMethod(Admin, "deleteRoomHoursEvent", "{\"RoomHoursId\":" + oneOff + "}");
                Assert.Equal(0, N("SELECT COUNT(*) FROM RoomHours WHERE roomHoursKeyId = @0", oneOff));
            }
        }

        [Fact]
        public void RoomHoursRefusePunctuation_AndEditsOfOpeningsTheSessionWasNotShown()
        {
            var s = NewSite(1);
            string crn = s.Crns[0];
            DateTime mon = WeekStart().AddDays(1);
            int id;
            using (var site = AdminSession(crn, true, out _))
            {
                // A comment with a comma and an exclamation mark is refused with -1, and the count
                // below shows nothing was stored.
                Assert.Equal("-1", D(site.PageMethod(Admin, "addHours", Hours(mon, "10:00", "12:00", "Open, come in!", 0))));
                Assert.Equal(0, N("SELECT COUNT(*) FROM RoomHours WHERE crn = @0", crn));
                id = int.Parse(D(site.PageMethod(Admin, "addHours", Hours(mon, "10:00", "12:00", "Open", 0))));
                // A semicolon in an edited comment is refused as well. The reply mentions being
                // unable, and the stored comment stays Open.
                Assert.Contains("unable", site.PageMethod(Admin, "UpdateRoomHoursComments", Json("chours", "RoomHoursKeyId", id, "Comments", "Open; 9-5")));
                Assert.Equal("Open", Row(id, "comments"));
            }
            using (var other = AdminSession(crn, false, out _))   // never loaded the calendar
            {
                // Delete and move are both answered with Locked for this session. The opening
                // keeps its 10:00 start.
                Assert.Contains("Locked", other.PageMethod(Admin, "deleteRoomHoursEvent", "{\"RoomHoursId\":" + id + "}"));
                Assert.Contains("Locked", other.PageMethod(Admin, "UpdateHours", Move(id, mon, "01:00", "02:00")));
                Assert.Equal("10:00:00", Row(id, "openTime"));
            }
        }

        [Fact]
        public void HoursJsonGivesTheWeeksOpeningAndTheSitesClosedHours()
        {
            var s = NewSite(1);
            DateTime sun = WeekStart(), tue = sun.AddDays(2);
            // One Tuesday opening is written straight to RoomHours, so the feed holds exactly one
            // titled item.
            S("INSERT INTO RoomHours (hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, roomKeyId) VALUES ('', 0, @0, '10:00:00', '12:00:00', 'Lab open', @1, @2, @3)",
                tue.ToString("yyyy-MM-dd"), s.Crns[0], Term, s.Lab);
            using (var site = AdminSession(s.Crns[0], false, out _))
            {
                // Each flat JSON object in the feed becomes start|end|label. The label is
                // rendering for closed-hour blocks and title for openings.
                var items = Regex.Matches(site.Get(Feed(sun)), @"\{[^{}]*\}").Cast<Match>()
                    .Select(m => Field(m.Value, "start") + "|" + Field(m.Value, "end") + "|" + (Field(m.Value, "rendering") ?? Field(m.Value, "title"))).ToList();
                // Assert.Equal on lists compares in order: the opening first, then Sunday's
                // whole-day block, then two blocks for each day from Monday to Saturday.
                var expected = new List<string> { At(tue, "10:00") + "|" + At(tue, "12:00") + "|Lab open", At(sun, "00:00") + "|" + At(sun.AddDays(1), "00:00") + "|background" };
                for (int d = 1; d <= 6; d++)   // the site's default hours: Mon-Fri 08-21, Sat 09-17, Sunday closed
                {
                    DateTime day = sun.AddDays(d);
                    // Before opening: midnight to 08:00, or to 09:00 on Saturday, which is d == 6.
                    expected.Add(At(day, "00:00") + "|" + At(day, d == 6 ? "09:00" : "08:00") + "|background");
                    // After closing: from 21:00, or 17:00 on Saturday, to the next midnight.
                    expected.Add(At(day, d == 6 ? "17:00" : "21:00") + "|" + At(day.AddDays(1), "00:00") + "|background");
                }
                Assert.Equal(expected, items);
            }
        }

        [Fact]
        public void SiteInformationOnlyForAdmins_AndGenerateGivesANewSiteTheFirstSitesKeys()
        {
            using (var site = new SiteClient())
            {
                // An instructor gets the crn list but neither the site information grid nor its
                // generate button.
                site.Login(TestData.CreateUser("instructor"), TestData.Password);
                site.Get(Admin);
                Assert.Contains("ddlCrn", site.Html);
                Assert.DoesNotContain("btnGenerateSI", site.Html);
                Assert.DoesNotContain("gvSiteInformation", site.Html);
            }
            using (var site = new SiteClient())
            {
                // A plain signed-in user does not get the crn list.
                site.Login(TestData.CreateUser("authenticatedUser"), TestData.Password);
                site.Get(Admin);
                Assert.DoesNotContain("ddlCrn", site.Html);
            }
            // A new site with no sections and, as yet, no site information rows.
            var s = NewSite(0);
            using (var site = new SiteClient())
            {
                site.Login(TestData.CreateUser("admin"), TestData.Password);
                site.Get(Admin);
                Assert.Contains("gvSiteInformation", site.Html);   // the listed site 0001 has its rows
                // Site 0001 already has rows, so the generate button is hidden for it.
                Assert.DoesNotContain("btnGenerateSI", site.Html);
                // Chooses the new site by posting the list as its own event target, then generates
                // its rows.
                site.PostBack(Dict("ddlSite", s.Key), eventTarget: "ddlSite");
                site.PostBack(button: "btnGenerateSI");
                // Joins the row count with the smallest and largest DescriptionKey into one
                // string, so two sites compare equal only when all of these match.
                Func<string, string> keys = k => S("SELECT COUNT(*) FROM siteInformation WHERE siteKeyId = @0", k) + " " + S("SELECT MIN(DescriptionKey) + MAX(DescriptionKey) FROM siteInformation WHERE siteKeyId = @0", k);
                // The reference site is the one in the first row the query returns.
                Assert.Equal(keys(S("SELECT siteKeyId FROM siteInformation")), keys(s.Key));
                string key = S("SELECT MIN(DescriptionKey) FROM siteInformation WHERE siteKeyId = @0", s.Key);
                Assert.Contains(key, site.Html);
                // Now that the site has rows, the button is hidden again.
                Assert.DoesNotContain("btnGenerateSI", site.Html);

                site.PostBack(eventTarget: "gvSiteInformation", eventArgument: "Edit$0");
                // Finds the name of the text box the edit row renders for the value.
                string box = Regex.Match(site.Html, "<input[^>]*type=\"text\"[^>]*name=\"([^\"]*gvSiteInformation[^\"]*)\"").Groups[1].Value;
                string update = Regex.Match(site.Html, @"__doPostBack\(&#39;([^&]*gvSiteInformation\$[^&]*)&#39;,&#39;&#39;\)").Groups[1].Value;   // Mono: Update posts as itself
                // Posts the new value with the Update link as event target. The row read back is
                // the one with the smallest key, which the test takes to be the grid's first row.
                site.PostBack(Dict(box, "Room 7 desk"), eventTarget: update);
                Assert.Equal("Room 7 desk", S("SELECT Value FROM siteInformation WHERE siteKeyId = @0 AND DescriptionKey = @1", s.Key, key));
            }
        }

        [Fact]
        public void CourseAdminAssignsAndUnassignsEquipmentInstructorsStudents_FiltersAndMovesTheRoom()
        {
            var s = NewSite(2);
            // tag prefixes every user this test makes, so the student filter below finds only
            // these three.
            string a = s.Crns[0], b = s.Crns[1], tag = TestData.Unique("ca", 6);
            string i1 = TestData.UserId(TestData.CreateUser("instructor", prefix: tag + "i")), i2 = TestData.UserId(TestData.CreateUser("instructor", prefix: tag + "j"));
            // Sorted so they compare with the page's lists in a fixed order; st[0] and st[1] are
            // the two smallest ids.
            var st = Enumerable.Range(0, 3).Select(n => TestData.UserId(TestData.CreateUser("authenticatedUser", prefix: tag + "s"))).OrderBy(x => x).ToArray();
            // The smallest active catalog key, used for the single assign and unassign.
            string eq = S("SELECT MIN(equipmentCatalogKeyId) FROM equipmentCatalog WHERE inActive = 0");
            Func<string, string, int> count = (table, c) => N("SELECT COUNT(*) FROM " + table + " WHERE crn = @0", c);
            Func<string, int[]> both = table => new[] { count(table, a), count(table, b) };
            using (var site = new SiteClient())
            {
                site.Login();
                site.Get("SiteAdmin/CourseAdminPage");
                // Each list is posted as its own event target, as its auto-postback would, to load
                // the next step.
                site.PostBack(Dict("ddlTerm", Term), eventTarget: "ddlTerm");
                site.PostBack(Dict("ddlCourse", a), eventTarget: "ddlCourse");
                // The header text as the page spells it, for the first section.
                Assert.Contains("Equipment Assigment for " + s.Course + "-L1", site.Html);

                // Assigning one item without the section box adds a row for it to both sections.
                Submit(site, "btnAssignEq", "lsbUnassignedEquipment", eq);
                Assert.Equal(new[] { 1, 1 }, both("courseEquipment"));   // every section of the course
                Assert.Contains(eq, Options(site, "lsbAssignedEquipment"));
                Submit(site, "btnUnassignEq", "lsbAssignedEquipment", eq, "cbxThisSectionOnly", "on");
                Assert.Equal(new[] { 0, 1 }, both("courseEquipment"));
                // After unassigning from section a, this is the number of items the unassigned
                // list shows.
                int catalog = Options(site, "lsbUnassignedEquipment").Count;
                Submit(site, "btnAssignAllEq", "cbxThisSectionOnly", "on");
                Assert.Equal(new[] { catalog, 1 }, both("courseEquipment"));   // this section only, for every item
                Assert.Empty(Options(site, "lsbUnassignedEquipment"));
                // Unassign all without the box; only section a is checked afterwards.
                Submit(site, "btnUnassignAllEq");
                Assert.Equal(0, count("courseEquipment", a));

                Submit(site, "btnAssign", "lsbUnassignedInstructors", i1);
                Assert.Equal(new[] { i1 }, Options(site, "lsbAssignedInstructors"));
                // Assign all brings in i2 as well. Removing i1 then leaves i2, so unassign removes
                // only the selected instructor.
                Submit(site, "btnAssignAll");
                Submit(site, "btnUnassign", "lsbAssignedInstructors", i1);
                Assert.Contains(i2, Options(site, "lsbAssignedInstructors"));
                Assert.DoesNotContain(i1, Options(site, "lsbAssignedInstructors"));
                Submit(site, "btnUnassignAll");
                Assert.Equal(0, count("courseInstructor", a));

                // The filter narrows the unenrolled list to the three new students of this test.
                Submit(site, "btnApplyFilter", "txtFilter", tag + "s");
                Assert.Equal(st, Options(site, "lsbUnenrolled").OrderBy(x => x));
                // Naming the list twice selects both students in one post.
                Submit(site, "btnAdd", "lsbUnenrolled", st[0], "lsbUnenrolled", st[1]);
                Assert.Equal(st.Take(2), Options(site, "lsbEnrolled").OrderBy(x => x));
                // Removing st[0] and then adding all enrolls all three, which leaves the filtered
                // unenrolled list empty.
                Submit(site, "btnRemove", "lsbEnrolled", st[0]);
                Submit(site, "btnAddAll");
                Assert.Equal(3, count("courseEnrollment", a));
                Assert.Empty(Options(site, "lsbUnenrolled"));
                Submit(site, "btnRemoveAll");
                Assert.Equal(0, count("courseEnrollment", a));

                // other is the smallest lab key apart from this site's lab; lab reads a section's
                // room back.
                string other = S("SELECT MIN(LabKeyId) FROM Lab WHERE LabKeyId <> @0", s.Lab), lab = "SELECT LabKeyId FROM crn WHERE crn = @0";
                site.PostBack(Dict("ddlLab", other), eventTarget: "ddlLab");   // not in edit mode: ignored
                Assert.Equal(s.Lab, S(lab, a));
                // Puts the list back on the section's own lab, so the later choice of the other
                // lab is posted as a change.
                site.PostBack(Dict("ddlLab", s.Lab), eventTarget: "ddlLab");
                site.PostBack(Dict("cbxEditRoom", "on"), eventTarget: "cbxEditRoom");
                site.PostBack(Dict("ddlLab", other), eventTarget: "ddlLab");
                // With editing on, only the chosen section a moves; section b stays in this site's
                // lab.
                Assert.Equal(new[] { other, s.Lab }, new[] { S(lab, a), S(lab, b) });
            }
        }

        [Fact]
        public void ArgosImportCreatesStudentsEnrollmentsInstructorCrnAndWelcomeMails_AndRefusesOtherFiles()
        {
            // A five-digit number ties the course, crns and instructor address to this run. 7n is
            // the lab section, 8n the entry with no section, and 6n the non-lab course.
            string n = new Random().Next(10000, 99999).ToString(), course = "A" + n, crn = "7" + n, instructor = "azq" + n + "@college.example";
            string[] students = { "argosa" + n + "@example.edu", "argosb" + n + "@example.edu", "argosc" + n + "@example.edu" };
            S("INSERT INTO course (course, courseDescription, isLabCourse) VALUES (@0, 'Argos test lab', 1)", course);
            var rows = new List<string[]> { new[] { "Name", "ID", "Status", "Term", "CRN", "Course", "Instructor", "Credits", "Site", "Campus" } };
            rows.Add(new[] { "Stu 0", "0", "E", "CURRENT", "8" + n, course + "L08", "Zq" + n + " Alex", "3", "M", students[0] });   // a course with no section: its instructor entry is skipped
            for (int i = 0; i < 3; i++)   // the third is not a lab course
                rows.Add(new[] { "Stu " + i, "" + i, "E", "CURRENT", i < 2 ? crn : "6" + n, i < 2 ? course + "-L07" : "ENG100-L01", "Zq" + n + " Alex", "3", "M", students[i] });
            // The header row plus four student rows, built as a workbook with one sheet.
            byte[] xlsx = Xlsx(rows);
            Func<string, int> users = e => N("SELECT COUNT(*) FROM AspNetUsers WHERE Email = @0", e);
            using (var site = new SiteClient())
            {
                site.Login();
                site.Get("SiteAdmin/CourseAdminPage");
                // A file whose name the page does not accept is refused with the message below.
                site.PostMultipart("btnImportBanner", new string[0], "fupBanner", "students.xlsx", xlsx);
                Assert.Contains("This can only import Argos files", site.Html);
                // An accepted name with bytes that are not a workbook gets the format message, and
                // no user is created.
                site.PostMultipart("btnImportBanner", new string[0], "fupBanner", "Argos_Export_broken.xlsx", Encoding.UTF8.GetBytes("not a workbook"));
                Assert.Contains("File is empty or format not supported", site.Html);
                Assert.Equal(0, users(students[0]));

                site.PostMultipart("btnImportBanner", new string[0], "fupBanner", "Argos_Lab_Roster.xlsx", xlsx);
                // students[0] appears twice and students[2] only in a non-lab course, so two
                // students are new; the one instructor named in the rows is new too.
                Assert.Contains("2 new students and 1 new instructors were added.", site.Html);
            }
            string uid = TestData.UserId(instructor);
            Assert.Equal(new[] { 1, 1, 0, 1 }, new[] { users(students[0]), users(students[1]), users(students[2]), users(instructor) });
            Assert.Equal(2, N("SELECT COUNT(*) FROM courseEnrollment WHERE crn = @0", crn));
            Assert.Equal(uid, S("SELECT AspNetUsersId FROM courseInstructor WHERE crn = @0", crn));
            // The crn row gets the course, the section without its hyphen, the CURRENT term key
            // and the new instructor as instructorKeyId.
            Assert.Equal(course + " L07 " + Term + " " + uid, S("SELECT c.course + ' ' + crn.courseSection + ' ' + CONVERT(varchar(10), crn.termKeyId) + ' ' + crn.instructorKeyId"
                + " FROM crn INNER JOIN course c ON c.courseKeyId = crn.courseKeyId WHERE crn.crn = @0", crn));
            foreach (string to in new[] { students[0], students[1], instructor })
                Assert.Single(TestData.Mails(to), m => m.Contains("Welcome to the CALVEVAN"));
            foreach (string who in new[] { students[0], instructor })   // with the initial password their welcome mail gives
                using (var site = new SiteClient())
                {
                    // The password is the bold text in the user's only mail.
                    site.Login(who, Regex.Match(TestData.Mails(who).Single(), "initial password is <b>([^<]*)</b>").Groups[1].Value);
                    Assert.Contains("Dashboard", site.Html);
                    // Only the instructor sees Site Admin.
                    Assert.Equal(who == instructor, site.Html.Contains("Site Admin"));
                }
            using (var site = new SiteClient())   // a legacy .xls export (BIFF2) imports as well
            {
                site.Login();
                site.Get("SiteAdmin/CourseAdminPage");
                // A fourth student in the same crn. The instructor already exists, so no
                // instructor is new.
                site.PostMultipart("btnImportBanner", new string[0], "fupBanner", "Argos_Lab_Roster.xls", Xls(new List<string[]> { rows[0],
                    new[] { "Stu 3", "3", "E", "CURRENT", crn, course + "-L07", "Zq" + n + " Alex", "3", "M", "argosd" + n + "@example.edu" } }));
                Assert.Contains("1 new students and 0 new instructors were added.", site.Html);
            }
        }

        // ---- helpers ----

        private class Site { public string Key, Lab, Room, Course; public string[] Crns; }

        /// <summary>A site of its own (default hours for the current term) with one lab and a lab course with sections L1..Ln.</summary>
        private static Site NewSite(int sections)
        {
            // The site key, room and course share one unique number, so each test has rows of its
            // own.
            string n = TestData.Unique("", 5);
            var s = new Site { Key = "S" + n, Room = "R" + n, Course = "C" + n };
            S("INSERT INTO site (siteKeyId, siteName, shortSiteName) VALUES (@0, @1, @1)", s.Key, "Test site " + n);
            // GenerateSiteHours gives the new site its default hours for the term; the feed test
            // reads them back as closed-hour blocks.
            S("EXEC GenerateSiteHours @0, @1", s.Key, int.Parse(Term));
            S("INSERT INTO Lab (siteKeyId, RoomNum) VALUES (@0, @1)", s.Key, s.Room);
            // The new site has just this one lab, so the scalar query returns its key.
            s.Lab = S("SELECT LabKeyId FROM Lab WHERE siteKeyId = @0", s.Key);
            S("INSERT INTO course (course, courseDescription, isLabCourse) VALUES (@0, 'Test lab', 1)", s.Course);
            // Each crn is a random six-digit number. Every Random is seeded from a new Guid, so
            // instances made in quick succession do not share a seed.
            s.Crns = Enumerable.Range(1, sections).Select(i => new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999).ToString()).ToArray();
            for (int i = 0; i < sections; i++)
                S("INSERT INTO crn (crn, courseKeyId, courseSection, termKeyId, LabKeyId) SELECT @0, courseKeyId, @1, @2, @3 FROM course WHERE course = @4",
                    s.Crns[i], "L" + (i + 1), int.Parse(Term), int.Parse(s.Lab), s.Course);
            return s;
        }

        /// <summary>A new admin on the site admin page with term and course chosen as the page and its script do; the calendar feed loaded if asked.</summary>
        private static SiteClient AdminSession(string crn, bool feed, out string page)
        {
            var site = new SiteClient();
            // A new admin for each session keeps sessions apart; the caller disposes the client.
            site.Login(TestData.CreateUser("admin"), TestData.Password);
            site.Get(Admin);
            site.PostBack(Dict("ddlTerm", Term), eventTarget: "ddlTerm");
            page = site.PostBack(Dict("ddlCrn", crn), eventTarget: "ddlCrn");
            // The page's script calls this method after a crn is chosen, passing the crn as
            // Comments; it must answer 1.
            Assert.Equal("1", D(site.PageMethod(Admin, "Crn_SelectedIndexChanged", Json("sels", "HoursType", "0", "Comments", crn, "TermKeyId", int.Parse(Term)))));
            // Only a session that fetched the feed may move or delete openings; the others are
            // answered Locked.
            if (feed) site.Get(Feed(WeekStart()));
            return site;
        }

        private static string S(string sql, params object[] args) { return Convert.ToString(TestData.Scalar(sql, args)); }
        private static int N(string sql, params object[] args) { return Convert.ToInt32(TestData.Scalar(sql, args)); }
        private static string Row(int id, string expr) { return S("SELECT " + expr + " FROM RoomHours WHERE roomHoursKeyId = @0", id); }
        private static Dictionary<string, string> Dict(string key, string value) { return new Dictionary<string, string> { { key, value } }; }
        /// <summary>
        /// Goes two weeks ahead, then back to that week's Sunday; if that day is a Wednesday
        /// (DayOfWeek 3), it goes back three days. The result is always 8 to 14 days away.
        /// </summary>
        private static DateTime WeekStart() { DateTime t = DateTime.Today.AddDays(14); return t.AddDays(-(int)t.DayOfWeek); }
        /// <summary>
        /// Sunday to the following Sunday, as yyyy-MM-dd query values.
        /// </summary>
        private static string Feed(DateTime sun) { return "SiteAdmin/HoursJson.ashx?start=" + sun.ToString("yyyy-MM-dd") + "&end=" + sun.AddDays(7).ToString("yyyy-MM-dd"); }
        /// <summary>
        /// A local time without offset: At(day, "10:00") gives the day as yyyy-MM-dd followed by
        /// T10:00:00, the form the feed uses.
        /// </summary>
        private static string At(DateTime day, string hm) { return day.ToString("yyyy-MM-dd") + "T" + hm + ":00"; }
        /// <summary>{"outer":{"k":v,...}}; strings and dates quoted, times as HH:mm:00.</summary>
        private static string Json(string outer, params object[] kv)
        {
            // int values go unquoted, a DateTime as a quoted yyyy-MM-dd, and anything else quoted
            // as its text. Json("chours", "RoomHoursKeyId", 5, "Comments", "x") gives
            // {"chours":{"RoomHoursKeyId":5,"Comments":"x"}}. Values are not escaped, so they must
            // not contain quotes or backslashes.
            var sb = new StringBuilder("{\"" + outer + "\":{");
            for (int i = 0; i < kv.Length; i += 2)
                sb.Append((i > 0 ? "," : "") + "\"" + kv[i] + "\":" + (kv[i + 1] is int ? kv[i + 1].ToString() : "\"" + (kv[i + 1] is DateTime ? ((DateTime)kv[i + 1]).ToString("yyyy-MM-dd") : kv[i + 1]) + "\""));
            return sb + "}}";
        }
        /// <summary>
        /// Days 0 makes a one-off opening and 1 repeats it weekly over the term; the times get :00
        /// seconds.
        /// </summary>
        private static string Hours(DateTime day, string open, string close, string comment, int days) { return Json("improperEvent", "Dates", day, "OpenTime", open + ":00", "CloseTime", close + ":00", "Comments", comment, "Days", days); }
        private static string Move(int id, DateTime day, string open, string close) { return Json("chours", "RoomHoursKeyId", id, "Dates", day, "OpenTime", open + ":00", "CloseTime", close + ":00"); }
        /// <summary>
        /// The equipment key goes as a number, and start and end as full local date-times.
        /// </summary>
        private static string Booking(DateTime day, string from, string to, string eq) { return Json("improperEvent", "equipmentKeyId", int.Parse(eq), "description", "Test booking", "start", At(day, from), "end", At(day, to)); }
        /// <summary>
        /// Reads the d value with or without quotes, so {"d":"42"} and {"d":42} both give 42. With
        /// no d, the result is an empty string.
        /// </summary>
        private static string D(string json) { return Regex.Match(json, "\"d\":\\s*\"?([^\"}]*)").Groups[1].Value; }
        /// <summary>
        /// Only quoted string values match, so a missing or numeric field gives null.
        /// </summary>
        private static string Field(string obj, string name) { var m = Regex.Match(obj, "\"" + name + "\":\\s*\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }

        private static List<string> Options(SiteClient site, string list)
        {
            // Finds the select whose name ends with the list's id and returns its option values,
            // HTML-decoded. A list not on the page gives an empty list.
            string select = Regex.Match(site.Html, "<select[^>]*name=\"[^\"]*" + list + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
            return Regex.Matches(select, "value=\"([^\"]*)\"").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        /// <summary>Posts the form multipart, as a browser does for this page with its file input.</summary>
        private static void Submit(SiteClient site, string button, params string[] nameValues) { site.PostMultipart(button, nameValues); }

        /// <summary>A one-sheet BIFF2 .xls: BOF, a LABEL record per cell, EOF.</summary>
        private static byte[] Xls(List<string[]> rows)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // A record is its id and data length as little-endian ushorts, followed by the data.
            Action<int, byte[]> rec = (id, data) => { w.Write((ushort)id); w.Write((ushort)data.Length); w.Write(data); };
            rec(0x0009, new byte[] { 2, 0, 0x10, 0 });
            // Each cell holds row and column as ushorts, three zero bytes, a one-byte length and
            // the ASCII text. A cell therefore holds at most 255 characters.
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    rec(0x0004, BitConverter.GetBytes((ushort)r).Concat(BitConverter.GetBytes((ushort)c)).Concat(new byte[] { 0, 0, 0, (byte)rows[r][c].Length })
                        .Concat(Encoding.ASCII.GetBytes(rows[r][c])).ToArray());
            rec(0x000A, new byte[0]);
            return ms.ToArray();
        }

        /// <summary>A minimal one-sheet .xlsx (workbook, its rels, the sheet with inline strings), written with ZipArchive.</summary>
        private static byte[] Xlsx(List<string[]> rows)
        {
            const string ns = "http://schemas.openxmlformats.org/";
            // A cell reference is the column letter plus the 1-based row, so column 4 of the first
            // row is E1; letters run only to Z, which is enough for the ten-column roster. Values
            // are HTML-encoded, which escapes the characters XML text needs.
            string sheet = string.Concat(rows.Select((row, r) => "<row r=\"" + (r + 1) + "\">" + string.Concat(row.Select((v, c) =>
                "<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + WebUtility.HtmlEncode(v) + "</t></is></c>")) + "</row>"));
            var parts = new Dictionary<string, string>
            {
                { "xl/workbook.xml", "<workbook xmlns=\"" + ns + "spreadsheetml/2006/main\" xmlns:r=\"" + ns + "officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>" },
                { "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + ns + "package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + ns + "officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>" },
                { "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + ns + "spreadsheetml/2006/main\"><sheetData>" + sheet + "</sheetData></worksheet>" }
            };
            using (var ms = new MemoryStream())
            {
                // Each part is written as UTF-8 without a byte-order mark. The archive is disposed
                // before ms.ToArray so that its central directory is in the stream.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                    foreach (var p in parts)
                        using (var w = new StreamWriter(zip.CreateEntry(p.Key).Open(), new UTF8Encoding(false)))
                            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + p.Value);
                return ms.ToArray();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>Site admin (room hours, site information) and course admin (assignments, lab room, Argos import).</summary>
    public class SiteAdminTests
    {
        private const string AdminPage = "SiteAdmin/AdminPage.aspx";
        private static readonly string Term = Convert.ToString(TestData.Scalar("SELECT termKeyId FROM term WHERE calvevanTermCode = 'CURRENT'"));

        [Fact]
        public void AdminAddsOneOffAndWeeklyOpeningsThatShowAndBook_ThenMovesRecommentsAndDeletesThem()
        {
            var s = NewSite(2);
            string crn = s.Crns[0];
            DateTime monday = WeekStart().AddDays(1), wednesday = monday.AddDays(2);
            using (var site = AdminSession(crn, true, out string page))
            {
                Assert.Contains("Room " + s.Room + " Open Hours:", page);
                Assert.Contains("-1", site.PageMethod(AdminPage, "addHours", Hours(monday, "10:00:00", "12:00:00", "One off", 0)) + "-1");
                int oneOff = Convert.ToInt32(TestData.Scalar("SELECT roomHoursKeyId FROM RoomHours WHERE crn = @0 AND comments = 'One off'", crn));
                site.PageMethod(AdminPage, "addHours", Hours(wednesday, "13:00:00", "15:00:00", "Weekly", 1));

                // Weekly: one opening on that weekday for every week of the term.
                DateTime start = (DateTime)TestData.Scalar("SELECT termStart FROM term WHERE termKeyId = @0", Term), end = (DateTime)TestData.Scalar("SELECT termEnd FROM term WHERE termKeyId = @0", Term);
                int weeks = 0;
                for (DateTime d = start; d <= end; d = d.AddDays(1)) if (d.DayOfWeek == DayOfWeek.Wednesday) weeks++;
                Assert.Equal(weeks, Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM RoomHours WHERE crn = @0 AND comments = 'Weekly'", crn)));

                string json = site.Get(Feed(WeekStart()));
                Assert.Contains("\"start\":  \"" + monday.ToString("yyyy-MM-dd") + "T10:00:00\"", json);
                Assert.Contains("\"start\":  \"" + wednesday.ToString("yyyy-MM-dd") + "T13:00:00\"", json);

                // The reservation calendar (same session, same course) takes a slot inside an opening only; the lab's own printer.
                TestData.Scalar("INSERT INTO equipmentCatalog (equipmentDescription) VALUES (@0)", "Printer " + s.Room);
                string printer = Convert.ToString(TestData.Scalar("SELECT equipmentCatalogKeyId FROM equipmentCatalog WHERE equipmentDescription = @0", "Printer " + s.Room));
                TestData.Scalar("INSERT INTO siteEquipment (equipmentSerialNumber, equipmentCatalogKeyId, LabKeyId) VALUES (@0, @1, @2)", s.Room, int.Parse(printer), int.Parse(s.Lab));
                string booked = site.PageMethod("ReservationCalendar.aspx", "addEvent", Booking(monday, "10:30", "11:30", printer));
                Assert.True(int.Parse(D(booked)) > 0, booked);
                Assert.Equal("-2", D(site.PageMethod("ReservationCalendar.aspx", "addEvent", Booking(monday, "12:30", "13:00", printer))));

                site.PageMethod(AdminPage, "UpdateHours", "{\"chours\":{\"RoomHoursKeyId\":" + oneOff + ",\"Dates\":\"" + monday.AddDays(1).ToString("yyyy-MM-dd") + "\",\"OpenTime\":\"14:00:00\",\"CloseTime\":\"16:30:00\"}}");
                Assert.Equal("14:00:00 16:30:00 " + monday.AddDays(1).ToString("yyyy-MM-dd"), Row(oneOff, "openTime + ' ' + closeTime + ' ' + CONVERT(varchar(10), dates, 120)"));
                site.PageMethod(AdminPage, "UpdateRoomHoursComments", "{\"chours\":{\"RoomHoursKeyId\":" + oneOff + ",\"Comments\":\"Moved opening\"}}");
                Assert.Equal("Moved opening", Row(oneOff, "comments"));
                site.PageMethod(AdminPage, "deleteRoomHoursEvent", "{\"RoomHoursId\":" + oneOff + "}");
                Assert.Equal("0", Convert.ToString(TestData.Scalar("SELECT COUNT(*) FROM RoomHours WHERE roomHoursKeyId = @0", oneOff)));
            }
        }

        [Fact]
        public void RoomHoursRefusePunctuationAndOpeningsNotShownToTheSession()
        {
            var s = NewSite(1);
            string crn = s.Crns[0];
            DateTime monday = WeekStart().AddDays(1);
            using (var site = AdminSession(crn, true, out _))
            {
                Assert.Equal("-1", D(site.PageMethod(AdminPage, "addHours", Hours(monday, "10:00:00", "12:00:00", "Open, come in!", 0))));
                Assert.Equal("0", Convert.ToString(TestData.Scalar("SELECT COUNT(*) FROM RoomHours WHERE crn = @0", crn)));
                site.PageMethod(AdminPage, "addHours", Hours(monday, "10:00:00", "12:00:00", "Open", 0));
                int id = Convert.ToInt32(TestData.Scalar("SELECT roomHoursKeyId FROM RoomHours WHERE crn = @0", crn));
                site.PageMethod(AdminPage, "UpdateRoomHoursComments", "{\"chours\":{\"RoomHoursKeyId\":" + id + ",\"Comments\":\"Open; 9-5\"}}");
                Assert.Equal("Open", Row(id, "comments"));
            }
            // Another session that never loaded this opening in its calendar may not change or delete it.
            using (var other = AdminSession(crn, false, out _))
            {
                int id = Convert.ToInt32(TestData.Scalar("SELECT roomHoursKeyId FROM RoomHours WHERE crn = @0", crn));
                Assert.Contains("Locked", other.PageMethod(AdminPage, "deleteRoomHoursEvent", "{\"RoomHoursId\":" + id + "}"));
                Assert.Contains("Locked", other.PageMethod(AdminPage, "UpdateHours", "{\"chours\":{\"RoomHoursKeyId\":" + id + ",\"Dates\":\"" + monday.ToString("yyyy-MM-dd") + "\",\"OpenTime\":\"01:00:00\",\"CloseTime\":\"02:00:00\"}}"));
                Assert.Equal("10:00:00", Row(id, "openTime"));
            }
        }

        [Fact]
        public void HoursJsonGivesTheWeeksOpeningAndTheSitesClosedHours()
        {
            var s = NewSite(1);
            DateTime sunday = WeekStart(), tuesday = sunday.AddDays(2);
            TestData.Scalar("INSERT INTO RoomHours (hoursType, days, dates, openTime, closeTime, comments, crn, termKeyId, roomKeyId) VALUES ('', 0, @0, '10:00:00', '12:00:00', 'Lab open', @1, @2, @3)",
                tuesday.ToString("yyyy-MM-dd"), s.Crns[0], Term, s.Lab);
            using (var site = AdminSession(s.Crns[0], false, out _))
            {
                var items = Regex.Matches(site.Get(Feed(sunday)), @"\{[^{}]*\}").Cast<Match>().Select(m =>
                    Field(m.Value, "start") + "|" + Field(m.Value, "end") + "|" + (Field(m.Value, "rendering") ?? Field(m.Value, "title"))).ToList();
                var expected = new List<string> { At(tuesday, "10:00") + "|" + At(tuesday, "12:00") + "|Lab open", At(sunday, "00:00") + "|" + At(sunday, 1) + "|background" };
                for (int d = 1; d <= 6; d++)
                {
                    DateTime day = sunday.AddDays(d);
                    expected.Add(At(day, "00:00") + "|" + At(day, d == 6 ? "09:00" : "08:00") + "|background");
                    expected.Add(At(day, d == 6 ? "17:00" : "21:00") + "|" + At(day, 1) + "|background");
                }
                Assert.Equal(expected, items);
            }
        }

        [Fact]
        public void SiteInformationOnlyForAdmins_AndGenerateGivesANewSiteTheFirstSitesKeys()
        {
            using (var site = new SiteClient())
            {
                site.Login(TestData.CreateUser("instructor"), TestData.Password);
                site.Get(AdminPage);
                Assert.Contains("ddlCrn", site.Html);
                Assert.DoesNotContain("btnGenerateSI", site.Html);
                Assert.DoesNotContain("gvSiteInformation", site.Html);
            }
            using (var site = new SiteClient())
            {
                site.Login(TestData.CreateUser("authenticatedUser"), TestData.Password);
                site.Get(AdminPage);
                Assert.DoesNotContain("ddlCrn", site.Html);
            }
            var s = NewSite(0);
            using (var site = new SiteClient())
            {
                site.Login(TestData.CreateUser("admin"), TestData.Password);
                site.Get(AdminPage);
                site.PostBack(new Dictionary<string, string> { { "ddlSite", s.Key } }, eventTarget: "ddlSite");
                site.PostBack(button: "btnGenerateSI");
                string first = Convert.ToString(TestData.Scalar("SELECT siteKeyId FROM siteInformation"));
                Func<string, string> keys = k => Convert.ToString(TestData.Scalar("SELECT COUNT(*) FROM siteInformation WHERE siteKeyId = @0", k)) + " "
                    + Convert.ToString(TestData.Scalar("SELECT MIN(DescriptionKey) + MAX(DescriptionKey) FROM siteInformation WHERE siteKeyId = @0", k));
                Assert.Equal(keys(first), keys(s.Key));
                string key = Convert.ToString(TestData.Scalar("SELECT MIN(DescriptionKey) FROM siteInformation WHERE siteKeyId = @0", s.Key));
                Assert.Contains(key, site.Html);
                Assert.DoesNotContain("btnGenerateSI", site.Html);

                site.PostBack(eventTarget: "gvSiteInformation", eventArgument: "Edit$0");
                string box = Regex.Match(site.Html, "<input[^>]*type=\"text\"[^>]*name=\"([^\"]*gvSiteInformation[^\"]*)\"").Groups[1].Value;
                string update = Regex.Match(site.Html, @"__doPostBack\(&#39;([^&]*gvSiteInformation\$[^&]*)&#39;,&#39;&#39;\)").Groups[1].Value;   // Mono: the Update link posts as itself
                site.PostBack(new Dictionary<string, string> { { box, "Room 7 desk" } }, eventTarget: update);
                Assert.Equal("Room 7 desk", Convert.ToString(TestData.Scalar("SELECT Value FROM siteInformation WHERE siteKeyId = @0 AND DescriptionKey = @1", s.Key, key)));
            }
        }

        [Fact]
        public void CourseAdminAssignsAndUnassignsEquipmentInstructorsStudents_FiltersAndMovesTheRoom()
        {
            var s = NewSite(2);
            string a = s.Crns[0], b = s.Crns[1], tag = "ca" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string i1 = TestData.CreateUser("instructor", prefix: tag + "i"), i2 = TestData.CreateUser("instructor", prefix: tag + "j");
            var st = Enumerable.Range(0, 3).Select(n => TestData.CreateUser("authenticatedUser", prefix: tag + "s")).ToArray();
            string eq = Convert.ToString(TestData.Scalar("SELECT MIN(equipmentCatalogKeyId) FROM equipmentCatalog WHERE inActive = 0"));
            Func<string, string, int> count = (table, c) => Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM " + table + " WHERE crn = @0", c));
            using (var site = new SiteClient())
            {
                site.Login();
                site.Get("SiteAdmin/CourseAdminPage");
                site.PostBack(new Dictionary<string, string> { { "ddlTerm", Term } }, eventTarget: "ddlTerm");
                site.PostBack(new Dictionary<string, string> { { "ddlCourse", a } }, eventTarget: "ddlCourse");
                Assert.Contains("Equipment Assigment for " + s.Course + "-L1", site.Html);

                Submit(site, "btnAssignEq", new Dictionary<string, string[]> { { "lsbUnassignedEquipment", new[] { eq } } });
                Assert.Equal(new[] { 1, 1 }, new[] { count("courseEquipment", a), count("courseEquipment", b) });   // all sections
                Assert.Contains(eq, Options(site.Html, "lsbAssignedEquipment"));
                Submit(site, "btnUnassignEq", new Dictionary<string, string[]> { { "lsbAssignedEquipment", new[] { eq } }, { "cbxThisSectionOnly", new[] { "on" } } });
                Assert.Equal(new[] { 0, 1 }, new[] { count("courseEquipment", a), count("courseEquipment", b) });
                int catalog = Options(site.Html, "lsbUnassignedEquipment").Count;
                Submit(site, "btnAssignAllEq", new Dictionary<string, string[]> { { "cbxThisSectionOnly", new[] { "on" } } });
                Assert.Equal(new[] { catalog, 1 }, new[] { count("courseEquipment", a), count("courseEquipment", b) });   // this section only, for every item
                Assert.Empty(Options(site.Html, "lsbUnassignedEquipment"));
                Submit(site, "btnUnassignAllEq");
                Assert.Equal(0, count("courseEquipment", a));

                Submit(site, "btnAssign", new Dictionary<string, string[]> { { "lsbUnassignedInstructors", new[] { TestData.UserId(i1) } } });
                Assert.Equal(1, count("courseInstructor", a));
                Submit(site, "btnAssignAll");
                Assert.Contains(TestData.UserId(i2), Options(site.Html, "lsbAssignedInstructors"));
                Submit(site, "btnUnassign", new Dictionary<string, string[]> { { "lsbAssignedInstructors", new[] { TestData.UserId(i1) } } });
                Assert.DoesNotContain(TestData.UserId(i1), Options(site.Html, "lsbAssignedInstructors"));
                Submit(site, "btnUnassignAll");
                Assert.Equal(0, count("courseInstructor", a));

                Submit(site, "btnApplyFilter", new Dictionary<string, string[]> { { "txtFilter", new[] { tag + "s" } } });
                var ids = st.Select(TestData.UserId).ToArray();
                Assert.Equal(ids.OrderBy(x => x), Options(site.Html, "lsbUnenrolled").OrderBy(x => x));
                Submit(site, "btnAdd", new Dictionary<string, string[]> { { "lsbUnenrolled", new[] { ids[0], ids[1] } } });
                Assert.Equal(ids.Take(2).OrderBy(x => x), Options(site.Html, "lsbEnrolled").OrderBy(x => x));
                Submit(site, "btnRemove", new Dictionary<string, string[]> { { "lsbEnrolled", new[] { ids[0] } } });
                Submit(site, "btnAddAll");
                Assert.Equal(3, count("courseEnrollment", a));
                Assert.Empty(Options(site.Html, "lsbUnenrolled"));
                Submit(site, "btnRemoveAll");
                Assert.Equal(0, count("courseEnrollment", a));

                string other = Convert.ToString(TestData.Scalar("SELECT MIN(LabKeyId) FROM Lab WHERE LabKeyId <> @0", s.Lab));
                site.PostBack(new Dictionary<string, string> { { "ddlLab", other } }, eventTarget: "ddlLab");   // not in edit mode: ignored
                Assert.Equal(s.Lab, Convert.ToString(TestData.Scalar("SELECT LabKeyId FROM crn WHERE crn = @0", a)));
                site.PostBack(new Dictionary<string, string> { { "ddlLab", s.Lab } }, eventTarget: "ddlLab");
                site.PostBack(new Dictionary<string, string> { { "cbxEditRoom", "on" } }, eventTarget: "cbxEditRoom");
                site.PostBack(new Dictionary<string, string> { { "ddlLab", other } }, eventTarget: "ddlLab");
                Assert.Equal(other, Convert.ToString(TestData.Scalar("SELECT LabKeyId FROM crn WHERE crn = @0", a)));
                Assert.Equal(s.Lab, Convert.ToString(TestData.Scalar("SELECT LabKeyId FROM crn WHERE crn = @0", b)));
            }
        }

        [Fact]
        public void ArgosImportCreatesStudentsEnrollmentsInstructorCrnAndWelcomeMails_AndRefusesOtherFiles()
        {
            string n = new Random().Next(10000, 99999).ToString(), course = "A" + n, crn = "7" + n, instructor = "a" + "zq" + n + "@college.example";
            string[] students = { "argosa" + n + "@example.edu", "argosb" + n + "@example.edu", "argosc" + n + "@example.edu" };
            TestData.Scalar("INSERT INTO course (course, courseDescription, isLabCourse) VALUES (@0, 'Argos test lab', 1)", course);
            var rows = new List<string[]> { new[] { "Name", "ID", "Status", "Term", "CRN", "Course", "Instructor", "Credits", "Site", "Campus" } };
            rows.Add(new[] { "Stu A", "1", "E", "CURRENT", crn, course + "-L07", "Zq" + n + " Alex", "3", "M", students[0] });
            rows.Add(new[] { "Stu B", "2", "E", "CURRENT", crn, course + "-L07", "Zq" + n + " Alex", "3", "M", students[1] });
            rows.Add(new[] { "Stu C", "3", "E", "CURRENT", "6" + n, "ENG100-L01", "Zq" + n + " Alex", "3", "M", students[2] });   // not a lab course
            byte[] xlsx = Xlsx(rows);
            Func<string, int> users = e => Convert.ToInt32(TestData.Scalar("SELECT COUNT(*) FROM AspNetUsers WHERE Email = @0", e));
            using (var site = new SiteClient())
            {
                site.Login();
                site.Get("SiteAdmin/CourseAdminPage");
                Submit(site, "btnImportBanner", file: Tuple.Create("students.xlsx", xlsx));
                Assert.Contains("This can only import Argos files", site.Html);
                Assert.Equal(0, users(students[0]));

                Submit(site, "btnImportBanner", file: Tuple.Create("Argos_Lab_Roster.xlsx", xlsx));
                Assert.Contains("2 new students and 1 new instructors were added.", site.Html);
            }
            Assert.Equal(new[] { 1, 1, 0, 1 }, new[] { users(students[0]), users(students[1]), users(students[2]), users(instructor) });
            Assert.Equal("2", Convert.ToString(TestData.Scalar("SELECT COUNT(*) FROM courseEnrollment WHERE crn = @0", crn)));
            Assert.Equal(TestData.UserId(instructor), Convert.ToString(TestData.Scalar("SELECT AspNetUsersId FROM courseInstructor WHERE crn = @0", crn)));
            Assert.Equal(course + " L07 " + Term + " " + TestData.UserId(instructor), Convert.ToString(TestData.Scalar(
                "SELECT c.course + ' ' + crn.courseSection + ' ' + CONVERT(varchar(10), crn.termKeyId) + ' ' + crn.instructorKeyId FROM crn INNER JOIN course c ON c.courseKeyId = crn.courseKeyId WHERE crn.crn = @0", crn)));
            var mails = Directory.GetFiles("/tmp/ThreeDLabManager/mail", "*.eml").Select(File.ReadAllText).Where(m => m.Contains("Welcome to the CALVEVAN")).ToList();
            foreach (string to in new[] { students[0], students[1], instructor })
                Assert.Single(mails, m => Regex.IsMatch(m, "^To: .*" + Regex.Escape(to), RegexOptions.Multiline | RegexOptions.IgnoreCase));
        }

        // ---- helpers ----

        private class NewSiteData { public string Key, Lab, Room, Course; public string[] Crns; }

        /// <summary>A site of its own (default hours for the current term), one lab, one lab course with sections L1..Ln.</summary>
        private static NewSiteData NewSite(int sections)
        {
            string n = Guid.NewGuid().ToString("N").Substring(0, 5).ToUpper();
            var s = new NewSiteData { Key = "S" + n, Room = "R" + n, Course = "C" + n };
            TestData.Scalar("INSERT INTO site (siteKeyId, siteName, shortSiteName) VALUES (@0, @1, @1)", s.Key, "Test site " + n);
            TestData.Scalar("EXEC GenerateSiteHours @0, @1", s.Key, int.Parse(Term));
            TestData.Scalar("INSERT INTO Lab (siteKeyId, RoomNum) VALUES (@0, @1)", s.Key, s.Room);
            s.Lab = Convert.ToString(TestData.Scalar("SELECT LabKeyId FROM Lab WHERE siteKeyId = @0", s.Key));
            TestData.Scalar("INSERT INTO course (course, courseDescription, isLabCourse) VALUES (@0, 'Test lab', 1)", s.Course);
            s.Crns = Enumerable.Range(1, sections).Select(i => new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999).ToString()).ToArray();
            for (int i = 0; i < sections; i++)
                TestData.Scalar("INSERT INTO crn (crn, courseKeyId, courseSection, termKeyId, LabKeyId) SELECT @0, courseKeyId, @1, @2, @3 FROM course WHERE course = @4",
                    s.Crns[i], "L" + (i + 1), int.Parse(Term), int.Parse(s.Lab), s.Course);
            return s;
        }

        /// <summary>An admin on the site admin page with the term and course chosen as the page's script does; the feed is loaded unless told not to.</summary>
        private static SiteClient AdminSession(string crn, bool fetch, out string page)
        {
            var site = new SiteClient();
            site.Login(TestData.CreateUser("admin"), TestData.Password);
            site.Get(AdminPage);
            site.PostBack(new Dictionary<string, string> { { "ddlTerm", Term } }, eventTarget: "ddlTerm");
            page = site.PostBack(new Dictionary<string, string> { { "ddlCrn", crn } }, eventTarget: "ddlCrn");
            Assert.Equal("1", D(site.PageMethod(AdminPage, "Crn_SelectedIndexChanged", "{\"sels\":{\"HoursType\":\"0\",\"Comments\":\"" + crn + "\",\"TermKeyId\":" + Term + "}}")));
            if (fetch) site.Get(Feed(WeekStart()));
            return site;
        }

        private static DateTime WeekStart() { DateTime t = DateTime.Today.AddDays(14); return t.AddDays(-(int)t.DayOfWeek); }
        private static string Feed(DateTime sunday) { return "SiteAdmin/HoursJson.ashx?start=" + sunday.ToString("yyyy-MM-dd") + "&end=" + sunday.AddDays(7).ToString("yyyy-MM-dd"); }
        private static string At(DateTime day, string hm) { return day.ToString("yyyy-MM-dd") + "T" + hm + ":00"; }
        private static string At(DateTime day, int plusDays) { return At(day.AddDays(plusDays), "00:00"); }
        private static string Hours(DateTime day, string open, string close, string comment, int days)
        {
            return "{\"improperEvent\":{\"Dates\":\"" + day.ToString("yyyy-MM-dd") + "\",\"OpenTime\":\"" + open + "\",\"CloseTime\":\"" + close + "\",\"Comments\":\"" + comment + "\",\"Days\":" + days + "}}";
        }
        private static string Booking(DateTime day, string from, string to, string equipment)
        {
            return "{\"improperEvent\":{\"equipmentKeyId\":" + equipment + ",\"description\":\"Test booking\",\"start\":\"" + At(day, from) + "\",\"end\":\"" + At(day, to) + "\"}}";
        }
        private static string D(string json) { return Regex.Match(json, "\"d\":\\s*\"?([^\"}]*)").Groups[1].Value; }
        private static string Field(string obj, string name) { var m = Regex.Match(obj, "\"" + name + "\":\\s*\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }
        private static string Row(int id, string expr) { return Convert.ToString(TestData.Scalar("SELECT " + expr + " FROM RoomHours WHERE roomHoursKeyId = @0", id)); }

        private static List<string> Options(string html, string list)
        {
            string select = Regex.Match(html, "<select[^>]*name=\"[^\"]*" + list + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
            return Regex.Matches(select, "value=\"([^\"]*)\"").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        /// <summary>
        /// Posts the form as a browser does (multipart, as the page has a file input): multi-select lists send only the
        /// options chosen in <paramref name="values"/>, plus the button and an optional file for fupBanner.
        /// </summary>
        private static string Submit(SiteClient site, string button, Dictionary<string, string[]> values = null, Tuple<string, byte[]> file = null)
        {
            var names = Regex.Matches(site.Html, "name=\"([^\"]*)\"").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
            Func<string, string> full = k => names.FirstOrDefault(x => x == k || x.EndsWith("$" + k)) ?? k;
            var fields = site.FormFields();
            foreach (Match m in Regex.Matches(site.Html, "<select[^>]*multiple[^>]*name=\"([^\"]*)\"|<select[^>]*name=\"([^\"]*)\"[^>]*multiple"))
                fields.Remove(WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value));
            var pairs = fields.Select(f => Tuple.Create(f.Key, f.Value)).ToList();
            foreach (var v in values ?? new Dictionary<string, string[]>())
            {
                pairs.RemoveAll(p => p.Item1 == full(v.Key));
                pairs.AddRange(v.Value.Select(x => Tuple.Create(full(v.Key), x)));
            }
            pairs.Add(Tuple.Create(full(button), "submit"));
            var content = new MultipartFormDataContent();
            foreach (var p in pairs) content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(p.Item2)), "\"" + p.Item1 + "\"");
            if (file != null)
            {
                var part = new ByteArrayContent(file.Item2);
                part.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                content.Add(part, "\"" + full("fupBanner") + "\"", "\"" + file.Item1 + "\"");
            }
            string action = WebUtility.HtmlDecode(Regex.Match(Regex.Match(site.Html, "<form[^>]*>").Value, "action=\"([^\"]*)\"").Groups[1].Value);
            var http = (HttpClient)typeof(SiteClient).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(site);
            var send = typeof(SiteClient).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance);
            return (string)send.Invoke(site, new object[] { http.PostAsync(new Uri(site.Url, action), content).Result });
        }

        /// <summary>A minimal one-sheet .xlsx (inline strings) written with ZipArchive.</summary>
        private static byte[] Xlsx(List<string[]> rows)
        {
            const string rel = "http://schemas.openxmlformats.org/", ct = "application/vnd.openxmlformats-";
            var sheet = new StringBuilder("<worksheet xmlns=\"" + rel + "spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                sheet.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Append("<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + WebUtility.HtmlEncode(rows[r][c]) + "</t></is></c>");
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            var parts = new Dictionary<string, string>
            {
                { "[Content_Types].xml", "<Types xmlns=\"" + rel + "package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"" + ct + "package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"" + ct + "officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"" + ct + "officedocument.spreadsheetml.worksheet+xml\"/></Types>" },
                { "_rels/.rels", "<Relationships xmlns=\"" + rel + "package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>" },
                { "xl/workbook.xml", "<workbook xmlns=\"" + rel + "spreadsheetml/2006/main\" xmlns:r=\"" + rel + "officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>" },
                { "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + rel + "package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>" },
                { "xl/worksheets/sheet1.xml", sheet.ToString() }
            };
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                    foreach (var p in parts)
                        using (var w = new StreamWriter(zip.CreateEntry(p.Key).Open(), new UTF8Encoding(false)))
                            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + p.Value);
                return ms.ToArray();
            }
        }
    }
}

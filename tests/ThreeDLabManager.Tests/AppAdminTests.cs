/*
 * Exercises the application-admin pages end to end: it signs in as the admin through SiteClient,
 * posts forms and page methods as a browser would, and checks both the returned HTML and the
 * database rows read through TestData. Most tests are long sequences in which each postback
 * depends on control state left by the one before, such as the chosen site, term or equipment
 * group. Keys and names come from TestData.Unique so that runs do not collide with existing rows.
 * The last test checks where users without the needed role end up, using FinalPath to follow a
 * request and report only the path it finishes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using ThreeDLabManager.Entity;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>Application admin pages: sites, terms and hours, equipment catalog, log and roles.</summary>
    public class AppAdminTests
    {
        /// <summary>
        /// Used without an extension for Get, and with ".aspx" appended for page-method calls.
        /// </summary>
        private const string AdminPage = "ApplicationAdmin/AppAdminPage";

        /// <summary>
        /// Converts an integer scalar (a COUNT(*) or a RoleValue) returned as an object to int.
        /// </summary>
        private static int Count(string sql, params object[] args)
        {
            return Convert.ToInt32(TestData.Scalar(sql, args));
        }

        /// <summary>
        /// Returns a signed-in admin client already on the given page; the caller owns the client
        /// and disposes it with using.
        /// </summary>
        private static SiteClient Admin(string page)
        {
            var site = new SiteClient();
            site.Login();
            site.Get(page);
            return site;
        }

        /// <summary>
        /// Upload content for the logo, image and datasheet uploads; the logo test compares the
        /// downloaded file with these bytes one by one.
        /// </summary>
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        [Fact]
        public void AppAdminPage_AddsSiteTermHoursSpecialHoursRoomAndLogo()
        {
            using (var site = Admin(AdminPage))
            {
                // A unique key keeps the new site from clashing with sites left by other runs.
                string key = TestData.Unique("T", 5);
                // AddSite is a page method that takes a JSON body holding a newSite object; the
                // reply wraps its return value in "d", and 1 is the success value (LabSite.AddSite
                // returns -1 or -2 when it refuses, as the next test shows).
                string answer = site.PageMethod(AdminPage + ".aspx", "AddSite",
                    "{\"newSite\":{\"SiteKeyId\":\"" + key + "\",\"SiteName\":\"Site " + key + "\",\"ShortSiteName\":\"" + key + "\"}}");
                Assert.Equal("{\"d\":1}", answer);

                site.Get(AdminPage);
                // The new site is selected first; term values 1 and then 0 are posted as change
                // events before the term fields are filled in, and the save that follows depends
                // on the page state these leave.
                site.PostBack(new Dictionary<string, string> { { "ddlSite", key } }, eventTarget: "ddlSite");
                site.PostBack(new Dictionary<string, string> { { "ddlTerm", "1" } }, eventTarget: "ddlTerm");
                site.PostBack(new Dictionary<string, string> { { "ddlTerm", "0" } }, eventTarget: "ddlTerm");
                string code = TestData.Unique("TC", 6);
                site.PostBack(new Dictionary<string, string> { { "txtTermCode", code }, { "txtTermDescription", "Term " + code },
                    { "txtTermStart", "1/4/2027" }, { "txtTermEnd", "4/30/2027" } }, button: "btnSaveTerm");
                // The new term's key is read back by its code, and the term list is expected to
                // have that term selected.
                string termId = Convert.ToString(TestData.Scalar("SELECT termKeyId FROM term WHERE calvevanTermCode = @0", code));
                Assert.Equal(termId, site.FormFields().First(f => f.Key.EndsWith("$ddlTerm")).Value);

                // Default hours: generated for the chosen site and term, then one edited.
                site.PostBack(new Dictionary<string, string> { { "ddlTerm", "1" } }, eventTarget: "ddlTerm");
                site.PostBack(new Dictionary<string, string> { { "ddlTerm", termId } }, eventTarget: "ddlTerm");
                site.PostBack(button: "btnGenerateHours");
                // Generation writes one row per weekday, seven rows with days set; special-hours
                // rows have days NULL, which is how the queries below tell the two kinds apart.
                Assert.Equal(7, Count("SELECT COUNT(*) FROM SiteHours WHERE siteKeyId = @0 AND termKeyId = @1 AND days IS NOT NULL", key, termId));
                Assert.Contains("Saturday", site.Html);
                // "Edit$1" puts the grid's second row into edit mode; its inputs are found by the
                // "$gvDefaultHours$" naming prefix, and cells[1] is the field that the database
                // check shows is stored as openTime for days = 1.
                site.PostBack(eventTarget: "gvDefaultHours", eventArgument: "Edit$1");
                var cells = site.FormFields().Keys.Where(k => k.Contains("$gvDefaultHours$")).ToList();
                // UpdateLinkTarget supplies the grid's Update link as the event target, so the
                // edited value is posted as an update.
                site.PostBack(new Dictionary<string, string> { { cells[1], "07:30:00" } }, eventTarget: site.UpdateLinkTarget());
                Assert.Equal("07:30:00", TestData.Scalar("SELECT openTime FROM SiteHours WHERE siteKeyId = @0 AND termKeyId = @1 AND days = 1", key, termId));

                // Special hours: a date outside the term is refused, one inside is added.
                site.PostBack(button: "btnSpecialHours");
                var special = new Dictionary<string, string> { { "txtSpecialHoursType", "Holiday" }, { "txtSpecialHoursDate", "6/1/2027" },
                    { "txtSpecialHoursStart", "10:00" }, { "txtSpecialHoursEnd", "14:00" }, { "txtSpecialHoursComments", "Family day" } };
                // 6/1/2027 lies after the term's 4/30/2027 end, so the save is refused with the
                // term range in the message and no special-hours row is written.
                site.PostBack(special, button: "btnSave");
                Assert.Contains("ERROR - The date chosen must be in the selected term;  1/4/2027 to 4/30/2027.", site.Html);
                Assert.Equal(0, Count("SELECT COUNT(*) FROM SiteHours WHERE siteKeyId = @0 AND days IS NULL", key));
                // 2/15/2027 falls between 1/4/2027 and 4/30/2027, so exactly one row with that
                // date and days NULL is stored for the site and term.
                special["txtSpecialHoursDate"] = "2/15/2027";
                site.PostBack(special, button: "btnSave");
                Assert.Equal(1, Count("SELECT COUNT(*) FROM SiteHours WHERE siteKeyId = @0 AND termKeyId = @1 AND days IS NULL AND dates = '2027-02-15'", key, termId));
                Assert.Contains("Family day", site.Html);

                // Rooms: the second click saves the room typed in.
                site.PostBack(button: "btnAddRoom");
                site.PostBack(new Dictionary<string, string> { { "txtRoomNumber", "R-" + key } }, button: "btnAddRoom");
                Assert.Equal(1, Count("SELECT COUNT(*) FROM Lab WHERE siteKeyId = @0 AND RoomNum = @1", key, "R-" + key));
                Assert.Contains("R-" + key, site.Html);

                // PostMultipart sends the file field as an upload; the returned page links the
                // logo with a ?v= query, and downloading the fixed path must give back exactly the
                // bytes sent.
                string page = site.PostMultipart("btnUploadLogo", new string[0], "fluLogo", "logo.jpg", BlankPng);
                Assert.Contains("/Images/siteMainLogo.jpg?v=", page);
                using (var web = new System.Net.WebClient())
                    Assert.Equal(BlankPng, web.DownloadData(SiteClient.BaseUrl + "Images/siteMainLogo.jpg"));
            }
        }

        [Fact]
        public void LabSiteAddSite_RefusesDuplicateKeyAndMissingName()
        {
            // Key "0001" already belongs to a site, as the count below shows one row for it, so
            // AddSite returns -1 for the duplicate; an empty SiteName gives -2, and neither call
            // changes the site table.
            Assert.Equal(-1, new LabSite { SiteKeyId = "0001", SiteName = "Another main site", ShortSiteName = "Dup" }.AddSite());
            string key = TestData.Unique("N", 5);
            Assert.Equal(-2, new LabSite { SiteKeyId = key, SiteName = "", ShortSiteName = key }.AddSite());
            Assert.Equal(1, Count("SELECT COUNT(*) FROM site WHERE siteKeyId = '0001'"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM site WHERE siteKeyId = @0", key));
        }

        [Fact]
        public void AppEquipmentAdminPage_AddsGroupAndItemThenPutsItIntoInventoryAndRemovesIt()
        {
            using (var site = Admin("ApplicationAdmin/AppEquipmentAdminPage"))
            {
                // The page opens with an option labelled CURRENT selected, and the equipment image
                // upload input accepts several files.
                Assert.Matches("<option selected=\"selected\" value=\"\\d+\">CURRENT - ", site.Html);
                Assert.Contains("multiple=\"multiple\"", Regex.Match(site.Html, "<input[^>]*fluEquipmentImage[^>]*>").Value);
                // With no group selected, adding equipment only shows the prompt to pick a group.
                site.PostBack(button: "btnAdd");
                Assert.Contains("Select a group above to add the equipment to.", site.Html);

                string group = TestData.Unique("Group ", 6), renamed = group + " renamed";
                // btnAddGroup then btnSaveGroup with a name creates a group; once that group is
                // selected, the same two buttons rename it instead.
                site.PostBack(button: "btnAddGroup");
                site.PostBack(new Dictionary<string, string> { { "txtAddGroup", group } }, button: "btnSaveGroup");
                string groupId = Convert.ToString(TestData.Scalar("SELECT resourceGroupsKeyId FROM resourceGroups WHERE resourceGroupName = @0", group));
                site.PostBack(new Dictionary<string, string> { { "ddlEqGroupSel", groupId } }, eventTarget: "ddlEqGroupSel");
                site.PostBack(button: "btnAddGroup");
                site.PostBack(new Dictionary<string, string> { { "txtAddGroup", renamed } }, button: "btnSaveGroup");
                Assert.Equal(renamed, TestData.Scalar("SELECT resourceGroupName FROM resourceGroups WHERE resourceGroupsKeyId = @0", groupId));

                string item = TestData.Unique("Scanner ", 6);
                // The group is selected again before adding; btnAdd is clicked twice, the second
                // time with the item's fields.
                site.PostBack(new Dictionary<string, string> { { "ddlEqGroupSel", groupId } }, eventTarget: "ddlEqGroupSel");
                site.PostBack(button: "btnAdd");
                site.PostBack(new Dictionary<string, string> { { "txtDescription", item }, { "txtModelNumber", "SC-1" },
                    { "txtComments", "3D scanner" }, { "txtWebPage", "" } }, button: "btnAdd");
                string itemId = Convert.ToString(TestData.Scalar(
                    "SELECT equipmentCatalogKeyId FROM equipmentCatalog WHERE equipmentDescription = @0 AND resourceGroupsKeyId = @1", item, groupId));
                // Convert.ToString turns a missing row (null) into "", so a non-empty id means the
                // item was saved.
                Assert.NotEqual("", itemId);

                // Select$0 picks the first row of the new group's grid, which holds only this
                // item; after Cancel, posting just a new model number with btnAdd updates the
                // item, and the unchanged comments show its other fields are kept.
                site.PostBack(eventTarget: "gvEquipmentInfo", eventArgument: "Select$0");
                site.PostBack(button: "btnCancel");
                site.PostBack(new Dictionary<string, string> { { "txtModelNumber", "SC-2" } }, button: "btnAdd");
                Assert.Equal("SC-2", TestData.Scalar("SELECT equipmentModelNumber FROM equipmentCatalog WHERE equipmentCatalogKeyId = @0", itemId));
                Assert.Equal("3D scanner", TestData.Scalar("SELECT equipmentComments FROM equipmentCatalog WHERE equipmentCatalogKeyId = @0", itemId));

                string serial = TestData.Unique("SN-", 6);
                // The item is selected, btnAssignEq is clicked once and then again with a serial
                // number, and the new inventory row is active (inActive = 0).
                site.PostBack(eventTarget: "gvEquipmentInfo", eventArgument: "Select$0");
                site.PostBack(button: "btnAssignEq");
                site.PostBack(new Dictionary<string, string> { { "txtSerialNum", serial } }, button: "btnAssignEq");
                Assert.Equal(1, Count("SELECT COUNT(*) FROM siteEquipment WHERE equipmentSerialNumber = @0 AND equipmentCatalogKeyId = @1 AND inActive = 0", serial, itemId));

                site.PostBack(eventTarget: "gvEquipmentInfo", eventArgument: "Select$0");
                Assert.Contains(serial, site.Html);
                // The first select on the assigned grid only asks for confirmation and leaves the
                // row active; selecting the same row again marks it inactive rather than deleting
                // it.
                site.PostBack(eventTarget: "gvAssignedEquipment", eventArgument: "Select$0");
                Assert.Contains("Do you want to remove the selected equipment from the site?", site.Html);
                Assert.Equal(0, Count("SELECT COUNT(*) FROM siteEquipment WHERE equipmentSerialNumber = @0 AND inActive = 1", serial));
                site.PostBack(eventTarget: "gvAssignedEquipment", eventArgument: "Select$0");
                Assert.Equal(1, Count("SELECT COUNT(*) FROM siteEquipment WHERE equipmentSerialNumber = @0 AND inActive = 1", serial));

                string image = TestData.Unique("img", 6) + ".png", sheet = TestData.Unique("ds", 6) + ".pdf";
                site.PostMultipart("btnUploadImage", new string[0], "fluEquipmentImage", image, BlankPng);
                site.PostMultipart("btnUploadDatasheet", new string[0], "fluEquipmentDatasheet", sheet, BlankPng);
                // The uploaded files are checked on disk under the web project's src folder,
                // reached relative to the test binaries' folder.
                string webRoot = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../src/");
                Assert.True(System.IO.File.Exists(webRoot + "EquipmentImages/" + image) && System.IO.File.Exists(webRoot + "Datasheets/" + sheet));
            }
        }

        [Fact]
        public void AppLog_FiltersTodaysSignInRowsAndShowsTheChosenRowsException()
        {
            string email = TestData.CreateUser("authenticatedUser");
            // A failed sign-in by a new user produces the WARN entry from the login logger that
            // the filter below is expected to find.
            using (var user = new SiteClient())
                user.Login(email, "Wrong#Password1");
            string logger = TestData.Unique("ThreeDLabManager.Tests.Log", 6);
            // A row with a unique logger name is inserted directly, so the details view can be
            // checked for its message and exception.
            TestData.Scalar("INSERT INTO Log ([Date], [Thread], [Level], [Logger], [Message], [Exception]) VALUES (GETDATE(), 'test', 'ERROR', @0, 'Probe failure', @1)",
                logger, "System.InvalidOperationException: probe " + logger);

            using (var site = Admin("ApplicationAdmin/AppLog"))
            {
                // Both dates use M/d/yyyy with the invariant culture, so the posted text does not
                // depend on the machine's culture.
                string today = DateTime.Today.ToString("M/d/yyyy", CultureInfo.InvariantCulture);
                string yesterday = DateTime.Today.AddDays(-1).ToString("M/d/yyyy", CultureInfo.InvariantCulture);
                var filter = new Dictionary<string, string> { { "ddlLevel", "WARN" }, { "ddlLogger", "ThreeDLabManager.Account.Login" },
                    { "txtStart", today }, { "txtEnd", today } };
                // Posting with txtEnd as the event target applies the filter as a change of the
                // end date would.
                site.PostBack(filter, eventTarget: "txtEnd");
                Assert.Contains(email + " login failed", site.Html);
                // An end date of yesterday falls before today's start, so the range is empty and
                // the email no longer appears.
                filter["txtEnd"] = yesterday;
                site.PostBack(filter, eventTarget: "txtEnd");
                Assert.DoesNotContain(email, site.Html);

                // An empty level and the unique logger narrow the grid to the inserted row, so
                // Select$0 opens that row.
                site.PostBack(new Dictionary<string, string> { { "ddlLevel", "" }, { "ddlLogger", logger }, { "txtEnd", today } }, eventTarget: "txtEnd");
                site.PostBack(eventTarget: "gvLog", eventArgument: "Select$0");
                Assert.Matches("id=\"[^\"]*lblMessage\">Probe failure<", site.Html);
                Assert.Contains("System.InvalidOperationException: probe " + logger, site.Html);
            }
        }

        [Fact]
        public void AppUserAdminPage_AddsRoleAndRefusesValueThatIsNotANumber()
        {
            string role = TestData.Unique("role", 6);
            try
            {
                using (var site = Admin("ApplicationAdmin/AppUserAdminPage"))
                {
                    // The Add Role button's name attribute is taken from the rendered page and
                    // posted as the button.
                    string add = Regex.Match(site.Html, "name=\"([^\"]*)\" value=\"Add Role\"").Groups[1].Value;
                    // "seven" is not a whole number, so the role is refused and not stored; the
                    // next post with "7" stores it with RoleValue 7.
                    site.PostBack(new Dictionary<string, string> { { "txtNewRoleName", role }, { "txtNewRoleValue", "seven" } }, button: add);
                    Assert.Contains("The value must be a whole number.", site.Html);
                    Assert.Equal(0, Count("SELECT COUNT(*) FROM AspNetRoles WHERE Name = @0", role));

                    site.PostBack(new Dictionary<string, string> { { "txtNewRoleName", role }, { "txtNewRoleValue", "7" } }, button: add);
                    Assert.Equal(7, Count("SELECT RoleValue FROM AspNetRoles WHERE Name = @0", role));
                    Assert.Contains(role, site.Html);
                }
            }
            finally
            {
                // The role is deleted in finally so that a failed assertion does not leave it
                // behind for later runs.
                TestData.Scalar("DELETE FROM AspNetRoles WHERE Name = @0", role);
            }
        }

        [Fact]
        public void UsersWithoutTheRoleAreSentWhereThePageSendsThem()
        {
            // Instructor and helpDesk users are sent to /SiteAdmin/AdminPage.aspx from these
            // pages, except that an instructor stays on the equipment page; an anonymous user is
            // sent to sign in.
            Assert.Equal("/SiteAdmin/AdminPage.aspx", FinalPath(TestData.CreateUser("instructor"), AdminPage));
            Assert.Equal("/SiteAdmin/AdminPage.aspx", FinalPath(TestData.CreateUser("instructor"), "ApplicationAdmin/AppLog"));
            Assert.Equal("/SiteAdmin/AdminPage.aspx", FinalPath(TestData.CreateUser("helpDesk"), "ApplicationAdmin/AppEquipmentAdminPage"));
            Assert.Equal("/ApplicationAdmin/AppEquipmentAdminPage", FinalPath(TestData.CreateUser("instructor"), "ApplicationAdmin/AppEquipmentAdminPage"));
            Assert.Equal("/Account/Login", FinalPath(null, AdminPage));

            string key = TestData.Unique("U", 5);   // nor may they add a site through the page method
            // Both an anonymous client and an instructor call AddSite; the reply is ignored and
            // only the absence of a site row for the key is checked.
            foreach (string email in new[] { null, TestData.CreateUser("instructor") })
                using (var site = new SiteClient())
                {
                    if (email != null)
                        site.Login(email, TestData.Password);
                    site.PageMethod(AdminPage + ".aspx", "AddSite", "{\"newSite\":{\"SiteKeyId\":\"" + key + "\",\"SiteName\":\"Site " + key + "\",\"ShortSiteName\":\"" + key + "\"}}");
                }
            Assert.Equal(0, Count("SELECT COUNT(*) FROM site WHERE siteKeyId = @0", key));
        }

        /// <summary>
        /// Signs in when an email is given, requests the page, and returns the path the client
        /// finished on after any redirects.
        /// </summary>
        private static string FinalPath(string email, string page)
        {
            using (var site = new SiteClient())
            {
                if (email != null)
                    site.Login(email, TestData.Password);
                try { site.Get(page); }
                catch (InvalidOperationException) { } // the page sent to may itself fail; only where it is matters here
                return site.Url.AbsolutePath;
            }
        }
    }
}

/*
 * Serves a site-admin page where staff pick a term and a course section, then move equipment,
 * instructors and students between paired assigned and unassigned list boxes, change the section's
 * lab room, and import a spreadsheet of enrollments. Page_Load checks the user's role once, then
 * selects the term and course. The course change handler stores the section in CrnCode and calls
 * RefreshDisplay to rebind the three panels. Each move button loops over list items, writes rows
 * for each item through a parameterized helper, and rebinds only after the loop ends. The import
 * reads the first worksheet, creates users and enrollments for each lab-course row, and then adds
 * the collected instructors, sections, default labs and default equipment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Data.Entity;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ThreeDLabManager.Massive;
using ThreeDLabManager.Entity;
using ThreeDLabManager.Models;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using ExcelDataReader;
using System.Drawing;

namespace ThreeDLabManager.SiteAdmin
{
  public partial class CourseAdminPage : CalendarState
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      // All of this runs only on the first request; postbacks go straight to the event handlers
      // below.
      if (!Page.IsPostBack)
      {
        log.Debug("Entering the CourseAdminPage");

        // Response.Redirect ends the response by default, so code after each redirect does not run
        // for the redirected request.
        if ((Context == null) || (Context.User == null) || (Context.User.Identity == null))
        {
          log.Fatal("CourseAdminPage has a null Context");
          Response.Redirect("~/");
        }

        if (!Context.User.Identity.IsAuthenticated)
        {
          log.Debug("User not authenticated, redirect to Login");
          Response.Redirect("~/Account/Login?ReturnUrl=SiteAdmin/CourseAdminPage.aspx");
        }

        var db = new ApplicationDbContext();
        UserManager<ApplicationUser> manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(db));
        // The identity name is looked up as an email address, and the Id found drives every role
        // check below.
        string aspNetId = manager.FindByEmail(Context.User.Identity.Name).Id;
        cbxEditRoom.Visible = false;
        // Roles are tested in a fixed order and the first match wins, so a user holding several
        // roles is treated as the first one listed. Only appAdmin and admin see the room-edit
        // checkbox, and a user with none of the four roles is sent home.
        if (manager.IsInRole(aspNetId, "appAdmin"))
        {
          log.Info(Context.User.Identity.Name + " is logged in as appAdmin.");
          cbxEditRoom.Visible = true;
        }
        else if (manager.IsInRole(aspNetId, "admin"))
        {
          log.Info(Context.User.Identity.Name + " is logged in as admin.");
          cbxEditRoom.Visible = true;
        }
        else if (manager.IsInRole(aspNetId, "maintenance"))
        {
          log.Info(Context.User.Identity.Name + " is logged in as maintenance.");
        }
        else if (manager.IsInRole(aspNetId, "instructor"))
        {
          log.Info(Context.User.Identity.Name + " is logged in as instructor.");
          pnlInstructorAssignment.Visible = false; // not ready for deployment
          pnlExcel.Visible = false; // not ready for deployment
        }
        else
        {
          log.Warn(Context.User.Identity.Name + " attempted to access SiteAdmin/CourseAdminPage.aspx.  Not authorized.");
          Response.Redirect("~/");
        }

        ddlTerm.DataBind();
        // TermId comes from the CalendarState base class; binding first fills the items that
        // SelectedValue is matched against.
        ddlTerm.SelectedValue = TermId.ToString();

        ddlCourse.DataBind();
        // With no stored course the first item is chosen, and the handler call then records that
        // choice in CrnCode and refreshes the panels just as a real selection change would.
        if (CourseId < 1) { ddlCourse.SelectedIndex = 0; }
        ddlCourse_SelectedIndexChanged(sender, e);

        // Called again so the labels and enrollment lists are filled even when the course value is
        // not a number and the handler above skipped RefreshDisplay.
        UpdateCourseEnrollmentDisplay();
      }
    }

    protected void ddlTerm_SelectedIndexChanged(object sender, EventArgs e)
    {
      int ddlTermSelectedValue;
      // A value that is not a number is ignored, leaving TermId and the display unchanged;
      // otherwise the course list is rebound for the new term before the panels refresh.
      if (int.TryParse(ddlTerm.SelectedValue, out ddlTermSelectedValue))
      {
        TermId = ddlTermSelectedValue;
        ddlCourse.DataBind();
        RefreshDisplay();
      }
    }

    protected void ddlCourse_SelectedIndexChanged(object sender, EventArgs e)
    {
      int ddlCourseSelectedValue;
      // CrnCode is stored as the string value only after it parses as an integer; it feeds the
      // label query in UpdateCourseEnrollmentDisplay.
      if (int.TryParse(ddlCourse.SelectedValue, out ddlCourseSelectedValue))
      {
        CrnCode = ddlCourse.SelectedValue;
        RefreshDisplay();
      }
    }


    /// <summary>
    /// Enrollment is refreshed first because that step also rebuilds the unenrolled filter query
    /// and the three heading labels.
    /// </summary>
    private void RefreshDisplay()
    {
      UpdateCourseEnrollmentDisplay();
      UpdateInstructorAssignmentDisplay();
      UpdateEquipmentAssignmentDisplay();
    }


    #region Assignment changes
    /// <summary>
    /// Every equipment button follows one pattern: loop over the shown items (all, or only the
    /// selected ones), write each through UpdateEquipmentAssignment, and rebind once at the end.
    /// Because the lists are not rebound inside the loop, every item present at postback is
    /// visited.
    /// </summary>
    protected void btnAssignAllEq_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbUnassignedEquipment.Items)
      {
        UpdateEquipmentAssignment("Add", item);
      }

      UpdateEquipmentAssignmentDisplay();
    }

    protected void btnAssignEq_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbUnassignedEquipment.Items)
      {
        if (item.Selected)
        {
          UpdateEquipmentAssignment("Add", item);
        }
      }

      UpdateEquipmentAssignmentDisplay();
    }

    protected void btnUnassignEq_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbAssignedEquipment.Items)
      {
        if (item.Selected)
        {
          UpdateEquipmentAssignment("Remove", item);
        }
      }

      UpdateEquipmentAssignmentDisplay();
    }

    protected void btnUnassignAllEq_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbAssignedEquipment.Items)
      {
        UpdateEquipmentAssignment("Remove", item);
      }

      UpdateEquipmentAssignmentDisplay();
    }

    /// <summary>
    /// Returns the row count of the last statement that succeeded, or -1 if none did. Nothing runs
    /// when TermId is not positive, when the course value is not an integer, or when the action is
    /// neither Add nor Remove, which are compared case-sensitively. A failed insert or delete is
    /// logged, and the loop moves on to the next section.
    /// </summary>
    private int UpdateEquipmentAssignment(string action, ListItem item)
    {
      int recordsAffected = -1;
      string selectedEquipment = item.Value;

      int selectedCrn;
      if ((TermId > 0) && int.TryParse(ddlCourse.SelectedValue, out selectedCrn))
      {
        string[] crnArray;

        // Unless the box is checked, the change spreads to every section of the same course in the
        // same term.
        if (cbxThisSectionOnly.Checked != true)
        {
          // Assign equipment to all sections of this course...
          string allCrns = GetAllAvailableCrns(selectedCrn.ToString());
          // Example: '10001', '10002' splits on commas into '10001' and  '10002', and trimming
          // spaces and single quotes leaves 10001 and 10002.
          crnArray = allCrns.Split(new[] { "," }, StringSplitOptions.None).Select(c => c.Trim(' ', '\'')).ToArray(); // the list comes as 'a', 'b'
        }
        else
        {
          // Otherwise, just assign it the this particular section of the course.
          crnArray = new string[1];
          crnArray[0] = selectedCrn.ToString();
        }
        foreach (String crn in crnArray)
        {
          if (action.Equals("Add"))
          {
            string insertEquipmentSql = "INSERT INTO courseEquipment (equipmentCatalogKeyId, crn) ";
            insertEquipmentSql += " VALUES (@equipmentCatalogKeyId, @crn);";
            try
            {
              recordsAffected = ExecuteParameterizedNonQuery(insertEquipmentSql,
                new SqlParameter("@equipmentCatalogKeyId", selectedEquipment),
                new SqlParameter("@crn", crn));
            }
            catch (Exception e)
            {
              log.Error("Error adding record - ", e);
            }
          }
          else if (action.Equals("Remove"))
          {
            string deleteEquipmentSql;
            deleteEquipmentSql = "DELETE FROM courseEquipment WHERE equipmentCatalogKeyId = @equipmentCatalogKeyId";
            deleteEquipmentSql += " AND crn = @crn;";
            try
            {
              recordsAffected = ExecuteParameterizedNonQuery(deleteEquipmentSql,
                new SqlParameter("@equipmentCatalogKeyId", selectedEquipment),
                new SqlParameter("@crn", crn));
            }
            catch (Exception e)
            {
              log.Error("Error deleting record - " + deleteEquipmentSql, e);
            }
          }
        }
      }

      return recordsAffected;
    }


    /// <summary>
    /// Rebinds both equipment lists so that each item shows on the side matching the rows just
    /// written.
    /// </summary>
    private void UpdateEquipmentAssignmentDisplay()
    {
      cbxThisSectionOnly.Checked = false; // reset once the whole action is done, not after its first item
      lsbAssignedEquipment.DataBind();
      lsbUnassignedEquipment.DataBind();
    }
    

    /// <summary>
    /// Finds the sections that share both the course and the term of the given section, including
    /// that section itself, and returns them as the list string that Utility.GetSqlList builds.
    /// </summary>
    private static string GetAllAvailableCrns(string crn)
    {
      var sql = "SELECT crn FROM crn WHERE courseKeyId = (SELECT courseKeyId FROM crn WHERE crn = '" + crn;
      sql += "') AND termKeyId = (SELECT termKeyId FROM crn WHERE crn = '" + crn + "');";
      return Utility.GetSqlList(sql);
    }


    /// <summary>
    /// The instructor buttons mirror the equipment ones, but UpdateInstructorAssignment writes only
    /// to the selected section and never to the course's other sections.
    /// </summary>
    protected void btnAssignAll_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbUnassignedInstructors.Items)
      {
        UpdateInstructorAssignment("Add", item);
      }

      UpdateInstructorAssignmentDisplay();
    }

    protected void btnAssign_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbUnassignedInstructors.Items)
      {
        if (item.Selected)
        {
          UpdateInstructorAssignment("Add", item);
        }
      }

      UpdateInstructorAssignmentDisplay();
    }

    protected void btnUnassign_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbAssignedInstructors.Items)
      {
        if (item.Selected)
        {
          UpdateInstructorAssignment("Remove", item);
        }
      }

      UpdateInstructorAssignmentDisplay();
    }

    protected void btnUnassignAll_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbAssignedInstructors.Items)
      {
        UpdateInstructorAssignment("Remove", item);
      }

      UpdateInstructorAssignmentDisplay();
    }


    /// <summary>
    /// Returns the affected row count, or -1 when TermId is not positive, the course value is not
    /// an integer, the action is unknown, or the statement throws.
    /// </summary>
    private int UpdateInstructorAssignment(string action, ListItem item)
    {
      int recordsAffected = -1;
      string selectedUserId = item.Value;

      int selectedCrn;
      if ((TermId > 0) && int.TryParse(ddlCourse.SelectedValue, out selectedCrn))
      {
        if (action.Equals("Add"))
        {
          string insertInstructorSql;
          insertInstructorSql = "INSERT INTO courseInstructor (AspNetUsersId, crn) ";
          insertInstructorSql += " VALUES (@AspNetUsersId, @crn);";
          try
          {
            recordsAffected = ExecuteParameterizedNonQuery(insertInstructorSql,
              new SqlParameter("@AspNetUsersId", selectedUserId),
              new SqlParameter("@crn", selectedCrn.ToString()));
          }
          catch (Exception e)
          {
            log.Error("Error adding record - ", e);
          }
        }
        else if (action.Equals("Remove"))
        {
          string deleteInstructorSql;
          deleteInstructorSql = "DELETE FROM courseInstructor WHERE AspNetUsersId = @AspNetUsersId";
          deleteInstructorSql += " AND crn = @crn;";
          try
          {
            recordsAffected = ExecuteParameterizedNonQuery(deleteInstructorSql,
              new SqlParameter("@AspNetUsersId", selectedUserId),
              new SqlParameter("@crn", selectedCrn.ToString()));
          }
          catch (Exception e)
          {
            log.Error("Error deleting record - " + deleteInstructorSql, e);
          }
        }
      }

      return recordsAffected;
    }


    private void UpdateInstructorAssignmentDisplay()
    {
      lsbAssignedInstructors.DataBind();

      lsbUnassignedInstructors.DataBind();
    }


    /// <summary>
    /// The enrollment buttons use the same loop-then-rebind pattern; UpdateCourseEnrollmentDisplay
    /// also reapplies the email filter, so the unenrolled list stays narrowed after a move.
    /// </summary>
    protected void btnAddAll_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbUnenrolled.Items)
      {
        UpdateEnrollment("Add", item);
      }

      UpdateCourseEnrollmentDisplay();
    }

    protected void btnAdd_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbUnenrolled.Items)
      {
        if (item.Selected)
        {
          UpdateEnrollment("Add", item);
        }
      }

      UpdateCourseEnrollmentDisplay();
    }

    protected void btnRemove_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbEnrolled.Items)
      {
        if (item.Selected)
        {
          UpdateEnrollment("Remove", item);
        }
      }

      UpdateCourseEnrollmentDisplay();
    }

    protected void btnRemoveAll_Click(object sender, EventArgs e)
    {
      foreach (ListItem item in lsbEnrolled.Items)
      {
        UpdateEnrollment("Remove", item);
      }

      UpdateCourseEnrollmentDisplay();
    }


    /// <summary>
    /// Unlike the equipment and instructor writers, this one needs only an integer course value,
    /// not a positive TermId. It returns the affected row count, or -1 if nothing ran or the
    /// statement threw.
    /// </summary>
    private int UpdateEnrollment(string action, ListItem item)
    {
      int recordsAffected = -1;
      string selectedUserId = item.Value;

      int selectedCrn;
      if (int.TryParse(ddlCourse.SelectedValue, out selectedCrn))
      {
        if (action.Equals("Add"))
        {
          string addEnrollment = "INSERT INTO courseEnrollment (AspNetUsersId, crn) VALUES (@AspNetUsersId, @crn);";

          try
          {
            recordsAffected = ExecuteParameterizedNonQuery(addEnrollment,
              new SqlParameter("@AspNetUsersId", selectedUserId),
              new SqlParameter("@crn", selectedCrn.ToString()));
          }
          catch (Exception e)
          {
            log.Error("Error adding record - ", e);
          }
        }
        else if (action.Equals("Remove"))
        {
          string deleteEnrollment = "DELETE FROM courseEnrollment WHERE AspNetUsersId = @AspNetUsersId"
            + " AND crn = @crn;";
          try
          {
            recordsAffected = ExecuteParameterizedNonQuery(deleteEnrollment,
              new SqlParameter("@AspNetUsersId", selectedUserId),
              new SqlParameter("@crn", selectedCrn.ToString()));
          }
          catch (Exception e)
          {
            log.Error("Error deleting record - " + deleteEnrollment, e);
          }
        }
      }

      return recordsAffected;
    }


    /// <summary>
    /// Rebinds the unenrolled list through btnApplyFilter_Click and then the enrolled list, and
    /// builds one heading suffix for all three panels from the section and the term.
    /// </summary>
    private void UpdateCourseEnrollmentDisplay()
    {
      btnApplyFilter_Click("", new EventArgs());

      lsbEnrolled.DataBind();

      // CONCAT joins course and section with a hyphen, so course ABC123 with section 02 gives
      // ABC123-02; a null result becomes an empty name.
      object courseLabel = Utility.ExecuteScalar("SELECT CONCAT(course, '-',courseSection) FROM crn LEFT OUTER JOIN course c ON "
        + "c.courseKeyId = crn.courseKeyId WHERE crn = '" + CrnCode + "'");
      string courseName = courseLabel == null ? "" : courseLabel.ToString();

      object termResult = Utility.ExecuteScalar("SELECT termDescription FROM term WHERE termKeyId = " + TermId);
      string termDescription = termResult == null ? "" : termResult.ToString();


      lblEquipmentAssigment.Text = "Equipment Assigment for " + courseName + " - " + termDescription;
      lblCourseInstructorAssigment.Text = "Course Instructor Assigment for " + courseName + " - " + termDescription;
      lblCourseEnrollment.Text = "Course Enrollment for " + courseName + " - " + termDescription;
    }

    protected void btnApplyFilter_Click(object sender, EventArgs e)
    {
      // The old filter parameter is removed first, so repeated applies never hold two parameters
      // named filter, and an empty box restores the unfiltered query with no leftover parameter.
      Parameter filterParameter = SqlUnenrolledStudentsDS.SelectParameters["filter"];
      if (filterParameter != null) SqlUnenrolledStudentsDS.SelectParameters.Remove(filterParameter);

      if (!string.IsNullOrWhiteSpace(txtFilter.Text))
      {
        // The filter is a prefix match: the text ab becomes LIKE 'ab%', listing users whose email
        // starts with ab and who are not enrolled in the section.
        SqlUnenrolledStudentsDS.SelectCommand = "SELECT Id, Email FROM AspNetUsers WHERE Id NOT IN "
          + "(SELECT AspNetUsersId FROM [courseEnrollment] WHERE crn = @crn) AND Email LIKE @filter + '%'";
        SqlUnenrolledStudentsDS.SelectParameters.Add("filter", txtFilter.Text);
      }
      else
        SqlUnenrolledStudentsDS.SelectCommand = "SELECT Id, Email FROM AspNetUsers WHERE Id NOT IN "
          + "(SELECT AspNetUsersId FROM [courseEnrollment] WHERE crn = @crn)";

      lsbUnenrolled.DataBind();
    }

    /// <summary>
    /// Typing in the filter box applies the filter in the same way the button does.
    /// </summary>
    protected void txtFilter_TextChanged(object sender, EventArgs e)
    {
      btnApplyFilter_Click(sender, e);
    }
    #endregion

    #region Excel importer

    /// <summary>
    /// The file name must contain a fixed source name and the text xls. The check is
    /// case-sensitive, and xls also matches .xlsx. A failed check or an unreadable file stops with
    /// a red status message, while a successful import writes its own status text.
    /// </summary>
    protected void btnImportBanner_Click(object sender, EventArgs e)
    {
      lblUploadStatus.ForeColor = Color.Blue;
      if (!fupBanner.FileName.Contains("Argos") || !fupBanner.FileName.Contains("xls"))
      {
        lblUploadStatus.Text = "This can only import Argos files that have been converted to xlsx or xls";
        lblUploadStatus.ForeColor = Color.Red;
        return;
      }
      Stream fileStream = fupBanner.FileContent;
      IExcelDataReader excelReader = GetExcelDataReader(fileStream);

      if (excelReader == null)
      {
        lblUploadStatus.Text = "File is empty or format not supported, could not be converted to Excel";
        lblUploadStatus.ForeColor = Color.Red;
        return;
      }
      AddParticipantsToDb(excelReader);
    }


    /// <summary>
    /// Reads only the first worksheet, with row 0 as headers. A header naming a known column,
    /// matched after lowercasing, overrides that column's default index; siteIndex has no header
    /// case and stays at 8. New users are counted before the student pass, after it, and after the
    /// instructor pass, so the status reports the two differences. For example, counts of 100, 130
    /// and 133 report 30 new students and 3 new instructors.
    /// </summary>
    private int AddParticipantsToDb(IExcelDataReader excelReader)
    {
      int count = 0;

      int initialUserCount = this.GetAspNetUsersCount();
      int midpointUserCount = 0;
      int finalUserCount = 0;
      // Convert the Excel worksheet to a DataTable in a DataSet
      System.Data.DataSet worksheetContents = excelReader.AsDataSet();
      DataTableCollection workSheets = worksheetContents.Tables;
      DataTable sheet = workSheets[0];
      int termIndex = 3;
      int crnIndex = 4;
      int courseIndex = 5;
      int instIndex = 6;
      int siteIndex = 8;
      int studentEmailIndex = 22;
      DataRow headerRow = sheet.Rows[0];
      // Get the columns or search for the indexes to those columns
      // Column: calvevanEmail.  Might be pidm.
      object[] headers = headerRow.ItemArray;
      for (int col = 0; col < headers.Length; col++)
      {
        string colName = headers[col].ToString().ToLower();
        switch (colName)
        {
          case "term":
            termIndex = col;
            break;
          case "crn":
            crnIndex = col;
            break;
          case "course":
            courseIndex = col;
            break;
          case "instructor":
            instIndex = col;
            break;
          case "campus":
          case "nsccemail":
            studentEmailIndex = col;
            break;
        }
      }
      // Process the work sheet
      // Get the 1st row in the spreadsheet to pull out the term code
      DataRow firstDataRow = null;
      // The term from the first data row is added if it is missing; a sheet with only a header row
      // skips this step and, later, the instructor pass.
      if (sheet.Rows.Count > 1)
      {
        firstDataRow = sheet.Rows[1];
        AddTerm2Db(firstDataRow[termIndex]);
      }

      // A set, so an instructor who repeats on many student rows with the same course, section and
      // site is processed once.
      HashSet<string> instructors = new HashSet<string>();

      // Start at i = 1 to skip the header
      for (int i = 1; i < sheet.Rows.Count; i++)
      {
        DataRow dataRow = sheet.Rows[i];
        // Use email as the username for each user account
        // Make sure the courses are Labs and add the user and password for each row
        if (IsALabCourse(dataRow[courseIndex]))
        {
          log.Info("Add the user to AspNetUsers");
          try
          {
            // An existing account makes AddUserAndRole return false without throwing, so the
            // enrollment below still runs for returning students.
            AddUserAndRole(dataRow[studentEmailIndex], "authenticatedUser");

            log.Info("Enroll the user");
            // Enrollment goes through a stored procedure with positional @0 and @1 arguments, the
            // student email and the section. Any exception here skips the instructor capture for
            // this row and is logged.
            string enrollQuery = "EXEC AddStudentEnrollment @0, @1";
            var aspNetRoles = new AspNetRoles();
            aspNetRoles.Execute(enrollQuery, new[] { dataRow[studentEmailIndex], dataRow[crnIndex] });
            log.Info("User add finished");

            // Add instructors from the crn sheet - DO THIS DURING THE ADD USER
            if (dataRow[instIndex] != DBNull.Value)
            {
              // The entry joins instructor, course cell, section and site with hyphens;
              // AddInstructors expects the course cell to hold a hyphen of its own, which gives
              // five fields.
              instructors.Add(dataRow[instIndex] + "-" + dataRow[courseIndex] + "-" + dataRow[crnIndex]
                + "-" + dataRow[siteIndex]);
            }
          }
          catch (Exception e)
          {
            log.Error("Import error. Did not add " + dataRow[studentEmailIndex], e);
          }
        }
      }
      midpointUserCount  = GetAspNetUsersCount();

      // Users created by AddInstructors count as instructors because they fall between the
      // midpoint and final counts.
      if (firstDataRow != null) AddInstructors(instructors, firstDataRow[termIndex].ToString()); // All instructors are the same term
      finalUserCount = GetAspNetUsersCount();

      lblUploadStatus.Text = string.Format("{0} new students and {1} new instructors were added.", midpointUserCount - initialUserCount, finalUserCount - midpointUserCount);
      return count;
    }


    /// <summary>
    /// Returns the AspNetUsers row count, or 0 when the scalar is null or is not an integer.
    /// </summary>
    private int GetAspNetUsersCount()
    {
      int userCount = 0;
      object cnt = Utility.ExecuteScalar("SELECT COUNT(*) FROM AspNetUsers");
      if (cnt != null)
      {
        int.TryParse(cnt.ToString(), out userCount);
      }
      return userCount;
    }


    /// <summary>
    /// Checks whether the course is flagged as a lab course
    /// </summary>
    private bool IsALabCourse(object crs)
    {
      bool retVal = false;
      string crsPrefix = "";
      // Uses the first six characters of the cell as the course key, so ABC123-02 looks up ABC123.
      // A shorter or null cell, or a missing or unparsable flag, returns false.
      if (crs != null && crs.ToString().Length >= 6)
      {
        crsPrefix = crs.ToString().Substring(0, 6);
        object courseValue = ExecuteParameterizedScalar("SELECT isLabCourse FROM course WHERE course = @course;",
          new SqlParameter("@course", crsPrefix));
        if (courseValue != null) bool.TryParse(courseValue.ToString(), out retVal);
      }
      return retVal;
    }


    /// <summary>
    /// Returns the term's key, inserting the term first when its code is not found. After an insert
    /// it reads the key back, and -2 means the row still could not be found or parsed. The end date
    /// is set to 112 days after the start date that CollegeTermToDate derives.
    /// </summary>
    private int AddTerm2Db(object firstRowTerm)
    {
      string term = firstRowTerm.ToString();
      int termKeyId = -1;

      object termKeyVal = ExecuteParameterizedScalar("SELECT termKeyId FROM term WHERE calvevanTermCode = @term;",
        new SqlParameter("@term", term));
      if ((termKeyVal != null) && int.TryParse(termKeyVal.ToString(), out termKeyId)) return termKeyId;

      DateTime startDate = SqlDataReaderExtensions.CollegeTermToDate(term);
      DateTime endDate = SqlDataReaderExtensions.CollegeTermToDate(term).AddDays(112);
      string TermInsert = "INSERT INTO term (calvevanTermCode, termDescription, termStart, termEnd) ";
      TermInsert += " VALUES (@term, '', @termStart, @termEnd)";
      ExecuteParameterizedNonQuery(TermInsert,
        new SqlParameter("@term", term),
        new SqlParameter("@termStart", startDate.ToString("yyyy-MM-dd")),
        new SqlParameter("@termEnd", endDate.ToString("yyyy-MM-dd")));
      
      // Get the id for the term to do the instructor add
      termKeyVal = ExecuteParameterizedScalar("SELECT termKeyId FROM term WHERE calvevanTermCode = @term;",
        new SqlParameter("@term", term));
      if ((termKeyVal == null) || !int.TryParse(termKeyVal.ToString(), out termKeyId)) termKeyId = -2;

      return termKeyId;
    }


    /// <summary>
    /// Each entry is split on hyphens and needs at least five parts: name, course, section, crn and
    /// site. Example: Roe Max-ABC123-02-10001-S1 gives the login mroe (the first letter of the
    /// second name word plus the first word, lowercased), course ABC123, section 02, crn 10001 and
    /// site S1. A one-word name or a course shorter than six characters throws, and the outer catch
    /// logs and skips that entry.
    /// </summary>
    private void AddInstructors(HashSet<string> instructors, string term)
    {
      log.Info("Instructors and crns add started");
      foreach (string instructorEntry in instructors)
      {
        try
        {
          string[] fields = instructorEntry.Split(new[] { "-" }, StringSplitOptions.None);
          if (fields.Length < 5) continue;
          string[] nameFromFile = fields[0].Split(new[] { " " }, StringSplitOptions.None);
          string loginName = (nameFromFile[1].Substring(0, 1) + nameFromFile[0]).ToLower();
          // The email is the login name with a fixed domain appended, and it also serves as the
          // username of the account created below.
          string email = loginName + "@college.example";
          string course = fields[1].Substring(0, 6);
          string section = fields[2];
          string crn = fields[3];
          string query = "";

          // Don't need to check if user exists since this method does it.
          AddUserAndRole(email, "instructor");
          string userId = AspNetUsers.GetUidFromEmail(email);
          // Add the instructor to this section's course
          log.Info("Add the instructor to course");

          // Each stored-procedure call has its own catch, so a failed instructor link still lets
          // the section and equipment steps run for this entry.
          query = "EXEC AddInstructorToCourse @0, @1" ;
          var courseInstructor = new CourseInstructor();
          try
          {
            courseInstructor.Execute(query, new[] { email, crn });
          }
          catch(Exception e)
          {
            log.Error("Could not add instructor " + email + " to " + crn + " in database", e);
          }

          // Add the section to the CRN database using lab rooms assigned
          int labKeyId = GetDefaultLab(fields); // 1 Lab 1, 2 Lab 2
          // The section row receives the crn, course, section, term code, instructor email and
          // default lab, in the @0 to @5 order used in the call.
          query = "EXEC AddCrn @0, @1, @2, @3, @4, @5";
          var cCrn = new Crn();
          try
          {
            cCrn.Execute(query, new object[] { crn, course, section, term, email, labKeyId });
          }
          catch( Exception e)
          {
            log.Error("Could not add crn " + crn + " to database", e);
          }

          // Copies the equipment used by other sections of the same course to this section.
          AddDefaultEquip(crn);
        }
        catch (Exception e)
        {
          log.Error("Error adding instructor ", e);
        }
      }
      log.Info("Instructors add finished");
    }


    /// <summary>
    /// Starts from lab 2 when the site code contains an uppercase S and from lab 1 otherwise, so S1
    /// gives 2 and N1 gives 1. It then looks for a lab that the same course used at the same site
    /// as that lab, taking the one from the highest term code. The starting value is kept when no
    /// lab is found or the query fails.
    /// </summary>
    private int GetDefaultLab(string[] instructorFields)
    {
      string course = instructorFields[1].Substring(0, 6);
      string siteCode = instructorFields[4];
      int labId = siteCode.Contains("S") ? 2 : 1;
      // Using course number for the last n semesters, assign the crn to the right room automatically
      string query = "SELECT TOP 1 crn.LabKeyId FROM crn INNER JOIN course AS c ON crn.courseKeyId = c.courseKeyId ";
      query += " INNER JOIN Lab AS l ON crn.LabKeyId = l.LabKeyId INNER JOIN term AS t ON crn.termKeyId = t.termKeyId ";
      query += " WHERE c.course = @course AND l.siteKeyId = (SELECT siteKeyId FROM Lab WHERE LabKeyId = @labId)";
      query += " ORDER BY t.calvevanTermCode DESC";
      try
      {
        object lab = ExecuteParameterizedScalar(query,
          new SqlParameter("@course", course),
          new SqlParameter("@labId", labId));
        int labint;
        if (lab != null && int.TryParse(lab.ToString(), out labint)) labId = labint;
      }
      catch(Exception e)
      {
        log.Error("SELECT error " + query, e);
      }
      return labId;
    }


    /// <summary>
    /// Collects the distinct equipment ids linked to any section of the same course, in any term,
    /// and inserts each one that this section lacks. Returns the number inserted, or -1 after any
    /// failure even if some inserts already happened; the connection is closed in finally either
    /// way.
    /// </summary>
    private int AddDefaultEquip(string crn)
    {
      int count = 0;
      SqlCommand cmd;
      // Get the equipment previous used for this crn when it was previously taught
      string query = "SELECT equipmentCatalogKeyId FROM courseEquipment WHERE crn IN ";
      query += " (SELECT crn FROM crn WHERE courseKeyId = (SELECT courseKeyId FROM crn WHERE crn = @crn)) ";
      query += " GROUP BY equipmentCatalogKeyId";
      cmd = Utility.GetSqlCommand(query);
      cmd.Parameters.AddWithValue("@crn", crn);
      try
      {
        cmd.Connection.Open();
        SqlDataReader dataReader = cmd.ExecuteReader();
        while (dataReader.Read())
        {
          int catalogId = dataReader.SafeGetInt32(0, -1);
          // At this point, I have the DB index value of the equipment
          // Pass the crn and the equip id, id returned is -1 make an insert of it, else it already exists, just return the count
          string eQuery = "SELECT courseEquipmentKeyId FROM courseEquipment WHERE crn = @crn";
          eQuery += " AND equipmentCatalogKeyId = @equipmentCatalogKeyId;";
          object eid = ExecuteParameterizedScalar(eQuery,
            new SqlParameter("@crn", crn),
            new SqlParameter("@equipmentCatalogKeyId", catalogId));
          // A lookup that finds no row gives null from ExecuteParameterizedScalar, which marks
          // this equipment as missing for the section.
          if (eid == null || string.IsNullOrWhiteSpace(eid.ToString()))
          {
            eQuery = "INSERT INTO courseEquipment (crn, equipmentCatalogKeyId) VALUES (@crn, @equipmentCatalogKeyId)";
            ExecuteParameterizedNonQuery(eQuery,
              new SqlParameter("@crn", crn),
              new SqlParameter("@equipmentCatalogKeyId", catalogId));
            count++;
          }
        }
      }
      catch(Exception e)
      {
        log.Error("Equip add failed ", e);
        log.Error("query = " + query);
        count = -1;
      }
      finally
      {
        if (cmd.Connection.State == ConnectionState.Open) cmd.Connection.Close();
      }
      return count;
    }

    /// <summary>
    /// Opens the command's connection, runs the command and closes the connection in finally, so an
    /// exception reaches the caller with the connection closed. DBNull is turned into null, so
    /// callers test only for null.
    /// </summary>
    private static object ExecuteParameterizedScalar(string query, params SqlParameter[] parameters)
    {
      SqlCommand cmd = Utility.GetSqlCommand(query);
      cmd.Parameters.AddRange(parameters);
      try
      {
        cmd.Connection.Open();
        object result = cmd.ExecuteScalar();
        return result == DBNull.Value ? null : result;
      }
      finally
      {
        if (cmd.Connection.State == ConnectionState.Open) cmd.Connection.Close();
      }
    }

    /// <summary>
    /// Returns ExecuteNonQuery's affected row count. An exception propagates after the connection
    /// is closed, which is why the callers above wrap their calls in try.
    /// </summary>
    private static int ExecuteParameterizedNonQuery(string query, params SqlParameter[] parameters)
    {
      SqlCommand cmd = Utility.GetSqlCommand(query);
      cmd.Parameters.AddRange(parameters);
      try
      {
        cmd.Connection.Open();
        return cmd.ExecuteNonQuery();
      }
      finally
      {
        if (cmd.Connection.State == ConnectionState.Open) cmd.Connection.Close();
      }
    }

    /// <summary>
    /// Returns true only when a new account is created; an existing username or email makes Create
    /// fail, which skips the role, the confirmation and the mail. Any exception, including one from
    /// sending mail after the account exists, is logged and leaves the result as it was set so far.
    /// </summary>
    private bool AddUserAndRole(object calvevanEmail, string role)
    {
      log.Info("Entering AddUserAndRole");
      bool retVal = false;
      try {
        ApplicationDbContext context = new ApplicationDbContext();
        UserManager<ApplicationUser> manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));
        ApplicationUser newUser = new ApplicationUser { UserName = calvevanEmail.ToString(), Email = calvevanEmail.ToString() };
        // Each new user gets an initial password of their own, given in the welcome mail.
        byte[] passwordBytes = new byte[9];
        using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(passwordBytes);
        // Nine random bytes encode to twelve Base64 characters with no padding, and that string is
        // both the account password and the one shown in the welcome mail.
        string initialPassword = Convert.ToBase64String(passwordBytes);
        var identityResult = manager.Create(newUser, initialPassword);
        if (identityResult.Succeeded)
        {
          log.Info("User added, set role to " + role);
          // The role is added only if the user does not already hold it, and each step looks the
          // user up again by email.
          if (!manager.IsInRole(manager.FindByEmail(calvevanEmail.ToString()).Id, role))
          {
            identityResult = manager.AddToRole(manager.FindByEmail(calvevanEmail.ToString()).Id, role);
          }
          string userId = manager.FindByEmail(calvevanEmail.ToString()).Id;
          string query = "UPDATE AspNetUsers SET EmailConfirmed = '1' WHERE Id = '" + userId + "'";
          Utility.ExecuteNonQuery(query);
          retVal = true;
          var appUserManager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();

          string absoluteUri = Request.Url.AbsoluteUri;
          string absolutePath = Request.Url.AbsolutePath;
          // In the absolute URI the request path is replaced by a single slash, and the account
          // and manual paths are appended to that result to form the links.
          string baseUri = absoluteUri.Replace(absolutePath, "/");

          string accountForgot = "Account/Forgot?Username=" + calvevanEmail.ToString();
          string infoPasswordReset = "Account/Information/HowDoIResetMyPassword.pdf";
          string firstTimeInstructions = "Account/Information/CalvevanLabSiteUsersManual.pdf";
          string instructorsManual = "Account/Information/CalvevanLabSiteInstructorsManual.pdf";

          string resetUrl = baseUri + accountForgot;
          string pdfUrl = baseUri + infoPasswordReset;
          string firstUrl = baseUri + firstTimeInstructions;
          string instUrl = baseUri + instructorsManual;
          string message = "<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\">";
          message += "</head>";
          message += "<body text=\"#000000\" bgcolor=\"#FFFFFF\">Hello,<br><br>Welcome to the Riverbend Technical ";
          message += "Institute Hybrid Course Reservation System! <br><br> Here you can login to ";
          // Instructors get a different purpose sentence and guide link; every other role gets the
          // user's guide.
          if(role.Equals("instructor")) message += "manage lab times, lab equipment, and student appointments. ";
          else message += "reserve lab time, lab equipment, and make appointments with your instructors. ";
          message += "<br><br>Your initial password is <b>" + initialPassword + "</b>";
          message += "<br><br>Get started by clicking ";
          message += "<a href=\"" + resetUrl + "\">here</a> and then click the Email Reset Link.  ";
          message += "You will receive an email with a reset link (check your SPAM folder if you do not get it within 5 ";
          message += "minutes). Follow the instructions to set your password or click ";
          message += "<a href=\"" + pdfUrl + "\">here</a> for instructions.<br><br>";
          if (role.Equals("instructor")) message += "Click <a href=\"" + instUrl + "\">here</a> for the instructor's guide.<br>";
          else message += "Click <a href=\"" + firstUrl + "\">here</a> for the user's guide.<br>";
          message += "<br>Best regards,<br>CALVEVAN Staff";
          message += "</body></html>";

          var user = appUserManager.FindByName(calvevanEmail.ToString());
          // The mail goes through the OWIN user manager, which looks the user up by name; the
          // username was set equal to the email.
          appUserManager.SendEmail(user.Id, "Welcome to the CALVEVAN Hybrid Lab Reservation System!  Set Your Password", message);
        }
      }
      catch(Exception e)
      {
        log.Error("Error adding user ", e);
      }
      log.Info("Leaving AddUserAndRole");
      return retVal;
    }


    public static IExcelDataReader GetExcelDataReader(Stream stream)
    {
      IExcelDataReader excelReader = null;
      // ExcelReaderFactory.CreateReader detects the workbook format from the stream.
      try { excelReader = ExcelReaderFactory.CreateReader(stream); }
      catch (Exception) { } // not a readable .xlsx or .xls file: null, as the caller expects
      return excelReader;
    }


    #endregion

    #region Lab selection tab stuff

    /// <summary>
    /// With no lab chosen (an empty value or 0) the box is unchecked and editing stops. Otherwise
    /// the lab list is rebound and the previous value is reselected, because rebinding clears the
    /// selection.
    /// </summary>
    protected void cbxEditRoom_CheckedChanged(object sender, EventArgs e)
    {
      string labId = ddlLab.SelectedValue;
      if (string.IsNullOrWhiteSpace(labId) || labId.Equals("0"))
      {
        cbxEditRoom.Checked = false;
        return;
      }
      ddlLab.DataBind();
      ddlLab.SelectedValue = labId;
    }


    /// <summary>
    /// Writes the new lab only while edit mode is checked, using the selected course value as the
    /// crn, and then unchecks the box, so each room change needs the box checked again.
    /// </summary>
    protected void ddlLab_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (!cbxEditRoom.Checked) 
      {
        // nothing to do						
        cbxEditRoom.Checked = false;
        return;
      }
      string crn = ddlCourse.SelectedValue;
      string labId = ddlLab.SelectedValue;
      string query = "UPDATE crn SET LabKeyId = @labId WHERE crn = @crn";
      // Can't see changes in the SQL data source automatically, Select the drop down, it will select what you need
      ExecuteParameterizedNonQuery(query,
        new SqlParameter("@labId", labId),
        new SqlParameter("@crn", crn));
      cbxEditRoom.Checked = false;
    }
    #endregion
  }
}

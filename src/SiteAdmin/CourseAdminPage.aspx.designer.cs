namespace ThreeDLabManager.SiteAdmin
{
  public partial class CourseAdminPage
  {
    protected global::System.Web.UI.WebControls.DropDownList ddlTerm;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlTermDS;
    protected global::System.Web.UI.WebControls.DropDownList ddlCourse;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlCourseDS;
    protected global::System.Web.UI.WebControls.DropDownList ddlLab;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlLabDS;
    protected global::System.Web.UI.WebControls.CheckBox cbxEditRoom;
    protected global::System.Web.UI.WebControls.Panel pnlEquipmentAssignment;
    protected global::System.Web.UI.WebControls.Label lblEquipmentAssigment;
    protected global::System.Web.UI.WebControls.ListBox lsbUnassignedEquipment;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlUnassignedEquipmentDS;
    protected global::System.Web.UI.WebControls.Button btnAssignAllEq;
    protected global::System.Web.UI.WebControls.Button btnAssignEq;
    protected global::System.Web.UI.WebControls.Button btnUnassignEq;
    protected global::System.Web.UI.WebControls.Button btnUnassignAllEq;
    protected global::System.Web.UI.WebControls.ListBox lsbAssignedEquipment;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlAssignedEquipmentDS;
    protected global::System.Web.UI.WebControls.CheckBox cbxThisSectionOnly;
    protected global::System.Web.UI.WebControls.Panel pnlInstructorAssignment;
    protected global::System.Web.UI.WebControls.Label lblCourseInstructorAssigment;
    protected global::System.Web.UI.WebControls.ListBox lsbUnassignedInstructors;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlUnassignedInstructorsDS;
    protected global::System.Web.UI.WebControls.Button btnAssignAll;
    protected global::System.Web.UI.WebControls.Button btnAssign;
    protected global::System.Web.UI.WebControls.Button btnUnassign;
    protected global::System.Web.UI.WebControls.Button btnUnassignAll;
    protected global::System.Web.UI.WebControls.ListBox lsbAssignedInstructors;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlAssignedInstructorsDS;
    protected global::System.Web.UI.WebControls.TextBox txtFilter;
    protected global::System.Web.UI.WebControls.Button btnApplyFilter;
    protected global::System.Web.UI.WebControls.Label lblCourseEnrollment;
    protected global::System.Web.UI.WebControls.ListBox lsbUnenrolled;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlUnenrolledStudentsDS;
    protected global::System.Web.UI.WebControls.Button btnAddAll;
    protected global::System.Web.UI.WebControls.Button btnAdd;
    protected global::System.Web.UI.WebControls.Button btnRemove;
    protected global::System.Web.UI.WebControls.Button btnRemoveAll;
    protected global::System.Web.UI.WebControls.ListBox lsbEnrolled;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlEnrolledStudentsDS;
    protected global::System.Web.UI.UpdatePanel udpLab;
    protected global::System.Web.UI.WebControls.Label lblRoom;
    protected global::System.Web.UI.WebControls.ListBox lsbCrn;
    protected global::System.Web.UI.WebControls.Button Button1;
    protected global::System.Web.UI.WebControls.Button Button2;
    protected global::System.Web.UI.WebControls.Button Button3;
    protected global::System.Web.UI.WebControls.Button Button4;
    protected global::System.Web.UI.WebControls.ListBox lsbLab;
    protected global::System.Web.UI.WebControls.SqlDataSource SqlLabRoomDS;
    protected global::System.Web.UI.WebControls.CheckBox cbxRoomThisSectionOnly;
    protected global::System.Web.UI.WebControls.Panel pnlExcel;
    protected global::System.Web.UI.WebControls.FileUpload fupBanner;
    protected global::System.Web.UI.WebControls.Button btnImportBanner;
    protected global::System.Web.UI.WebControls.HyperLink hplImportTemplate;
    protected global::System.Web.UI.WebControls.Label lblUploadStatus;
    protected global::System.Web.UI.WebControls.HyperLink hplInstructorsGuide;
  }
}

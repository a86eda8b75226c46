namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppEquipmentAdminPage
    {
        protected global::System.Web.UI.UpdatePanel updEquipmentInfo;
        protected global::System.Web.UI.WebControls.DropDownList ddlEqGroupSel;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlEqGroupSelDS;
        protected global::System.Web.UI.WebControls.Button btnAddGroup;
        protected global::System.Web.UI.WebControls.Button btnSaveGroup;
        protected global::System.Web.UI.WebControls.HyperLink hplInstructorsGuide;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblAddGroup;
        protected global::System.Web.UI.WebControls.TextBox txtAddGroup;
        protected global::System.Web.UI.WebControls.Label txtError;
        protected global::System.Web.UI.WebControls.Panel pnlEditEquipment;
        protected global::System.Web.UI.WebControls.Label lblEdit;
        protected global::System.Web.UI.WebControls.TextBox txtDescription;
        protected global::System.Web.UI.WebControls.TextBox txtModelNumber;
        protected global::System.Web.UI.WebControls.TextBox txtComments;
        protected global::System.Web.UI.WebControls.TextBox txtWebPage;
        protected global::System.Web.UI.WebControls.TextBox txtImageLink;
        protected global::System.Web.UI.WebControls.Button btnSelectImage;
        protected global::System.Web.UI.WebControls.Panel pnlImages;
        protected global::System.Web.UI.WebControls.ListBox lbxImages;
        protected global::System.Web.UI.WebControls.TextBox txtDatasheetLink;
        protected global::System.Web.UI.WebControls.Button btnSelectDataSheet;
        protected global::System.Web.UI.WebControls.Panel pnlDataSheets;
        protected global::System.Web.UI.WebControls.ListBox lbxDataSheets;
        protected global::System.Web.UI.WebControls.DropDownList ddlGroupsKeyId;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlEqGroupDS;
        protected global::System.Web.UI.WebControls.CheckBox chbInActive;
        protected global::System.Web.UI.WebControls.Label lblAdd;
        protected global::System.Web.UI.WebControls.Button btnAdd;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.GridView gvEquipmentInfo;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlEquipmentInfoDS;
        protected global::System.Web.UI.UpdatePanel udpEquipmentAssignment;
        protected global::System.Web.UI.WebControls.Button btnEquipmentAssignment;
        protected global::System.Web.UI.WebControls.Panel pnlEquipmentAssignment;
        protected global::System.Web.UI.WebControls.DropDownList ddlCourse;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlCourseDS;
        protected global::System.Web.UI.WebControls.DropDownList ddlTerm;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlTermDS;
        protected global::System.Web.UI.WebControls.Label lblSerialNum;
        protected global::System.Web.UI.WebControls.TextBox txtSerialNum;
        protected global::System.Web.UI.WebControls.Label lblRoom;
        protected global::System.Web.UI.WebControls.DropDownList ddlRoom;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlRoomDS;
        protected global::System.Web.UI.WebControls.Button btnAssignEq;
        protected global::System.Web.UI.WebControls.Button btnAssignEqCancel;
        protected global::System.Web.UI.WebControls.Label lblAssignError;
        protected global::System.Web.UI.WebControls.GridView gvAssignedEquipment;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlAssignedEquipDS;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlLabDS;
        protected global::System.Web.UI.UpdatePanel updUpload;
        protected global::System.Web.UI.WebControls.Button btnShowUpload;
        protected global::System.Web.UI.WebControls.Panel pnlUpload;
        protected global::System.Web.UI.WebControls.Button btnUploadImage;
        protected global::AspNetStubs.WebControls.FileUpload fluEquipmentImage;
        protected global::System.Web.UI.WebControls.Button btnUploadDatasheet;
        protected global::AspNetStubs.WebControls.FileUpload fluEquipmentDatasheet;
    }
}

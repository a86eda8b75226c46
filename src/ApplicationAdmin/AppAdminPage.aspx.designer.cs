namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppAdminPage
    {
        protected global::System.Web.UI.ScriptManagerProxy ScriptManagerProxy2;
        protected global::System.Web.UI.WebControls.DropDownList ddlSite;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlSiteDS;
        protected global::System.Web.UI.WebControls.Panel pnlDefaultHours;
        protected global::System.Web.UI.WebControls.DropDownList ddlTerm;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlTermDS;
        protected global::System.Web.UI.WebControls.GridView gvDefaultHours;
        protected global::System.Web.UI.WebControls.Button btnGenerateHours;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlDefaultHoursDS;
        protected global::System.Web.UI.WebControls.Label lblSpecialHours;
        protected global::System.Web.UI.WebControls.GridView gvSpecialHours;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlSpecialHoursDS;
        protected global::System.Web.UI.WebControls.Button btnSpecialHours;
        protected global::System.Web.UI.WebControls.Label lblError;
        protected global::System.Web.UI.WebControls.Panel pnlSpecialHours;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.TextBox txtSpecialHoursType;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.TextBox txtSpecialHoursDate;
        protected global::System.Web.UI.WebControls.Label Label9;
        protected global::System.Web.UI.WebControls.TextBox txtSpecialHoursStart;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.TextBox txtSpecialHoursEnd;
        protected global::System.Web.UI.WebControls.Label Label8;
        protected global::System.Web.UI.WebControls.TextBox txtSpecialHoursComments;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Panel pnlRoom;
        protected global::System.Web.UI.WebControls.GridView gvRoom;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlRoomDS;
        protected global::System.Web.UI.WebControls.TextBox txtRoomNumber;
        protected global::System.Web.UI.WebControls.Button btnAddRoom;
        protected global::System.Web.UI.WebControls.Button btnCancelAddRoom;
        protected global::System.Web.UI.WebControls.GridView gvAppSiteInfo;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlAppSiteInfoDS;
        protected global::System.Web.UI.WebControls.Panel pnlAddTerm;
        protected global::System.Web.UI.WebControls.TextBox txtTermCode;
        protected global::System.Web.UI.WebControls.TextBox txtTermDescription;
        protected global::System.Web.UI.WebControls.TextBox txtTermStart;
        protected global::System.Web.UI.WebControls.TextBox txtTermEnd;
        protected global::System.Web.UI.WebControls.Button btnSaveTerm;
        protected global::System.Web.UI.WebControls.Button btnCancelTerm;
        protected global::System.Web.UI.WebControls.Button btnUploadLogo;
        protected global::System.Web.UI.WebControls.FileUpload fluLogo;
        protected global::System.Web.UI.WebControls.Button btnUploadIcon;
        protected global::System.Web.UI.WebControls.FileUpload fluIcon;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl jsonDiv;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdClient;
    }
}

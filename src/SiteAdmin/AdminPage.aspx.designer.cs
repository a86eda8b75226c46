namespace ThreeDLabManager
{
    public partial class AdminPage
    {
        protected global::System.Web.UI.ScriptManagerProxy ScriptManagerProxy3;
        protected global::System.Web.UI.WebControls.Label lblCurrentSite;
        protected global::System.Web.UI.WebControls.DropDownList ddlSite;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlSiteDS;
        protected global::System.Web.UI.UpdatePanel uplCrnSelect;
        protected global::System.Web.UI.WebControls.DropDownList ddlCrn;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlCrnDS;
        protected global::System.Web.UI.WebControls.DropDownList ddlTerm;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlTermDS;
        protected global::System.Web.UI.WebControls.Panel pnlBusinessHours;
        protected global::System.Web.UI.WebControls.Label lblCalendarTitle;
        protected global::System.Web.UI.UpdatePanel uplSiteInfo;
        protected global::System.Web.UI.WebControls.Button btnGenerateSI;
        protected global::System.Web.UI.WebControls.GridView gvSiteInformation;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlSiteInformationDS;
        protected global::System.Web.UI.WebControls.HyperLink hplInstructorsGuide;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl jsonDiv;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdClient;
    }
}

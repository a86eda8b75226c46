namespace ThreeDLabManager
{
    public partial class ReservationCalendar
    {
        protected global::System.Web.UI.ScriptManagerProxy ScriptManagerProxy1;

        protected global::System.Web.UI.UpdatePanel UpdatePanel3;

        protected global::System.Web.UI.WebControls.Label lblEnrolledCourses;

        protected global::System.Web.UI.WebControls.DropDownList ddlEnrolledCourses;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlCourseDS;

        protected global::System.Web.UI.WebControls.DropDownList ddlAvailableResources;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlCourseEquipmentDS;

        protected global::System.Web.UI.WebControls.DropDownList ddlTerm;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlTermDS;

        protected global::System.Web.UI.WebControls.Panel pnlUser;

        protected global::System.Web.UI.WebControls.DropDownList ddlUser;

        protected global::System.Web.UI.WebControls.Label lblUser;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlUserSelDS;

        protected global::System.Web.UI.WebControls.Substitution legend;

        protected global::System.Web.UI.WebControls.Label lblClassroom;

        protected global::System.Web.UI.WebControls.HyperLink hplUserGuide;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl jsonDiv;

        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hdClient;
    }
}

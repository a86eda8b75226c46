namespace ThreeDLabManager
{
    public partial class UsageRecorder
    {
        protected global::System.Web.UI.WebControls.Panel pnlEdit;

        protected global::System.Web.UI.WebControls.Label lblDate;

        protected global::System.Web.UI.WebControls.Label lblEquip;

        protected global::System.Web.UI.WebControls.TextBox txtStart;

        protected global::System.Web.UI.WebControls.TextBox txtEnd;

        protected global::System.Web.UI.WebControls.Button btnOK;

        protected global::System.Web.UI.WebControls.Button btnCancel;

        protected global::System.Web.UI.WebControls.Label lblEid;

        protected global::System.Web.UI.WebControls.Label lblUser;

        protected global::System.Web.UI.WebControls.DropDownList ddlUser;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlUserSelDS;

        protected global::System.Web.UI.WebControls.CheckBox cbxCompleted;

        protected global::System.Web.UI.WebControls.ListView lvReservations;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlCurrentReservationsDS;
    }
}

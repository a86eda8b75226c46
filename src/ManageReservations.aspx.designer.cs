namespace ThreeDLabManager
{
    public partial class ManageReservations
    {
        protected global::System.Web.UI.WebControls.Panel pnlReservations;

        protected global::System.Web.UI.WebControls.GridView gvUsage;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlUsageDS;

        protected global::System.Web.UI.UpdatePanel updHistory;

        protected global::System.Web.UI.WebControls.GridView gvHistory;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlHistoryDS;
    }
}

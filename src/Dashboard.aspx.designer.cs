namespace ThreeDLabManager
{
    public partial class Dashboard
    {
        protected global::System.Web.UI.WebControls.GridView gvCurrentReservations;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlCurrentReservationsDS;

        protected global::System.Web.UI.WebControls.GridView gvPastReservations;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlPastReservationsDS;

        protected global::System.Web.UI.WebControls.GridView gvFutureReservations;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlFutureReservationsDS;

        protected global::System.Web.UI.WebControls.GridView gvLifetimeUsage;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlLifetimeUsageDS;
    }
}

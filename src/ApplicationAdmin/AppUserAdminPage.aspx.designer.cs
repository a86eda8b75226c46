namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppUserAdminPage
    {
        protected global::System.Web.UI.WebControls.GridView gvRoles;
        protected global::System.Web.UI.WebControls.SqlDataSource SqlRolesDS;
    }
}

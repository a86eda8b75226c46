namespace ThreeDLabManager
{
    public partial class SiteEquipment
    {
        protected global::System.Web.UI.WebControls.ListView lvSiteEq;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlEqListDS;
    }
}

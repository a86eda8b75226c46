namespace ThreeDLabManager
{
    public partial class SiteMaster
    {
        protected global::System.Web.UI.WebControls.Label lblSiteName;

        protected global::System.Web.UI.WebControls.Substitution subMenu;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;

        protected global::System.Web.UI.WebControls.Label lblCopyVersion;
    }
}

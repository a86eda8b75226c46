namespace ThreeDLabManager
{
    public partial class Site_Mobile
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder HeadContent;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.ListView lvMenuItems;

        protected global::System.Web.UI.WebControls.SqlDataSource SqlMenuDS;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder FeaturedContent;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
    }
}

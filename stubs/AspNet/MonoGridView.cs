// Mono compatibility, not a stand-in for a library. Two places where Mono's GridView differs from
// .NET and the ApplicationAdmin code-behind relies on .NET:
// - Mono builds Rows only after all rows are bound, so a RowDataBound handler reading Rows sees
//   none; on .NET it holds the data rows bound so far (AppAdminPage.gvDefaultHours_RowDataBound).
// - Mono binds the grid again after a Select command, which throws away the text a
//   SelectedIndexChanged handler gives the row's select link; .NET only marks the row selected
//   (AppEquipmentAdminPage's "Confirm Removal" and "Unselect" links).
// src/ApplicationAdmin/Web.config maps asp:GridView to this class with tagMapping.
using System.Collections;
using System.Web.UI.WebControls;

namespace AspNetStubs.WebControls
{
    public class GridView : System.Web.UI.WebControls.GridView
    {
        private ArrayList boundRows;

        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            boundRows = dataBinding ? new ArrayList() : null;
            try { return base.CreateChildControls(dataSource, dataBinding); }
            finally { boundRows = null; }
        }

        protected override void OnRowDataBound(GridViewRowEventArgs e)
        {
            base.OnRowDataBound(e);
            if (boundRows != null && e.Row.RowType == DataControlRowType.DataRow)
                boundRows.Add(e.Row);
        }

        protected override void OnSelectedIndexChanging(GridViewSelectEventArgs e)
        {
            base.OnSelectedIndexChanging(e);
            if (e.Cancel)
                return;
            // Select as .NET does, without the rebinding Mono's SelectRow asks for after this.
            e.Cancel = true;
            SelectedIndex = e.NewSelectedIndex;
            OnSelectedIndexChanged(System.EventArgs.Empty);
        }

        public override GridViewRowCollection Rows
        {
            get { return boundRows != null ? new GridViewRowCollection(boundRows) : base.Rows; }
        }
    }
}

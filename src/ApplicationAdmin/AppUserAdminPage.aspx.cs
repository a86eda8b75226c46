/*
 * Handles the Insert command from a roles grid footer. It reads the new role's name and value from
 * two footer text boxes. When both are non-blank after trimming, it replaces SqlRolesDS's insert
 * parameters with NewName and NewRoleValue and calls Insert. Page_Load does nothing.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using ThreeDLabManager.Entity;
using log4net;
using System.Reflection;

namespace ThreeDLabManager.ApplicationAdmin
{
    public partial class AppUserAdminPage : System.Web.UI.Page
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string connectionString = ConfigurationManager.ConnectionStrings["MainConnectionString"].ConnectionString;

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void gvRoles_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName.Equals("Insert"))
            {
                // Inserts only when the page validators pass.
                if (Page.IsValid)
                {
                    // Retrieve the TextBox control from the FooterRow.
                    TextBox txtNewRoleName = (TextBox)gvRoles.FooterRow.FindControl("txtNewRoleName");
                    TextBox txtNewRoleValue = (TextBox)gvRoles.FooterRow.FindControl("txtNewRoleValue");

                    // The insert parameters are added programmatically before calling Insert().
                    string newName = txtNewRoleName.Text;
                    string newValue = txtNewRoleValue.Text;
                    // Blank is judged after trimming, but the untrimmed text is what gets stored.
                    if (newName.Trim().Length > 0 && newValue.Trim().Length > 0)
                    {
                        // Clearing first removes any parameters declared in markup, so only these
                        // two are sent.
                        SqlRolesDS.InsertParameters.Clear();
                        Parameter newNameParam = new Parameter("NewName", TypeCode.String, newName);
                        Parameter newValueParam = new Parameter("NewRoleValue", TypeCode.String, newValue);

                        SqlRolesDS.InsertParameters.Add(newNameParam);
                        SqlRolesDS.InsertParameters.Add(newValueParam);
                        SqlRolesDS.Insert();
                    }
                }
            }
        }
    }
}

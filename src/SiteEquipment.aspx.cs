/*
 * Handles the site equipment page by logging each load at debug level, with no other code-behind
 * logic.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using log4net;
using ThreeDLabManager.Models;

namespace ThreeDLabManager
{
    public partial class SiteEquipment : CalendarState
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            log.Debug("Entering SiteEquipment.aspx");
        }
    }
}

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ThreeDLabManager.Controls
{
}

using System.Web;

namespace ThreeDLabManager.AppCode
{
}

// Mono compatibility, not a stand-in for a library. Mono's Substitution writes its text straight
// into the response, past the page's writer, so an UpdatePanel's partial postback answer is broken
// by the master page's menu. This one writes the static method's text through the writer, as .NET
// does when nothing is output-cached. src/Web.config maps asp:Substitution to this class.
using System.Reflection;
using System.Web;
using System.Web.UI;

namespace AspNetStubs.WebControls
{
    public class Substitution : System.Web.UI.WebControls.Substitution
    {
        protected override void Render(HtmlTextWriter writer)
        {
            MethodInfo method = TemplateControl.GetType().GetMethod(MethodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                null, new[] { typeof(HttpContext) }, null);
            writer.Write((string)method.Invoke(null, new object[] { Context }));
        }
    }
}

// Mono compatibility, not a stand-in for a library. Mono's multi-line TextBox writes its text
// after the writer's indentation tabs, inside the <textarea>, so every postback adds them to what
// the user typed. This one writes the text with no indentation, as .NET does.
// src/Web.config maps asp:TextBox to this class with tagMapping.
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AspNetStubs.WebControls
{
    public class TextBox : System.Web.UI.WebControls.TextBox
    {
        protected override void Render(HtmlTextWriter writer)
        {
            if (TextMode != TextBoxMode.MultiLine)
            {
                base.Render(writer);
                return;
            }
            RenderBeginTag(writer);
            writer.WriteLine();
            int indent = writer.Indent;
            writer.Indent = 0;
            writer.Write(HttpUtility.HtmlEncode(Text));
            writer.Indent = indent;
            RenderEndTag(writer);
        }
    }
}

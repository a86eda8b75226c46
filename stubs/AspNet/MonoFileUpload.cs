// Mono compatibility, not a stand-in for a library. Mono's FileUpload has neither AllowMultiple
// nor PostedFiles (the files of a multiple upload), which the equipment admin page sets and reads;
// this one renders the multiple attribute and gathers the files from the request.
// src/ApplicationAdmin/Web.config maps asp:FileUpload to this class.
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace AspNetStubs.WebControls
{
    public class FileUpload : System.Web.UI.WebControls.FileUpload
    {
        public bool AllowMultiple { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (AllowMultiple)
                writer.AddAttribute("multiple", "multiple");
        }

        public new IList<HttpPostedFile> PostedFiles
        {
            get
            {
                var files = new List<HttpPostedFile>();
                HttpFileCollection all = Context.Request.Files;
                for (int i = 0; i < all.Count; i++)
                    if (all.AllKeys[i] == UniqueID && !string.IsNullOrEmpty(all[i].FileName))
                        files.Add(all[i]);
                return files;
            }
        }
    }
}

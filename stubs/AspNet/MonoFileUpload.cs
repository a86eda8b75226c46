// Mono compatibility, not a stand-in for a library. Mono's FileUpload has no PostedFiles (the
// files of a multiple upload), which the equipment admin page reads; this one gathers them from
// the request. src/ApplicationAdmin/Web.config maps asp:FileUpload to this class.
using System.Collections.Generic;
using System.Web;

namespace AspNetStubs.WebControls
{
    public class FileUpload : System.Web.UI.WebControls.FileUpload
    {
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

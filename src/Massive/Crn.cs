/*
 * Massive model over the crn table, whose key column is also crn.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class Crn : DynamicModel
    {
        public Crn()
            : base("MainConnectionString", "crn", "crn")
        {
        }
    }
}

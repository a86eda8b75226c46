/*
 * Massive DynamicModel for the AspNetRoles table, keyed by Id and described by Name.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class AspNetRoles : DynamicModel
    {
        public AspNetRoles() : base("MainConnectionString", "AspNetRoles", "Id", "Name") { }
    }
}

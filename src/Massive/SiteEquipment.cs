/*
 * Massive model over siteEquipment, keyed by siteEquipmentKeyId, with description as the
 * descriptor.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class SiteEquipment : DynamicModel
    {
        public SiteEquipment()
            : base("MainConnectionString", "siteEquipment", "siteEquipmentKeyId", "description")
        {
        }
    }
}

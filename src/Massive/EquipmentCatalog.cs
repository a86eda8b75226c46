/*
 * Massive model over equipmentCatalog, keyed by equipmentCatalogKeyId and described by
 * equipmentDescription.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class EquipmentCatalog : DynamicModel
    {
        public EquipmentCatalog()
            : base("MainConnectionString", "equipmentCatalog", "equipmentCatalogKeyId", "equipmentDescription")
        {
        }
    }
}

/*
 * Massive model over the courseEquipment table, using the key column name exactly as given below.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class CourseEquipment : DynamicModel
    {
        public CourseEquipment()
            : base("MainConnectionString", "courseEquipment", "courseEquipmentmentKeyId")
        {
        }
    }
}

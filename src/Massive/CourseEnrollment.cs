/*
 * Massive model over the courseEnrollment table, keyed by courseEnrollmentKeyId.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class CourseEnrollment : DynamicModel
    {
        public CourseEnrollment()
            : base("MainConnectionString", "courseEnrollment", "courseEnrollmentKeyId")
        {
        }
    }
}

/*
 * Massive model over the courseInstructor table, keyed by courseInstructorKeyId.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class CourseInstructor : DynamicModel
    {
        public CourseInstructor()
            : base("MainConnectionString", "courseInstructor", "courseInstructorKeyId")
        {
        }
    }
}

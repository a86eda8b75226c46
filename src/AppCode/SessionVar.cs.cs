using System.Web;

namespace ThreeDLabManager.AppCode
{
    public class SessionVar
    {
        /// <summary>
        /// Returns null when the key is missing or holds another type, since "as" never throws.
        /// </summary>
        public static T Get<T>(string name)
            where T : class
        {
            return HttpContext.Current.Session[name] as T;
        }

        public static void Set<T>(string name, T value)
            where T : class
        {
            HttpContext.Current.Session[name] = value;
        }
    }
}

/*
 * Wraps the current request's ASP.NET session in typed static accessors, which CalendarState's
 * properties read and write through. Reading a missing key gives the type's default instead of
 * throwing.
 */
using System;
using System.Web;

namespace ThreeDLabManager.AppCode
{
    public class SessionVar
    {
        static System.Web.SessionState.HttpSessionState Session
        {
            get
            {
                // Any use outside a request, where HttpContext.Current is null, throws here
                // instead of returning a null session.
                if (System.Web.HttpContext.Current == null)
                    throw new ApplicationException("No Http Context, No Session to Get!");
                return System.Web.HttpContext.Current.Session;
            }
        }
        public static T Get<T>(string key)
        {
            // A missing key gives default(T): null for strings and lists, 0 for int,
            // DateTime.MinValue for DateTime. A stored value of another type makes the cast throw
            // InvalidCastException.
            if (Session[key] == null)
                return default(T);
            else
                return (T)Session[key];
        }
        public static void Set<T>(string key, T value)
        {
            Session[key] = value;
        }
        public static string GetString(string key)
        {
            // Always returns a string, even Empty or Null
            var value = Get<string>(key);
            if (value != null)
                return value;
            else
                return string.Empty;
        }
        public static void SetString(string key, string value)
        {
            Set<string>(key, value);
        }
    }
}

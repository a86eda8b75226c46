/*
 * Massive model for AspNetUsers, keyed by Id with Email as descriptor, plus an email-to-Id lookup.
 */
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class AspNetUsers : DynamicModel
    {
        public AspNetUsers() : base("MainConnectionString", "AspNetUsers", "Id", "Email") { }

        /// <summary>
        /// Returns the Id of the first user with that email, or an empty string when none matches.
        /// </summary>
        internal static string GetUidFromEmail(string email)
        {
            string uid = "";

            dynamic users = new ThreeDLabManager.Massive.AspNetUsers();

            dynamic idValue = users.Scalar("SELECT Id FROM AspNetUsers WHERE Email = @0", email);

            if(idValue != null)
            {
                uid = idValue.ToString();
            }

            return uid;
        }
    }
}

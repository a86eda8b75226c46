/*
 * Looks up site settings stored as rows in SiteInformation and returns the Value for one
 * DescriptionKey as a string, through the base model's Scalar query.
 */
using System.Web;

namespace ThreeDLabManager.AppCode
{
    public class SiteInformationDB : ThreeDLabManager.Massive.DynamicModel
    {
        public SiteInformationDB() : base("MainConnectionString", "siteInformation", "siteInformationKeyId")
        {
        }

        internal static string GetValue(string descriptionKey)
        {
            dynamic siteInfo = new SiteInformationDB();
            return siteInfo.Scalar("SELECT Value FROM SiteInformation WHERE DescriptionKey = @0", descriptionKey);
        }
    }
}

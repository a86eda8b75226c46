using Xunit;

namespace ThreeDLabManager.Tests
{
    public class SiteTests
    {
        [Fact]
        public void HomePageIsServedInsideTheMasterPage()
        {
            using (var site = new SiteClient())
            {
                // The empty path resolves to BaseUrl, and any status other than 200 throws inside
                // Get.
                string html = site.Get("");
                Assert.Contains("CALVEVAN Lab Site", html);
                Assert.Contains("navbar-nav", html);
                Assert.Matches(@"&copy; 2016-\d{4}  ver\.-", html);
            }
        }
    }
}

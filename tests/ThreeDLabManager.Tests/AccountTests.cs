using System.Collections.Generic;
using Xunit;

namespace ThreeDLabManager.Tests
{
    public class AccountTests
    {
        [Fact]
        public void AdminSignsInAndReturnsToThePageThatSentThem()
        {
            using (var site = new SiteClient())
            {
                site.Login(returnUrl: "/About");
                Assert.EndsWith("/About", site.Url.AbsolutePath);
                Assert.Contains("App Admin", site.Html);
            }
        }
    }
}

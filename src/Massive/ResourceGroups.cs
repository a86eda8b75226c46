/*
 * Massive model for resourceGroups, plus a helper that adds a group by name.
 */
using System;
using System.Web;

namespace ThreeDLabManager.Massive
{
    public class ResourceGroups : DynamicModel
    {
        public ResourceGroups() : base("MainConnectionString", "resourceGroups", "resourceGroupsKeyId", "resourceGroupName") { }

        internal static int InsertIntoResourceGroups(string grpName)
        {
            dynamic resGrp = new ThreeDLabManager.Massive.ResourceGroups();
            // The batch returns the new row's key from SCOPE_IDENTITY().
            return Convert.ToInt32(resGrp.Scalar("INSERT INTO dbo.resourceGroups (resourceGroupName) VALUES (@0); SELECT SCOPE_IDENTITY()", grpName));
        }

    }
}

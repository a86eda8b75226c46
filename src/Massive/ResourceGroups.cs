using System.Web;

namespace ThreeDLabManager.Massive
{
    public class ResourceGroups : DynamicModel
    {
        public ResourceGroups() : base("MainConnectionString", "resourceGroups", "resourceGroupsKeyId", "resourceGroupName") { }

        /// <summary>
        /// Inserts a group and returns its new key, or a value of zero or less when nothing was
        /// inserted.
        /// </summary>
        internal static int InsertIntoResourceGroups(string grpName)
        {
            int returnVal = -1;

            dynamic resGrp = new ThreeDLabManager.Massive.ResourceGroups();
            returnVal = (int)resGrp.Execute("INSERT INTO dbo.resourceGroups (resourceGroupName) VALUES (@0)", grpName);

            if (returnVal > 0)
            {
                // The key is read back by name, so duplicate group names make the result depend on
                // which row the query returns.
                returnVal = (int)resGrp.Scalar("SELECT resourceGroupsKeyId FROM dbo.resourceGroups WHERE resourceGroupName = @0", grpName);
            }

            return returnVal;
        }

    }
}

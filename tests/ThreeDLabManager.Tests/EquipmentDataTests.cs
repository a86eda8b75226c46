/*
 * Exercises the equipment catalog, resource group and site equipment data classes straight against
 * the test database, without the web site. Rows go in through the classes' insert methods or
 * through raw SQL from TestData, and are then read back by key. The last test repeats the catalog
 * and group calls against a connection pool too small to survive any call that keeps its
 * connection.
 */
using System;
using System.Linq;
using ThreeDLabManager.AppCode;
using Xunit;

namespace ThreeDLabManager.Tests
{
    /// <summary>The equipment catalog, group and site equipment data classes against the SQL Server stand-in.</summary>
    public class EquipmentDataTests
    {
        [Fact]
        public void CatalogItemsAndGroupsWithTheSameNamesGetTheirOwnKeysWithoutAConnectionString()
        {
            // The very same object is inserted twice. Each insert must add a new row rather than
            // find the first one. The check only needs the keys to grow, so it holds even when
            // other tests insert rows in between.
            var item = new EquipmentCatalogDB { EquipmentDescription = TestData.Unique("E"), EquipmentModelNumber = "M", resourceGroupsKeyId = 1 };
            int first = EquipmentCatalogDB.InsertIntoEquipmentCatalogDB(item);
            int second = EquipmentCatalogDB.InsertIntoEquipmentCatalogDB(item);
            Assert.True(first > 0 && second > first);
            var read = EquipmentCatalogDB.GetByKeyId(second);
            Assert.Equal(item.EquipmentDescription, read.EquipmentDescription);
            // A comment never set on the object reads back as an empty string, not null.
            Assert.Equal("", read.EquipmentComments);

            var group = new resourceGroupsDB { resourceGroupName = TestData.Unique("G") };
            int firstGroup = resourceGroupsDB.InsertIntoResourceGroupsDB(group);
            int secondGroup = resourceGroupsDB.InsertIntoResourceGroupsDB(group);
            Assert.True(firstGroup > 0 && secondGroup > firstGroup);
            Assert.Equal(group.resourceGroupName, resourceGroupsDB.GetByKeyId(secondGroup).resourceGroupName);
        }

        [Fact]
        public void FreeUnitsAreTheGivenCatalogItemsBackToBackToo_AMissingUnitHasCatalogMinusOneAndAnUnreadableOneKeyZero()
        {
            // The test relies on this catalog item having two units, both free in an empty
            // one-hour slot.
            int catalog = DataTests.NewEquipment(2);
            var start = DateTime.Today.AddDays(5).AddHours(10);
            var slot = new CalendarEvent { start = start, end = start.AddHours(1) };
            Assert.Equal(2, slot.GetAvailableEquipmentKeyIds(catalog).Count(id => id > 0));
            // Books every unit of the catalog item from an hour before the slot up to its start.
            // The next check then shows that an end touching the slot's start does not block it.
            TestData.Scalar("INSERT INTO event (title, event_start, event_end, equipmentKeyId) SELECT 't', @0, @1, siteEquipmentKeyId FROM siteEquipment WHERE equipmentCatalogKeyId = @2", start.AddHours(-1), start, catalog);
            Assert.Equal(2, slot.GetAvailableEquipmentKeyIds(catalog).Count(id => id > 0)); // a booking that ends as this one starts
            // -1 is no unit's key, and the lookup answers -1 instead of throwing.
            Assert.Equal(-1, resourceGroupsDB.GetCatalogIdByEquipmentId(-1));

            // A unit with lastUpdated NULL is added through SQL. Reading it by key gives an object
            // whose key is 0 rather than an exception.
            int unit = Convert.ToInt32(TestData.Scalar("INSERT INTO siteEquipment (equipmentSerialNumber, description, equipmentCatalogKeyId, LabKeyId, lastUpdated, inActive) VALUES ('S', 'unit', @0, 1, NULL, 0); SELECT SCOPE_IDENTITY()", catalog));
            Assert.Equal(0, SiteEquipmentDB.GetByKeyId(unit).SiteEquipmentKeyId);
        }

        [Fact]
        public void MoreCatalogAndGroupCallsThanTheirPoolHoldsEachGiveTheirConnectionBack()
        {
            int catalog = DataTests.NewEquipment(1);
            // Three pooled connections with a three-second open timeout. If any of the four calls
            // below kept its connection, the pool would be empty by the fourth round, and the next
            // open would fail after three seconds.
            string smallPool = TestData.ConnectionString + ";Max Pool Size=3;Connect Timeout=3";
            for (int i = 0; i < 4; i++) // one more than the pool holds
            {
                Assert.Equal(catalog, EquipmentCatalogDB.GetByKeyId(catalog, smallPool).EquipmentCatalogKeyId);
                Assert.Equal(1, resourceGroupsDB.GetByKeyId(1, smallPool).resourceGroupsKeyId);
                Assert.True(EquipmentCatalogDB.InsertIntoEquipmentCatalogDB(new EquipmentCatalogDB { EquipmentDescription = TestData.Unique("E"), EquipmentModelNumber = "M", resourceGroupsKeyId = 1 }, smallPool) > 0);
                Assert.True(resourceGroupsDB.InsertIntoResourceGroupsDB(new resourceGroupsDB { resourceGroupName = TestData.Unique("G") }, smallPool) > 0);
            }
        }
    }
}

/*
 * Tests USBDriverManager's device lookup, its catalogue queries, the device history, the driver
 * and setup-step lookup, and the settings it keeps. TestEnvironment prepares a driver database and
 * a history database in Folder. Sql adds rows to the driver database, and ExecuteSql runs SQL
 * against a named file. The settings go to the file named by ZALRELIN_CONFIG. Lookups read both
 * the tree node's fields and the database rows, so each lookup test first lays out the node it
 * asks about.
 */
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using ZALRELIN.Configuration;
using ZALRELIN.Device;

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>Device lookup, the catalogue, the history and the driver lookup.</summary>
    public class DriverDatabaseTests : TestEnvironment
    {
        /// <summary>
        /// The tree is replaced by this one node, so each lookup sees only the fields given here.
        /// The default fields are just status=started.
        /// </summary>
        private DeviceBaseInfo Lookup(string id, string fields = "status=started")
        {
            Tree(id + "|" + fields);
            return USBDriverManager.GetDeviceInfo(id);
        }

        [Fact]
        public void GetDeviceInfoTakesTheHistoryThenTheModelTableThenTheVendorTable()
        {
            // With no history row, the model comes from the model table.
            Assert.Equal("Nexus 5", Lookup("USB\\VID_18D1&PID_4EE2\\N5").Model);

            // A history row for the same id then wins over the model table, down to the display
            // name and the brand.
            USBDriverManager.SaveDeviceHistory("USB\\VID_18D1&PID_4EE2\\N5", "Google", "Brand", "My Phone", "Alias",
                MobilePlatformID.Android, "l.png", "s.png", "Shown Name");
            DeviceBaseInfo fromHistory = Lookup("USB\\VID_18D1&PID_4EE2\\N5");
            Assert.Equal("My Phone", fromHistory.Model);
            Assert.Equal("Shown Name", fromHistory.DisplayName);
            Assert.Equal("Brand", fromHistory.Brand);

            // A product id absent from the model table falls back to the vendor row. The maker and
            // platform come from that row, the model from the bus field, and IsUnknown is true.
            DeviceBaseInfo vendor = Lookup("USB\\VID_05AC&PID_1234\\X", "status=started|bus=iPad");
            Assert.Equal("Apple", vendor.Manufacturer);
            Assert.Equal("iPad", vendor.Model);
            Assert.Equal(MobilePlatformID.iOS, vendor.OSPlatform);
            Assert.True(vendor.IsUnknown);

            // With no bus field, the vendor fallback gives the model "Unknown Device" and the
            // platform Unknow.
            DeviceBaseInfo unknown = Lookup("USB\\VID_12D1&PID_1234\\X");
            Assert.Equal("Huawei", unknown.Manufacturer);
            Assert.Equal("Unknown Device", unknown.Model);
            Assert.Equal(MobilePlatformID.Unknow, unknown.OSPlatform);
            Assert.True(unknown.IsUnknown);
        }

        [Fact]
        public void TheModelTableMatchesNamePatternsAndReplacesGenericModels()
        {
            // The first two rows share a vendor and product. One has a name pattern and a model,
            // and the other has the generic "Android Device" model.
            Sql("insert into t_deviceinfo values ('1004', '6300', 'LG', 'Optimus', '', 1, '', 'o.png', '^LG', 2);" +
                "insert into t_deviceinfo values ('1004', '6300', 'LG', 'Android Device', '', 1, '', '', '', 1);" +
                "insert into t_deviceinfo values ('0fca', '8017', 'RIM', 'Bold', '', 0, '', '', '', 0);");

            // The serial LG123 matches the pattern row. The serial X1 does not and gets the
            // generic row.
            Assert.Equal("Optimus", Lookup("USB\\VID_1004&PID_6300\\LG123").Model);
            Assert.Equal("Android Device", Lookup("USB\\VID_1004&PID_6300\\X1").Model);
            // A generic model gives way to the bus name, and the wpd name is preferred over the
            // bus name. The bus string "LG MTP" still leaves the generic model.
            Assert.Equal("G2 Bus", Lookup("USB\\VID_1004&PID_6300\\X1", "status=started|bus=G2 Bus").Model);
            Assert.Equal("G2", Lookup("USB\\VID_1004&PID_6300\\X1", "status=started|bus=G2 Bus|wpd=G2").Model);
            Assert.Equal("Android Device", Lookup("USB\\VID_1004&PID_6300\\X1", "status=started|bus=LG MTP").Model);

            // The same row yields BlackBerry only with the exact bus string given here. Any other
            // bus string gives Unknow.
            Assert.Equal(MobilePlatformID.BlackBerry, Lookup("USB\\VID_0FCA&PID_8017\\B", "status=started|bus=Research In Motion, Ltd.").OSPlatform);
            Assert.Equal(MobilePlatformID.Unknow, Lookup("USB\\VID_0FCA&PID_8017\\B", "status=started|bus=Other").OSPlatform);
        }

        [Fact]
        public void ABrokenDriverDatabaseIsDeletedAndTheShippedOneTakesItsPlace()
        {
            string shipped = Path.Combine(Folder, "shipped.db");
            MakeDriverDb(shipped);
            // OldDriverDbPath names the shipped database, which the broken one is replaced from.
            Configure("OldDriverDbPath", shipped);
            // The file is long enough to exist with content but is not a database.
            File.WriteAllText(DriverDbPath, "not a database, not a database, not a database, not a database, not a database");

            // The lookup still succeeds and the version reads "1.0.0", so the shipped copy is now
            // in use.
            Assert.Equal("Nexus 5", Lookup("USB\\VID_18D1&PID_4EE2\\N5").Model);
            Assert.Equal("1.0.0", USBDriverManager.DriverDBVersion);
        }

        [Fact]
        public void FindDeviceInfoByModelTriesFourSearchesInOrder()
        {
            // The exact model comes first, then the model with the maker name in front of it, then
            // a model name that begins the given text.
            Assert.Equal("Nexus 5", USBDriverManager.FindDeviceInfoByModel("Google", "Nexus 5").Model);
            Assert.Equal("Nexus 5", USBDriverManager.FindDeviceInfoByModel("Google", "Google Nexus 5").Model);
            Assert.Equal("Nexus 5", USBDriverManager.FindDeviceInfoByModel("Google", "Nexus 5 LTE").Model);
            // Last, the maker's own rows are searched for a model contained in the given name. The
            // model and the icon come from that row.
            DeviceBaseInfo byMaker = USBDriverManager.FindDeviceInfoByModel("Samsung", "SuperGalaxy S4X");
            Assert.Equal("Galaxy S4", byMaker.Model);
            Assert.Equal("icons/galaxys4.png", byMaker.LargeIcon);
            // When none of the four searches finds a row, the result is null.
            Assert.Null(USBDriverManager.FindDeviceInfoByModel("Samsung", "Note"));
        }

        [Fact]
        public void TheCatalogueListsMakersAndModelsWithoutTheGenericOnes()
        {
            // Adds rows whose model is "Android Device": one under the maker "Android" and one
            // under a maker already listed.
            Sql("insert into t_deviceinfo values ('18d1', 'd001', 'Android', 'Android Device', '', 1, '', '', '', 0);" +
                "insert into t_deviceinfo values ('18d1', 'd002', 'Google', 'Android Device', '', 1, '', '', '', 0);");

            // Makers come back sorted. "Android", whose only row has the generic model, is left
            // out.
            Assert.Equal(new[] { "Google", "Samsung" }, USBDriverManager.GetManufacturers().Rows.Cast<DataRow>().Select(r => r[0]));
            // Models come back sorted, without "Android Device".
            Assert.Equal(new[] { "Galaxy S4", "Nexus 5" }, USBDriverManager.GetPhoneModels().Rows.Cast<DataRow>().Select(r => r["model"]));
        }

        [Fact]
        public void TheHistoryIsCreatedOrWidenedThenInsertedAndUpdated()
        {
            string history = Path.Combine(Folder, "history.db");
            // An older history table without some of the columns that SaveDeviceHistory fills.
            ExecuteSql(history, "create table t_devicemodel (deviceid varchar(256) not null, manufacturer varchar(256) not null, " +
                "model varchar(256) not null, osplatform int not null, largeicon varchar(256), primary key(deviceid))");
            // The table is widened, and the HistoryTableAltered flag is set and written to the
            // settings file.
            USBDriverManager.CreateDeviceHistoryDataBase();
            Assert.True(ZalrelinConfig.AppConfig.Drivers.HistoryTableAltered);
            Assert.Contains("HistoryTableAltered=true", File.ReadAllText(System.Environment.GetEnvironmentVariable("ZALRELIN_CONFIG")));

            var phone = new UnknownDevice(new DeviceBaseInfo(new DeviceNodeInfo("USB\\VID_18D1&PID_4EE2\\N5"), "", "", "", "", MobilePlatformID.None, "", ""));
            Assert.False(USBDriverManager.IsDeviceExistsInHistory(phone));
            // A second save for the same id updates the row rather than adding one, so the lookup
            // returns "New" and the small icon saved with it.
            USBDriverManager.SaveDeviceHistory(phone.DeviceInfo.Id, "Google", "", "Old", "", MobilePlatformID.Android, "", "s.png", "");
            USBDriverManager.SaveDeviceHistory(phone.DeviceInfo.Id, "Google", "", "New", "", MobilePlatformID.Android, "", "s.png", "");
            Assert.True(USBDriverManager.IsDeviceExistsInHistory(phone));
            Assert.Equal("New", USBDriverManager.GetDeviceInfo(phone.DeviceInfo.Id).Model);
            Assert.Equal("s.png", USBDriverManager.GetDeviceInfo(phone.DeviceInfo.Id).SmallIcon);

            // With the history file gone, CreateDeviceHistoryDataBase creates it again and saving
            // works.
            File.Delete(history);
            USBDriverManager.CreateDeviceHistoryDataBase();
            USBDriverManager.SaveDeviceHistory(phone.DeviceInfo.Id, "Google", "", "Fresh", "", MobilePlatformID.Android, "", "", "");
            Assert.Equal("Fresh", USBDriverManager.GetDeviceInfo(phone.DeviceInfo.Id).Model);
        }

        [Fact]
        public void GetGeneralDriverInfoListsTheVendorsSteps()
        {
            // Both nodes have vendor 04E8. Only the 6860 node has USB\COMPOSITE compat, and that
            // changes its vendor step in the asserts below.
            Tree("USB\\VID_04E8&PID_6860\\S|status=started|compat=USB\\COMPOSITE", "USB\\VID_04E8&PID_6861\\S|status=started");
            string[] Steps(string id, int vid, int pid) => USBDriverManager.GetGeneralDriverInfo(id, vid, pid, MobilePlatformID.Android,
                DeviceConnectPrepareStatus.None).SetupSteps.Select(s => s.DriverFileName).ToArray();

            // A vendor with no dedicated row gets the general driver, which has id 1.
            Assert.Equal(1, USBDriverManager.GetGeneralDriverInfo("USB\\VID_18D1&PID_4EE1\\X", 0x18D1, 0x4EE1, MobilePlatformID.Android,
                DeviceConnectPrepareStatus.None).DriverId);

            // With driver_androidusb.zip present in the drivers folder, some of the lists below
            // end with androidusb.inf.
            File.WriteAllText(Path.Combine(Folder, "drivers", "driver_androidusb.zip"), "zip");
            // Each list is a vendor driver between two androidwinusb.inf steps. The composite node
            // gets ssudbus.inf and the other node ssadbus.inf.
            Assert.Equal(new[] { "androidwinusb.inf", "ssudbus.inf", "androidwinusb.inf" }, Steps("USB\\VID_04E8&PID_6860\\S", 0x04E8, 0x6860));
            Assert.Equal(new[] { "androidwinusb.inf", "ssadbus.inf", "androidwinusb.inf" }, Steps("USB\\VID_04E8&PID_6861\\S", 0x04E8, 0x6861));
            // Vendor 1004 gets lgandbus.inf and then androidusb.inf. Vendor 0B05 gets
            // generaladb.inf for product 4D0F, but only androidwinusb.inf twice for 4D00.
            Assert.Equal(new[] { "androidwinusb.inf", "lgandbus.inf", "androidwinusb.inf", "androidusb.inf" }, Steps("USB\\VID_1004&PID_1\\S", 0x1004, 1));
            Assert.Equal(new[] { "androidwinusb.inf", "generaladb.inf", "androidusb.inf" }, Steps("USB\\VID_0B05&PID_4D0F\\S", 0x0B05, 0x4D0F));
            Assert.Equal(new[] { "androidwinusb.inf", "androidwinusb.inf", "androidusb.inf" }, Steps("USB\\VID_0B05&PID_4D00\\S", 0x0B05, 0x4D00));
        }

        [Fact]
        public void GetDriverInfoPicksTheDriverTypeThatCoversWhatIsStillNeededThenThePid()
        {
            // Rows 10 and 11 serve vendor 22b8 and differ in product id, path and type. Row 10's
            // two setup steps are inserted out of order.
            Sql("insert into t_devicedriver values (10, '22b8', 'ffff', 'drivers/m/adb.inf', 1, 0, 0, 2);" +
                "insert into t_devicedriver values (11, '22b8', '', 'm/all.inf', 0, 0, 0, 0);" +
                "insert into t_devicedriver values (12, '0bb4', '0c02', 'h/a.inf', 0, 0, 0, 4);" +
                "insert into t_devicedriver values (13, '0bb4', '', 'h/b.inf', 0, 0, 0, 4);" +
                "insert into t_devicesetupstep values (10, 2, 'two.inf', '', 1);" +
                "insert into t_devicesetupstep values (10, 1, 'one.inf', '', 0);" +
                "insert into t_devicebaseinfo values ('22b8', 'Motorola', '', 1, '', '', 'http://127.0.0.1/motorola');");

            // With nothing still pending, row 11 is chosen, and DriverPath is the folder of its
            // relative inf path, "m".
            USBDriverInfo local = USBDriverManager.GetDriverInfo(0x22B8, 0x1, DeviceConnectPrepareStatus.None);
            Assert.Equal(11, local.DriverId);
            Assert.Equal("m", local.DriverPath);
            // With the MTP interface still pending, row 10 is chosen instead. Its steps come back
            // sorted by number, with the last flagged IsLastStep and the reboot flag taken from
            // its row. Its DriverPath is null.
            USBDriverInfo adb = USBDriverManager.GetDriverInfo(0x22B8, 0x1, DeviceConnectPrepareStatus.MtpInterface);
            Assert.Equal(10, adb.DriverId);
            Assert.Equal(new[] { "one.inf", "two.inf" }, adb.SetupSteps.Select(s => s.DriverFileName));
            Assert.Equal(new[] { false, true }, adb.SetupSteps.Select(s => s.IsLastStep));
            Assert.True(adb.SetupSteps[1].NeedReboot);
            Assert.Null(adb.DriverPath);

            // An exact product id picks row 12, any other product falls back to the empty-product
            // row 13, and an unlisted vendor gives null.
            Assert.Equal(12, USBDriverManager.GetDriverInfo(0x0BB4, 0x0C02, DeviceConnectPrepareStatus.None).DriverId);
            Assert.Equal(13, USBDriverManager.GetDriverInfo(0x0BB4, 0x0C03, DeviceConnectPrepareStatus.None).DriverId);
            Assert.Null(USBDriverManager.GetDriverInfo(0x1234, 0x1, DeviceConnectPrepareStatus.None));

            // The vendor's URL comes from its t_devicebaseinfo row. A vendor with no row gives an
            // empty string, not null.
            Assert.Equal("http://127.0.0.1/motorola", USBDriverManager.GetVenderDriverUrl(0x22B8));
            Assert.Equal(string.Empty, USBDriverManager.GetVenderDriverUrl(0x1234));
        }

        [Fact]
        public void DriverStartStepsAreKeptInTheSettingsFile()
        {
            // An unset step reads 0. Setting it writes the key DriverStartStep.7 to the settings
            // file, and deleting it removes the key so the step reads 0 again.
            Assert.Equal(0, USBDriverManager.GetDriverStartStep("7"));
            USBDriverManager.SetDriverStartStep("7", 3);
            Assert.Equal(3, USBDriverManager.GetDriverStartStep("7"));
            Assert.Contains("DriverStartStep.7=3", File.ReadAllText(System.Environment.GetEnvironmentVariable("ZALRELIN_CONFIG")));
            USBDriverManager.DeleteDriverStartStep("7");
            Assert.Equal(0, USBDriverManager.GetDriverStartStep("7"));
            Assert.DoesNotContain("DriverStartStep.7", File.ReadAllText(System.Environment.GetEnvironmentVariable("ZALRELIN_CONFIG")));
        }
    }
}

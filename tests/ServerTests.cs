/*
 * Checks the reports USBDriverManager sends to the HTTP server started by StartServer, and the
 * driver database update it serves. The server saves each request it takes as an upload-*.txt or
 * report-*.txt file in ServerFolder, one field a line, which Fields reads back. The database tests
 * build a second database, serve it under a version string, and then watch DriverDBVersion, the
 * device events and the temp folder.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZALRELIN.Device;

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>Reports to the maker's server and the driver database update.</summary>
    public class ServerTests : TestEnvironment
    {
        private static DeviceInfo Info(string id, bool isUnknown)
        {
            // Maker, model and platform are fixed, so only the id and the unknown flag differ
            // between calls.
            return new DeviceInfo(new DeviceBaseInfo(new DeviceNodeInfo(id), "", "Maker", "", "Model X", MobilePlatformID.Android, "", "", isUnknown));
        }

        private string[] Fields(string file)
        {
            return File.ReadAllLines(file);
        }

        [Fact]
        public void UploadNewDeviceInfoPostsUnknownIdsAndBothPidsOfAChangedDevice()
        {
            StartServer("1.0.0", DriverDbPath);
            USBDriverManager.UploadNewDeviceInfo(Info("USB\\VID_18D1&PID_4EE2\\A", false));
            USBDriverManager.UploadNewDeviceInfo(Info("USB\\VID_18D1&PID_0000\\A", true));
            DeviceInfo changed = Info("USB\\VID_18D1&PID_4EE2\\A", false);
            // ChangeId gives the node a new id and product id.
            changed.DeviceNode.ChangeId("USB\\VID_18D1&PID_4EE3\\A", 0x4EE3);

            // The three calls must end in exactly two uploads, with pids 4ee2 and 4ee3.
            USBDriverManager.UploadNewDeviceInfo(changed);

            WaitUntil(() => ServerFiles("upload").Length == 2);
            // The pause gives any late extra upload time to arrive before the count is checked.
            Thread.Sleep(500);
            var uploads = ServerFiles("upload").Select(Fields).ToArray();
            Assert.Equal(2, uploads.Length);
            Assert.Equal(new[] { "pid=4ee2", "pid=4ee3" }, uploads.Select(u => u[1]).OrderBy(p => p));
            // Fields come in this order, with vendor and product ids in lower-case hex.
            Assert.Equal(new[] { "vid=18d1", "pid=4ee3", "manufacturer=Maker", "model=Model X", "osplatform=1", "sort=0" },
                uploads.Single(u => u[1] == "pid=4ee3"));
        }

        [Fact]
        public void SendUnknownDeviceInfoIsTrueOnlyWhenTheServerStoredTheReport()
        {
            Tree(VendorGadget);
            DeviceInfo gadget = Info("USB\\VID_1234&PID_5678\\GADGET1", true);
            // Without a server, the report cannot be stored and the call returns false.
            Assert.False(USBDriverManager.SendUnknownDeviceInfo(gadget, "me@example.org", "no driver", true));

            StartServer("1.0.0", DriverDbPath);
            Assert.True(USBDriverManager.SendUnknownDeviceInfo(gadget, "me@example.org", "no driver", true));
            string[] report = Fields(ServerFiles("report").Single());
            Assert.Contains("class=ff", report);
            Assert.Contains("serialNumber=GADGET1", report);
            Assert.Contains("email=me@example.org", report);
            Assert.Contains("comment=no driver", report);

            // With the last argument false, the call returns false, yet the server still receives
            // a second report.
            Assert.False(USBDriverManager.SendUnknownDeviceInfo(gadget, "", "", false));
            WaitUntil(() => ServerFiles("report").Length == 2);
        }

        [Fact]
        public void ANewerDriverDatabaseIsDownloadedReplacesTheCurrentOneAndARescanFollows()
        {
            string newer = Path.Combine(Folder, "newer.db");
            MakeDriverDb(newer);
            // The update has to treat 1.10.0 as newer than the current 1.0.0. The added row gives
            // the 0fca vendor the icon bb.png.
            ExecuteSql(newer, "update t_version set version = '1.10.0';" +
                "insert into t_devicebaseinfo values ('0fca', 'BlackBerry', 'BlackBerry', 5, '', 'bb.png', '')");
            StartServer("1.10.0", newer);
            // The BlackBerry is inserted only after the new database knows its vendor.
            Tree(BlackBerry);

            USBDriverManager.CheckUpdateDriverDB();

            WaitUntil(() => USBDriverManager.DriverDBVersion == "1.10.0");
            WaitForEvents(1);
            Assert.Equal("inserted USB\\VID_0FCA&PID_8004\\BB01", Events[0]);
            WaitForScans();
            Assert.Equal("bb.png", Device("USB\\VID_0FCA&PID_8004\\BB01").DeviceInfo.LargeIcon);
            // The downloaded copy in temp must be gone once it has replaced the database.
            Assert.False(File.Exists(Path.Combine(Folder, "temp", "driver.db")));
        }

        [Fact]
        public void TheDriverDatabaseIsKeptWhenTheServerDoesNotAnswerOrHasNoNewerOne()
        {
            string older = Path.Combine(Folder, "older.db");
            MakeDriverDb(older);
            ExecuteSql(older, "update t_version set version = '0.9'");

            // The first check finds no server, and the second is offered an older 0.9 database.
            // Neither may touch the current one.
            USBDriverManager.CheckUpdateDriverDB();
            Thread.Sleep(1500);
            StartServer("0.9", older);
            USBDriverManager.CheckUpdateDriverDB();
            Thread.Sleep(1500);

            Assert.Equal("1.0.0", USBDriverManager.DriverDBVersion);
            Assert.False(Directory.Exists(Path.Combine(Folder, "temp")));
        }
    }
}

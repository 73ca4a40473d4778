/*
 * Drives phones through DeviceManager as the tree file describes them. ScanPhone writes one
 * Android phone with its interface, scans and returns the listed device. Tests then use
 * RewriteTree to change what adb reports or whether the node has a driver. Connect, DisConnect and
 * AddWiFiDevice are judged by their return values, Status, the Devices list and the inserted and
 * removed events TestEnvironment records in order. Events[0] is always the phone's own insertion
 * from the scan, so later events start at index 1. Some tests hold Devices.SyncRoot or race a
 * background task to pin down when the list changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZALRELIN.Device;
using ZALRELIN.Device.Android;

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>Wi-Fi devices and the phones' events.</summary>
    public class PhoneTests : TestEnvironment
    {
        private const string PhoneId = "USB\\VID_18D1&PID_4EE1\\A1";

        private IMobileDevice ScanPhone(string adbState = "device", string bus = "Phone A1")
        {
            // The bus field is swapped so a test can pick the name the phone reports. Scan(1)
            // waits for its one insertion event.
            Tree(AndroidPhone("4EE1", "A1", "111", adbState).Select(l => l.Replace("bus=Phone A1", "bus=" + bus)).ToArray());
            Scan(1);
            return Device(PhoneId);
        }

        [Fact]
        public void AScannedPhoneConnectsAndItsDisconnectRemovesItOnceAdbLosesIt()
        {
            IMobileDevice phone = ScanPhone();

            Assert.True(phone.Connect());
            Assert.Equal("111", phone.DeviceInfo.IMEI);
            Assert.Equal("4.4", phone.DeviceInfo.OSVersion);
            Assert.Equal(DeviceConnectionStatus.Connected, phone.Status);
            Assert.Equal(1, DeviceManager.OnlineAndroidDeviceCount);

            // Deleting "adb=device" leaves the node without an adb state, so the online count
            // falls from 1 to 0.
            RewriteTree("adb=device", string.Empty);
            Assert.Equal(0, DeviceManager.OnlineAndroidDeviceCount);
            // DisConnect still returns true. The removal arrives later as an event.
            Assert.True(phone.DisConnect());
            WaitForEvents(2);
            Assert.Equal("removed " + PhoneId, Events[1]);
        }

        [Fact]
        public void ADisconnectedPhoneWhoseNodeLostItsDriverIsRemovedAndAnOnlineOneKept()
        {
            IMobileDevice phone = ScanPhone();
            phone.Connect();
            Assert.True(phone.DisConnect());
            // With adb online and the node started, the disconnected phone stays listed as the
            // same object.
            WaitForScans();
            Assert.Same(phone, Device(PhoneId));

            phone.Connect();
            // Once the node has no driver, the next disconnect removes the phone.
            RewriteTree("status=started", "status=nodriver");
            phone.DisConnect();
            WaitForEvents(2);
            Assert.Equal("removed " + PhoneId, Events[1]);
        }

        [Fact]
        public void AFailedLinkRemovesAnOfflinePhoneAndReconnectsOneThatCameBackIn2Seconds()
        {
            // With adb reporting offline, Connect fails and the phone is dropped.
            IMobileDevice phone = ScanPhone("offline");
            Assert.False(phone.Connect());
            WaitForEvents(2);
            Assert.Equal("removed " + PhoneId, Events[1]);

            // The rescan adds the phone again as a new object, while the tree still says offline.
            Scan(1);
            IMobileDevice again = Device(PhoneId);
            int attempts = 0;
            again.BeginConnected += (s, e) => attempts++;
            // Back online once the first try has failed, while the disconnect handler still looks.
            var online = Task.Run(() =>
            {
                // The task waits for the first attempt to fail, then turns adb back online before
                // the disconnect handling gives up.
                WaitUntil(() => attempts == 1 && again.Status == DeviceConnectionStatus.Disconnected);
                RewriteTree("adb=offline", "adb=device");
            });

            // Connect itself still returns false. A second attempt then succeeds within five
            // seconds, so BeginConnected fires twice and the same object stays listed.
            Assert.False(again.Connect());
            WaitUntil(() => again.Status == DeviceConnectionStatus.Connected, 5000);
            Assert.Equal(2, attempts);
            Assert.Same(again, Device(PhoneId));
        }

        [Fact]
        public void KillAllAdbsStopsTheAdbServer()
        {
            string adb = Path.Combine(Folder, "adb");
            // The script appends with >>, so each call adds one line to the .args file.
            File.WriteAllText(adb, "#!/bin/sh\nprintf '%s\\n' \"$*\" >> \"$0.args\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + adb + "\"").WaitForExit();
            // Configure writes a new settings file with AdbPath pointing at the script.
            Configure("AdbPath", adb);

            DeviceManager.KillAllAdbs();

            // Exactly one adb call is expected, and it must be kill-server.
            Assert.Equal(new[] { "kill-server" }, File.ReadAllLines(adb + ".args"));
        }

        [Fact]
        public void ConnectingTheUsbPhoneDisconnectsItsWiFiTwin()
        {
            IMobileDevice phone = ScanPhone();
            // The history record gives the USB id the same maker and model that the Wi-Fi entry
            // uses.
            USBDriverManager.SaveDeviceHistory(PhoneId, "Google", "", "Phone A1", "", MobilePlatformID.Android, "", "", "");
            IMobileDevice wifi = DeviceManager.AddWiFiDevice("127.0.0.2", "Google", "Phone A1", "111", MobilePlatformID.Android);
            Assert.True(wifi.Connect());
            Assert.Equal(DeviceConnectionMode.WiFi, wifi.ConnectionMode);

            Assert.True(phone.Connect());
            WaitForEvents(3);
            // After the phone's insertion, the Wi-Fi entry's insertion and then its removal must
            // follow when the USB phone connects.
            Assert.Equal(new[] { "inserted 127.0.0.2", "removed 127.0.0.2" }, Events.Skip(1).Take(2));
            Assert.Equal(new[] { phone }, DeviceManager.Devices.ToArray());
        }

        [Fact]
        public void AddWiFiDeviceReplacesAWiFiEntryWithTheSameIMEIAndOnlyDisconnectsAUsbOne()
        {
            IMobileDevice phone = ScanPhone();
            phone.Connect();
            // Adding a Wi-Fi entry with the connected phone's IMEI disconnects the USB phone
            // without removing it. The model "Google Nexus 5" is stored as "Nexus 5", with that
            // model's icon.
            IMobileDevice first = DeviceManager.AddWiFiDevice("127.0.0.2", "Google", "Google Nexus 5", "111", MobilePlatformID.Android);
            Assert.Equal(DeviceConnectionStatus.Disconnected, phone.Status);
            Assert.Equal("Nexus 5", first.DeviceInfo.Model);
            Assert.Equal("icons/nexus5.png", first.DeviceInfo.LargeIcon);

            // The same IMEI arrives from a new address, so the first Wi-Fi entry is removed and
            // this one replaces it.
            IMobileDevice second = DeviceManager.AddWiFiDevice("127.0.0.3", "Google", "Phone A1", "111", MobilePlatformID.Android);

            Assert.Contains("removed 127.0.0.2", Events);
            Assert.Equal(new[] { phone, second }, DeviceManager.Devices.ToArray());
            // BlackBerry and None platforms get no Wi-Fi device, and the call returns null.
            Assert.Null(DeviceManager.AddWiFiDevice("127.0.0.4", "RIM", "Bold", "222", MobilePlatformID.BlackBerry));
            Assert.Null(DeviceManager.AddWiFiDevice("127.0.0.4", "RIM", "Bold", "222", MobilePlatformID.None));
            // With no maker given, the model is kept as passed.
            Assert.Equal("Phone", DeviceManager.AddWiFiDevice("127.0.0.5", null, "Phone", "333", MobilePlatformID.Android).DeviceInfo.Model);
            // The list holds the phone, the second Wi-Fi entry and the 333 one: three devices.
            Assert.Equal(3, DeviceManager.Devices.Count);
        }

        [Fact]
        public void ANewPhoneDropsItsWiFiTwinsFillsItsIconAndUploadsItsIds()
        {
            // The upload checked at the end needs a running server.
            StartServer("1.0.0", DriverDbPath);
            IMobileDevice phone = ScanPhone(bus: "Nexus 5");
            IMobileDevice wifi = DeviceManager.AddWiFiDevice("127.0.0.2", "Google", "Phone", "111", MobilePlatformID.Android);

            // The twin leaves the list under its lock only.
            Task<bool> connect;
            // While the test holds the list's lock, Connect cannot drop the twin. After the
            // two-second wait, both devices are still listed.
            lock (DeviceManager.Devices.SyncRoot)
            {
                connect = Task.Run(() => phone.Connect());
                connect.Wait(2000);
                Assert.Equal(new[] { phone, wifi }, DeviceManager.Devices.ToArray());
            }
            // Releasing the lock lets Connect finish, and it must report success.
            Assert.True(connect.Result);

            // The bus name "Nexus 5" is what supplies the phone's icon.
            Assert.Equal("icons/nexus5.png", phone.DeviceInfo.LargeIcon);
            Assert.Equal(new[] { phone }, DeviceManager.Devices.ToArray());
            WaitUntil(() => ServerFiles("upload").Length == 1);
            // The uploaded report carries the product id in lower-case hex.
            Assert.Contains("pid=4ee1", File.ReadAllLines(ServerFiles("upload")[0]));
            Assert.True(USBDriverManager.IsDeviceExistsInHistory(phone));
        }
    }
}

/*
 * Tests the USB scan and the rules that classify devices by platform. Tree lays out one node per
 * string: an instance id followed by "|"-separated fields such as status, parent, bus, compat and
 * wpd. Scan(n) then runs a scan that yields n events. The tests cover which nodes are skipped,
 * which source names a device, how PlatformFilter limits the supported devices, and the probe
 * methods that set a DeviceBaseInfo's platform through a ref parameter.
 */
using System.Linq;
using Xunit;
using ZALRELIN.Device;
using ZALRELIN.Device.Android;
using ZALRELIN.Device.IOS;

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>Scanning USB devices and the platform rules.</summary>
    public class DeviceScanTests : TestEnvironment
    {
        private const string PhoneId = "USB\\VID_18D1&PID_4EE1\\A1";

        [Fact]
        public void ScanListsPhonesReportsTheUnknownDeviceAndIgnoresHubAndKeyboard()
        {
            // Five nodes go in but only three events come out. The hub and the keyboard produce no
            // event at all.
            Tree(new[] { Hub, Keyboard, BlackBerry, VendorGadget }.Concat(AndroidPhone("4EE1", "A1", "111")).ToArray());

            var events = Scan(3);

            // The gadget is reported unsupported rather than inserted, and the events follow the
            // order the scan met the nodes.
            Assert.Equal(new[] { "inserted USB\\VID_0FCA&PID_8004\\BB01", "unsupported USB\\VID_1234&PID_5678\\GADGET1", "inserted " + PhoneId }, events);
            Assert.IsType<AndroidDevice>(Device(PhoneId));
            Assert.Equal(MobilePlatformID.Android, Device(PhoneId).DeviceInfo.OSPlatform);
            Assert.Equal("Google", Device(PhoneId).DeviceInfo.Manufacturer);
            // The phone gets a platform and a maker name but stays flagged unknown, because no
            // model-table row names it.
            Assert.True(Device(PhoneId).DeviceInfo.IsUnknown);
            Assert.Equal(MobilePlatformID.BlackBerry, Device("USB\\VID_0FCA&PID_8004\\BB01").DeviceInfo.OSPlatform);
            // Only the two supported devices enter Devices. The unsupported gadget does not.
            Assert.Equal(2, DeviceManager.Devices.Count);
        }

        [Fact]
        public void ScanTakesTheDriverDatabaseFirstThenTheWindowsPhoneProbe()
        {
            // The serial is 40 characters long.
            string iPhone = "USB\\VID_05AC&PID_12A8\\" + new string('f', 40);
            // The 4EE2 node's model and icon come from the model table, not from its bus field.
            // The 0421 node's only name is its bus field, and it has a child interface node with
            // MS_COMP_WINUSB compat; the WindowsPhone platform comes from that interface.
            Tree(iPhone + "|status=started|bus=iPhone 5|compat=USB\\Class_00&SubClass_00&Prot_00",
                "USB\\VID_18D1&PID_4EE2\\N5|status=started|bus=Bus Name|compat=USB\\Class_00&SubClass_00&Prot_00",
                "USB\\VID_0421&PID_0661\\WP1|status=started|bus=Lumia|compat=USB\\Class_00&SubClass_00&Prot_00 USB\\COMPOSITE",
                "USB\\VID_0421&PID_0661&MI_02\\WP102|parent=USB\\VID_0421&PID_0661\\WP1|status=started|compat=USB\\MS_COMP_WINUSB");

            // Three top-level nodes give three events. The MI_02 child node gets no event of its
            // own.
            Scan(3);

            IMobileDevice nexus = Device("USB\\VID_18D1&PID_4EE2\\N5");
            Assert.Equal("Nexus 5", nexus.DeviceInfo.Model);
            Assert.False(nexus.DeviceInfo.IsUnknown);
            Assert.Equal("icons/nexus5.png", nexus.DeviceInfo.LargeIcon);
            Assert.IsType<IOSDevice>(Device(iPhone));
            Assert.Equal("Apple", Device(iPhone).DeviceInfo.Manufacturer);
            Assert.Equal(MobilePlatformID.WindowsPhone, Device("USB\\VID_0421&PID_0661\\WP1").DeviceInfo.OSPlatform);
        }

        [Fact]
        public void ScanSkipsPhantomHalfConfiguredAndDriverlessNodes()
        {
            // P1 to P5 have a status other than started and are skipped. P6 is started, but its id
            // carries an MI_ segment, so it is an interface node and is skipped too. Only the
            // gadget yields an event.
            Tree("USB\\VID_0FCA&PID_8004\\P1|status=phantom|compat=USB\\Class_00",
                "USB\\VID_0FCA&PID_8004\\P2|status=partial|compat=USB\\Class_00",
                "USB\\VID_0FCA&PID_8004\\P3|status=missing|compat=USB\\Class_00",
                "USB\\VID_0FCA&PID_8004\\P4|status=private|compat=USB\\Class_00",
                "USB\\VID_0FCA&PID_8004\\P5|status=legacy|compat=USB\\Class_00",
                "USB\\VID_0FCA&PID_8004&MI_00\\P6|status=started|compat=USB\\Class_00",
                VendorGadget);

            Assert.Equal(new[] { "unsupported USB\\VID_1234&PID_5678\\GADGET1" }, Scan(1));
            Assert.Empty(DeviceManager.Devices);
            // An empty id adds nothing and returns null.
            Assert.Null(DeviceManager.AddUSBDevice(string.Empty, string.Empty));
        }

        [Fact]
        public void APlatformOutsideTheFilterIsUnsupportedAndChangingTheFilterRescans()
        {
            Tree(AndroidPhone("4EE1", "A1", "111").Concat(new[] { BlackBerry }).ToArray());
            Scan(2);
            // With the default filter, both the phone and the other device count as supported.
            Assert.Equal(2, DeviceManager.SupportedDeviceCount);

            // Events is locked because the scan writes to it from elsewhere.
            lock (Events)
                Events.Clear();
            // Changing the filter starts a rescan by itself. The test waits for the single event
            // it causes and for the scan to finish.
            DeviceManager.PlatformFilter = MobilePlatformID.Android;
            WaitForEvents(1);
            WaitForScans();
            Assert.Equal(new[] { Device(PhoneId) }, DeviceManager.SupportedDevices);
            Assert.Equal(1, DeviceManager.SupportedDeviceCount);

            DeviceManager.CloseAllDevice(false);
            // After a silent close, a new scan reports the device outside the Android filter as
            // unsupported.
            Assert.Contains("unsupported USB\\VID_0FCA&PID_8004\\BB01", Scan(2));
        }

        [Fact]
        public void PlatformRules()
        {
            Tree(VendorGadget, Keyboard, "USB\\VID_0000&PID_0000\\Z1|status=started|compat=USB\\Class_03");
            // The filter is a flag set, so one or more platforms can be combined in it.
            DeviceManager.PlatformFilter = MobilePlatformID.Android | MobilePlatformID.iOS;
            Assert.True(DeviceManager.IsSupportPlatform(MobilePlatformID.Android));
            Assert.False(DeviceManager.IsSupportPlatform(MobilePlatformID.BlackBerry));
            // None never passes. A combination passes only if every flag in it is in the filter,
            // so Android together with BlackBerry fails.
            Assert.False(DeviceManager.IsSupportPlatform(MobilePlatformID.None));
            Assert.False(DeviceManager.IsSupportPlatform(MobilePlatformID.Android | MobilePlatformID.BlackBerry));

            var keyboard = new DeviceNodeInfo("USB\\VID_046D&PID_C31C\\KBD1");
            Assert.True(DeviceManager.IsExcludeUSBDevice(keyboard));
            // A node with vendor and product 0000 is not excluded by its id alone, even though its
            // tree line carries Class_03 compat.
            Assert.False(DeviceManager.IsExcludeUSBDevice(new DeviceNodeInfo("USB\\VID_0000&PID_0000\\Z1")));
            Assert.False(DeviceManager.IsExcludeUSBDevice(new DeviceNodeInfo("USB\\VID_1234&PID_5678\\GADGET1")));
            // An excluded node fails IsSupportPlatform even when its platform is in the filter.
            Assert.False(DeviceManager.IsSupportPlatform(new DeviceBaseInfo(keyboard, "", "", "", "", MobilePlatformID.Android, "", "")));

            var gadget = new DeviceNodeInfo("USB\\VID_1234&PID_5678\\GADGET1");
            // The gadget counts as mobile only once ShowUnknownDevice is on. The keyboard and a
            // product id of 0000 still fail.
            Assert.False(DeviceManager.CheckIsMobileDevice(gadget));
            DeviceManager.ShowUnknownDevice = true;
            Assert.True(DeviceManager.CheckIsMobileDevice(gadget));
            Assert.False(DeviceManager.CheckIsMobileDevice(keyboard));
            Assert.False(DeviceManager.CheckIsMobileDevice(new DeviceNodeInfo("USB\\VID_1234&PID_0000\\GADGET1")));
        }

        [Fact]
        public void TheProbesUpgradeOnlyDevicesWithTheirInterface()
        {
            Tree(AndroidPhone("4EE1", "A1", "111").Concat(new[]
            {
                "USB\\VID_18D1&PID_4EE3\\NOADB|status=started|compat=USB\\Class_00 USB\\COMPOSITE",
                "USB\\VID_18D1&PID_4EE3&MI_00\\NOADB00|parent=USB\\VID_18D1&PID_4EE3\\NOADB|status=started|compat=USB\\Class_06&SubClass_01&Prot_01",
            }).ToArray());
            // Each info starts with platform None and the unknown flag set, so any change comes
            // from the probe under test.
            DeviceBaseInfo Info(string id) => new DeviceBaseInfo(new DeviceNodeInfo(id), "", "Maker", "", "Model", MobilePlatformID.None, "", "", true);

            DeviceBaseInfo phone = Info(PhoneId);
            // The probe sets the Android platform but leaves IsUnknown true.
            Assert.True(DeviceManager.CheckIsAndroidPlatform(ref phone));
            Assert.Equal(MobilePlatformID.Android, phone.OSPlatform);
            Assert.True(phone.IsUnknown);

            // A composite node whose only interface is Class_06 passes none of the three probes,
            // and its platform stays None.
            DeviceBaseInfo noAdb = Info("USB\\VID_18D1&PID_4EE3\\NOADB");
            Assert.False(DeviceManager.CheckIsAndroidPlatform(ref noAdb));
            Assert.False(DeviceManager.CheckIsWindowsPhonePlatform(ref noAdb));
            Assert.False(DeviceManager.CheckIsBleckBerryPlatform(ref noAdb));
            Assert.Equal(MobilePlatformID.None, noAdb.OSPlatform);

            // The same product and serial under another vendor id fail the Android probe.
            DeviceBaseInfo otherVendor = Info("USB\\VID_1234&PID_4EE1\\A1");
            Assert.False(DeviceManager.CheckIsAndroidPlatform(ref otherVendor));
            DeviceBaseInfo blackBerry = Info("USB\\VID_0FCA&PID_8004\\BB01");
            // No node with this id is laid out, yet the probe matches it and sets the platform.
            Assert.True(DeviceManager.CheckIsBleckBerryPlatform(ref blackBerry));
            Assert.Equal(MobilePlatformID.BlackBerry, blackBerry.OSPlatform);
        }
    }
}

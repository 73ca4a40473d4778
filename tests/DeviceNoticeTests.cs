/*
 * Tests DeviceManager's handling of device-change notices, ejects, closes and nested update locks,
 * using the node tree and event log that TestEnvironment provides. Each test lays out nodes with
 * Tree, gets devices through Scan, and reads Events, where entries such as "inserted <id>" and
 * "removed <id>" appear. Arrivals, ejects and rescans finish after the call that starts them, so
 * the tests wait for events or conditions before they check DeviceManager.Devices or IsLocking.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using ZALRELIN.Device;

namespace ZALRELIN.DeviceManagement.Tests
{
    /// <summary>Device-change notices; ejecting, closing and update locks.</summary>
    public class DeviceNoticeTests : TestEnvironment
    {
        /// <summary>
        /// The id the tests expect for the node that AndroidPhone("4EE1", "A1", ...) lays out.
        /// </summary>
        private const string PhoneId = "USB\\VID_18D1&PID_4EE1\\A1";

        [Fact]
        public void RegisterUSBDevicesNotifyNeedsAWindow()
        {
            // A nonzero window handle registers, and a zero handle returns false.
            Assert.True(DeviceManager.RegisterUSBDevicesNotify(new HandleRef(this, new IntPtr(0x1234))));
            Assert.False(DeviceManager.RegisterUSBDevicesNotify(new HandleRef(this, IntPtr.Zero)));
        }

        [Fact]
        public void AnArrivalAddsTheDeviceLaterAndARemovalRemovesIt()
        {
            Tree(AndroidPhone("4EE1", "A1", "111"));

            // true marks an arrival. The device is still absent right after the call, so it is
            // added later and the test waits for its event.
            DeviceManager.OnDeviceArrival(PhoneId, string.Empty, 0x18D1, 0x4EE1, "A1", true);
            Assert.Null(Device(PhoneId));
            WaitForEvents(1);
            Assert.Equal("inserted " + PhoneId, Events.Single());

            // The same call with false is handled as a removal. It raises "removed" and empties
            // the list.
            DeviceManager.OnDeviceArrival(PhoneId, string.Empty, 0x18D1, 0x4EE1, "A1", false);
            WaitForEvents(2);
            Assert.Equal("removed " + PhoneId, Events[1]);
            Assert.Empty(DeviceManager.Devices);
        }

        [Fact]
        public void RemoveUSBDeviceKeepsBlockingAndInstallingDevices()
        {
            Tree(AndroidPhone("4EE1", "A1", "111").Concat(new[] { VendorGadget }).ToArray());
            Scan(2);
            var phone = (MobileDeviceBase)Device(PhoneId);

            // While the device blocks events, RemoveUSBDevice returns null and keeps it. The same
            // happens while its driver state is Installing, and the following assert confirms it
            // is still listed.
            phone.IsBlockingEvents = true;
            Assert.Null(DeviceManager.RemoveUSBDevice(PhoneId));
            phone.IsBlockingEvents = false;
            ((DeviceInfo)phone.DeviceInfo).DriverInstallState = DeviceDriverInstallState.Installing;
            Assert.Null(DeviceManager.RemoveUSBDevice(PhoneId));
            Assert.Same(phone, Device(PhoneId));

            ((DeviceInfo)phone.DeviceInfo).DriverInstallState = DeviceDriverInstallState.Installed;
            // Once the driver state is Installed, the same object is returned and a removal event
            // is recorded.
            Assert.Same(phone, DeviceManager.RemoveUSBDevice(PhoneId));
            Assert.Equal("removed " + PhoneId, Events.Last());
            // The gadget node, which Scan(2) counted alongside the phone, is also removed by id
            // and carries that id.
            Assert.Equal("USB\\VID_1234&PID_5678\\GADGET1", DeviceManager.RemoveUSBDevice("USB\\VID_1234&PID_5678\\GADGET1").DeviceInfo.Id);
        }

        [Fact]
        public void EjectDeviceRemovesItAndEjectsItsNode()
        {
            Tree(AndroidPhone("4EE1", "A1", "111"));
            Scan(1);

            // The eject removes the device and raises a removal, which comes after the insert
            // event. The node's first tree line reads status=ejected only later, and the update
            // lock is released only later, so both are waited for.
            DeviceManager.EjectDevice(Device(PhoneId));

            WaitForEvents(2);
            Assert.Equal("removed " + PhoneId, Events[1]);
            Assert.Empty(DeviceManager.Devices);
            WaitUntil(() => File.ReadAllLines(TreePath)[0].Contains("status=ejected"));
            WaitUntil(() => !DeviceManager.IsLocking);
        }

        [Fact]
        public void CloseAllDeviceRaisesRemovalsOnlyWhenAsked()
        {
            Tree(AndroidPhone("4EE1", "A1", "111").Concat(new[] { BlackBerry }).ToArray());
            Scan(2);
            // true raises one removal for each of the two devices.
            DeviceManager.CloseAllDevice(true);
            Assert.Equal(2, Events.Count(e => e.StartsWith("removed")));
            Assert.Empty(DeviceManager.Devices);

            Scan(2);
            // false empties the list without any removal among the events seen after the second
            // scan.
            DeviceManager.CloseAllDevice(false);
            Assert.DoesNotContain(Events, e => e.StartsWith("removed"));
            Assert.Empty(DeviceManager.Devices);
        }

        [Fact]
        public void OnlyTheOutermostEndUpdateRescans()
        {
            // The lock nests: two BeginUpdate calls need two EndUpdate calls before IsLocking
            // turns false.
            DeviceManager.BeginUpdate();
            DeviceManager.BeginUpdate();
            Assert.True(DeviceManager.IsLocking);
            // The tree changes while the lock is held, so no scan picks up the new node yet.
            Tree(BlackBerry);

            // The inner EndUpdate keeps the lock, and no event comes from it even with true.
            DeviceManager.EndUpdate(true);
            Assert.True(DeviceManager.IsLocking);
            WaitForScans();
            Assert.Empty(Events);

            // The outermost EndUpdate releases the lock and rescans, finding the node added while
            // the lock was held.
            DeviceManager.EndUpdate(true);
            Assert.False(DeviceManager.IsLocking);
            WaitForEvents(1);
            Assert.Equal("inserted USB\\VID_0FCA&PID_8004\\BB01", Events.Single());
        }
    }
}

/*
 * Tests DeviceList's lookups and removals, and UnknownDevice's connection events. Usb builds an
 * UnknownDevice from a USB instance id, and WiFi builds an AndroidDevice keyed by an IP address
 * with an IMEI. Every test starts from a new list, so no state carries over between tests. Find
 * matches ids regardless of case, and it also accepts a device whose vendor and serial agree but
 * whose product id changed, rewriting that device's id. Removing an unknown device records its
 * vendor id, product id and serial in the list's lastremoved fields.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZALRELIN.Device;
using ZALRELIN.Device.Android;

namespace ZALRELIN.DeviceManagement.Tests
{
    public class DeviceListTests
    {
        /// <summary>
        /// isUnknown defaults to true, so removing these devices updates the lastremoved fields.
        /// Passing false builds a known device, which the last list test uses to show that such a
        /// removal leaves those fields alone.
        /// </summary>
        private static UnknownDevice Usb(string id, bool isUnknown = true)
        {
            return new UnknownDevice(new DeviceBaseInfo(new DeviceNodeInfo(id), string.Empty, "Maker", string.Empty, "Model",
                MobilePlatformID.None, string.Empty, string.Empty, isUnknown));
        }

        /// <summary>
        /// The IP takes the place of a USB id, so Contains and Remove look this device up by that
        /// address. An empty imei gives a device that FindByIMEI never returns.
        /// </summary>
        private static AndroidDevice WiFi(string ip, string imei)
        {
            return new AndroidDevice(ip, "Maker", "Model", imei, MobilePlatformID.Android);
        }

        [Fact]
        public void FindMatchesTheIdOrMovesTheSameDeviceToItsNewId()
        {
            DeviceList list = new DeviceList();
            UnknownDevice phone = Usb("USB\\VID_18D1&PID_4EE1\\SER1");
            list.Add(phone);

            // The id is matched regardless of case: the lower-case form returns the very object
            // that was added.
            Assert.Same(phone, list.Find("usb\\vid_18d1&pid_4ee1\\ser1"));
            // A different serial under the same vendor and product finds nothing, and so does a
            // different vendor id with the same product and serial.
            Assert.Null(list.Find("USB\\VID_18D1&PID_4EE1\\OTHER"));
            Assert.Null(list.Find("USB\\VID_04E8&PID_4EE1\\SER1"));

            // Vendor 18D1 and serial SER1 match but the product is 4EE2 instead of 4EE1. Find
            // returns the stored device, and the next three asserts show it moved that device to
            // the new id, set PID to 0x4EE2 and kept 0x4EE1 as OldPID.
            Assert.Same(phone, list.Find("USB\\VID_18D1&PID_4EE2\\SER1"));
            Assert.Equal("USB\\VID_18D1&PID_4EE2\\SER1", phone.DeviceInfo.Id);
            Assert.Equal(0x4EE2, phone.DeviceInfo.DeviceNode.PID);
            Assert.Equal(0x4EE1, phone.DeviceInfo.DeviceNode.OldPID);
        }

        [Fact]
        public void FindByIMEISkipsTheGivenDeviceAndDevicesWithoutIMEI()
        {
            DeviceList list = new DeviceList();
            AndroidDevice a = WiFi("127.0.0.2", "111");
            AndroidDevice b = WiFi("127.0.0.3", "111");
            list.Add(a);
            list.Add(b);
            list.Add(WiFi("127.0.0.4", string.Empty));
            list.Add(WiFi("127.0.0.5", "222"));

            // Matches come back in insertion order. The device with an empty IMEI is never
            // matched, not even by the empty search at the end.
            Assert.Equal(new IMobileDevice[] { a, b }, list.FindByIMEI("111"));
            // The second argument excludes that device from the result, leaving only b.
            Assert.Equal(new IMobileDevice[] { b }, list.FindByIMEI("111", a));
            Assert.Empty(list.FindByIMEI(string.Empty));
            Assert.Empty(list.FindByIMEI("333"));
        }

        [Fact]
        public void RemoveSameRemovesAnEqualEntryButNotTheDeviceItself()
        {
            DeviceList list = new DeviceList();
            UnknownDevice stale = Usb("USB\\VID_18D1&PID_4EE1\\SER1");
            UnknownDevice other = Usb("USB\\VID_18D1&PID_4EE1\\SER2");
            UnknownDevice fresh = Usb("USB\\VID_18D1&PID_4EE3\\SER1");
            list.Add(stale);
            list.Add(other);
            list.Add(fresh);

            // fresh shares vendor and serial with stale but has another product id. RemoveSame
            // drops stale, keeps fresh itself, and leaves other alone because its serial differs.
            Assert.True(list.RemoveSame(fresh));
            Assert.Equal(new IMobileDevice[] { other, fresh }, list.ToArray());
            // No other equal entry is left, so a second call returns false.
            Assert.False(list.RemoveSame(fresh));
        }

        [Fact]
        public void RemoveByIMEIAndByIdTakeTheFirstMatchOnly()
        {
            DeviceList list = new DeviceList();
            AndroidDevice a = WiFi("127.0.0.2", "111");
            AndroidDevice b = WiFi("127.0.0.3", "111");
            list.Add(a);
            list.Add(b);

            // a is excluded, so b is the only match and is removed. The repeat call finds nothing
            // and returns false.
            Assert.True(list.RemoveByIMEI("111", a));
            Assert.Equal(new IMobileDevice[] { a }, list.ToArray());
            Assert.False(list.RemoveByIMEI("111", a));
            Assert.True(list.Contains("127.0.0.2"));
            Assert.True(list.Remove("127.0.0.2"));
            Assert.Empty(list);
        }

        [Fact]
        public void RemovingAnUnknownDeviceRecordsItsVidPidAndSerial()
        {
            DeviceList list = new DeviceList();
            UnknownDevice known = Usb("USB\\VID_04E8&PID_6860\\KNOWN", false);
            UnknownDevice unknown = Usb("USB\\VID_18D1&PID_4EE1\\SER1");
            list.Add(known);
            list.Add(unknown);

            // The three fields come from the removed id: VID_18D1 gives 0x18D1, PID_4EE1 gives
            // 0x4EE1, and the segment after the last backslash gives "SER1".
            list.Remove(unknown);
            Assert.Equal(0x18D1, list.lastremovedvid);
            Assert.Equal(0x4EE1, list.lastremovedpid);
            Assert.Equal("SER1", list.lastremovedpsn);

            // Index 0 is the known device. Removing it leaves the vid recorded from the earlier
            // removal unchanged.
            list.RemoveAt(0);
            Assert.Equal(0x18D1, list.lastremovedvid);
        }
    }

    public class UnknownDeviceTests
    {
        [Fact]
        public void ConnectRaisesItsEventsInOrderAndFailsWhileDisConnectAndEjectRaiseDisConnected()
        {
            UnknownDevice device = new UnknownDevice(new DeviceBaseInfo(new DeviceNodeInfo("USB\\VID_1234&PID_5678\\X"),
                string.Empty, string.Empty, string.Empty, "Gadget", MobilePlatformID.None, string.Empty, string.Empty, true));
            List<string> events = new List<string>();
            device.BeginConnected += (s, e) => events.Add("begin");
            device.Connected += (s, e) => events.Add("connected");
            device.EndConnected += (s, e) => events.Add("end");
            device.DisConnected += (s, e) => events.Add("disconnected");

            // Connect raises BeginConnected, Connected and EndConnected in that order, yet returns
            // false and leaves Status at Disconnected.
            Assert.False(device.Connect());
            Assert.Equal(new[] { "begin", "connected", "end" }, events);
            Assert.Equal(DeviceConnectionStatus.Disconnected, device.Status);

            events.Clear();
            // DisConnect and Eject each return false, and each raises DisConnected once, which
            // gives the two entries. The model is left unchanged.
            Assert.False(device.DisConnect());
            Assert.False(device.Eject());
            Assert.Equal(new[] { "disconnected", "disconnected" }, events);
            Assert.Equal("Gadget", device.DeviceInfo.Model);
        }
    }
}

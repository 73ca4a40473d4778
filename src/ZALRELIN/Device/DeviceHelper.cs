using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Reads and changes USB device nodes through the system's device APIs (NativeMethods).
    /// </summary>
    public static class DeviceHelper
    {
        public struct DeviceInfoData
        {
            public string InstanceId;
            public DeviceNodeStatus Status;
        }

        /// <summary>USB vendor ids of Android phone makers; the name is the maker's.</summary>
        public enum AndroidVenderIds
        {
            Acer = 0x0502,
            ASUS = 0x0B05,
            Dell = 0x413C,
            Foxconn = 0x0489,
            Fujitsu = 0x04C5,
            Google = 0x18D1,
            Haier = 0x201E,
            HTC = 0x0BB4,
            Huawei = 0x12D1,
            Kyocera = 0x0482,
            Lenovo = 0x17EF,
            LG = 0x1004,
            Meizu = 0x2A45,
            Motorola = 0x22B8,
            NEC = 0x0409,
            Nvidia = 0x0955,
            OPPO = 0x22D9,
            Pantech = 0x10A9,
            Qualcomm = 0x05C6,
            Samsung = 0x04E8,
            Sharp = 0x04DD,
            Sony = 0x0FCE,
            Toshiba = 0x0930,
            Xiaomi = 0x2717,
            ZTE = 0x19D2,
        }

        /// <summary>USB vendor ids of Windows Phone makers.</summary>
        public enum WindowsPhoneVenderIds
        {
            Nokia = 0x0421,
            Microsoft = 0x045E,
            HTC = 0x0BB4,
            Samsung = 0x04E8,
            Huawei = 0x12D1,
            ZTE = 0x19D2,
        }

        public enum BlackBerryVender
        {
            Ven_0FCA = 0x0FCA,
        }

        private static readonly Regex usbDeviceId = new Regex(@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\([^\\]+)$", RegexOptions.IgnoreCase);

        public static object SetupEnumClassDevs(Guid classGuid, string enumerator, bool present)
        {
            return NativeMethods.SetupDiGetClassDevs(enumerator);
        }

        public static bool SetupEnumNextDevice(object deviceInfoSet, out DeviceInfoData deviceInfo)
        {
            deviceInfo = new DeviceInfoData();
            string instanceId;
            if (!NativeMethods.SetupDiEnumNext((IntPtr)deviceInfoSet, out instanceId))
                return false;
            deviceInfo.InstanceId = instanceId;
            deviceInfo.Status = GetDeviceNodeStatus(instanceId);
            return true;
        }

        public static void SetupEnumClose(IntPtr deviceInfoSet)
        {
            NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
        }

        /// <summary>
        /// A USB device's own id, USB\VID_xxxx&amp;PID_xxxx\serial; interfaces (&amp;MI_xx) and hubs
        /// without vendor ids are not.
        /// </summary>
        public static bool IsDeviceIDValid(string deviceId)
        {
            return !string.IsNullOrEmpty(deviceId) && usbDeviceId.IsMatch(deviceId);
        }

        public static string GetDeviceBusReportDesc(DeviceInfoData deviceInfo)
        {
            return GetDeviceBusReportDesc(deviceInfo.InstanceId);
        }

        public static string GetDeviceBusReportDesc(string deviceId)
        {
            return NativeMethods.CM_Get_DevNode_Property(deviceId, "bus") ?? string.Empty;
        }

        public static string GetSerialNumber(string deviceId)
        {
            int index = deviceId.LastIndexOf('\\');
            return index >= 0 ? deviceId.Substring(index + 1) : string.Empty;
        }

        /// <summary>The vendor id's four hex digits, or an empty string.</summary>
        public static string GetVid(string deviceId)
        {
            Match m = Regex.Match(deviceId, @"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        public static string GetPid(string deviceId)
        {
            Match m = Regex.Match(deviceId, @"PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>The node or interface with the Android Debug Bridge class (ff, 42, 01).</summary>
        public static IDeviceNodeInfo FindADBDeviceNode(IDeviceNodeInfo usbInfo)
        {
            return FindInterface(usbInfo, "USB\\Class_ff&SubClass_42&Prot_01");
        }

        /// <summary>The node or interface that Windows Phone serves through WinUSB.</summary>
        public static IDeviceNodeInfo FindWinPhoneDeviceNode(IDeviceNodeInfo usbInfo)
        {
            return FindInterface(usbInfo, "USB\\MS_COMP_WINUSB");
        }

        private static IDeviceNodeInfo FindInterface(IDeviceNodeInfo usbInfo, string compatibleId)
        {
            foreach (string id in new[] { usbInfo.Id }.Concat(GetChildrenIds(usbInfo.Id, true, false)))
            {
                if (HasCompatibleId(id, compatibleId))
                    return new DeviceNodeInfo(id);
            }
            return null;
        }

        internal static string[] GetCompatibleIds(string deviceId)
        {
            string compat = NativeMethods.CM_Get_DevNode_Property(deviceId, "compat") ?? string.Empty;
            return compat.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool HasCompatibleId(string deviceId, string compatibleId)
        {
            return GetCompatibleIds(deviceId).Contains(compatibleId, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsUSBCompositeDevice(string deviceId)
        {
            return HasCompatibleId(deviceId, "USB\\COMPOSITE");
        }

        public static DeviceNodeStatus GetDeviceNodeStatus(string deviceId)
        {
            switch (NativeMethods.CM_Get_DevNode_Property(deviceId, "status"))
            {
                case "started":
                    return DeviceNodeStatus.DeviceStarted;
                case "nodriver":
                    return DeviceNodeStatus.DeviceNoDriver;
                case "partial":
                    return DeviceNodeStatus.DevicePartialConfig;
                case "private":
                    return DeviceNodeStatus.DevicePrivateProblem;
                case "legacy":
                    return DeviceNodeStatus.DeviceLegacyDriver;
                case "missing":
                    return DeviceNodeStatus.DeviceMissingDriver;
                default:
                    // phantom, ejected, or no such node
                    return DeviceNodeStatus.DevicePhantom;
            }
        }

        /// <summary>
        /// The instance ids of a node's children (and theirs, when recursive); with onlyNoDriver,
        /// only those that have no driver yet.
        /// </summary>
        public static string[] GetChildrenIds(string deviceId, bool recursive, bool onlyNoDriver)
        {
            List<string> ids = new List<string>();
            foreach (string child in NativeMethods.CM_Get_Child_Ids(deviceId))
            {
                if (!onlyNoDriver || GetDeviceNodeStatus(child) == DeviceNodeStatus.DeviceNoDriver)
                    ids.Add(child);
                if (recursive)
                    ids.AddRange(GetChildrenIds(child, true, onlyNoDriver));
            }
            return ids.ToArray();
        }

        /// <summary>The hardware ids of a composite device and of its interfaces.</summary>
        public static string[] GetCompositePnPDeviceIDs(string deviceId, bool onlyNoDriver)
        {
            return GetCorrespondingPnPDeviceIDs(deviceId, true, onlyNoDriver);
        }

        /// <summary>The hardware ids of a device's interfaces, and of the device itself with includeSelf.</summary>
        public static string[] GetCorrespondingPnPDeviceIDs(string deviceId, bool includeSelf, bool onlyNoDriver)
        {
            List<string> ids = new List<string>();
            if (includeSelf && (!onlyNoDriver || GetDeviceNodeStatus(deviceId) == DeviceNodeStatus.DeviceNoDriver))
                ids.Add(deviceId);
            ids.AddRange(GetChildrenIds(deviceId, true, onlyNoDriver));
            return ids.Select(id => id.Substring(0, id.LastIndexOf('\\'))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>Keeps Windows Update out of the driver search; this system's search has no such part.</summary>
        public static void SkipWUDriverUpdate()
        {
        }

        /// <summary>Puts an INF into the driver store without installing it on a device.</summary>
        public static bool PreInstallInfDriver(IntPtr wndOwner, string infPath)
        {
            int requiredSize;
            return NativeMethods.SetupCopyOEMInf(infPath, null, NativeMethods.OEMSourceMediaType.Manual,
                NativeMethods.OemCopyStyle.Silent, null, 0, out requiredSize, null);
        }

        /// <summary>Installs the INF on each hardware id; true when one took it.</summary>
        public static bool InstallInfDriver(IntPtr wndOwner, string infPath, string[] hardwareIds, out bool needReboot)
        {
            needReboot = false;
            bool installed = false;
            foreach (string id in hardwareIds)
            {
                bool reboot;
                if (NativeMethods.UpdateDriverForPlugAndPlayDevices(wndOwner, id, infPath, NativeMethods.InstallFlags.Default, out reboot))
                {
                    installed = true;
                    needReboot |= reboot;
                }
            }
            return installed;
        }

        /// <summary>Installs the best driver of the driver store on one node.</summary>
        public static bool InstallDeviceNodeDriver(IntPtr wndOwner, string deviceId, out bool needReboot)
        {
            return NativeMethods.DiInstallDevice(wndOwner, deviceId, out needReboot);
        }

        public static void RescanDrivers(string deviceId)
        {
            NativeMethods.CM_Reenumerate_DevNode(deviceId, true);
        }

        public static void RescanDriversNoInstall(string deviceId)
        {
            NativeMethods.CM_Reenumerate_DevNode(deviceId, false);
        }

        /// <summary>Drivers are installed per call here, so nothing is held between installs.</summary>
        public static void ReleaseDriverInstaller()
        {
        }
    }
}

/*
 * Decides which USB and wireless devices the connection layer accepts, and labels each one with a
 * mobile platform. USB node data is screened by vendor, product, class and serial checks. Platform
 * guesses are corrected by the Android, Windows Phone and BlackBerry filters and by
 * ProcessDefaultMode. A static platform bitmask, PlatformFilter, gates IsSupportPlatform; changing
 * it re-registers the Android wireless scan and add-connection handlers and, once ConnectionHub is
 * loaded, starts a new scan. A wireless scan runs every handler of WirelessConnectionScan against
 * one shared result list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Configuration;
using ZALRELIN.Device.Connection;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.Management;
using ZALRELIN.Device.MobileDevice;
using ZALRELIN.Settings;
#region Using directives

#endregion

namespace ZALRELIN.Device.Management
{

    public static class ConnectionFilter
    {
        /// <summary>
        /// The default enables five platforms and leaves BlackBerry out, so a device tagged
        /// BlackBerry by ApplyBlackBerryFilter fails IsSupportPlatform until the filter is widened.
        /// </summary>
        private static OSPlatform currentPlatformFilter = OSPlatform.Android | OSPlatform.iOS | OSPlatform.Symbian | OSPlatform.WindowsPhone | OSPlatform.iPod;
        /// <summary>
        /// Maps a platform to the handler that OnAddWirelessConnection calls; only
        /// OnPlatformFilterChanged fills it, and only with the Android entry.
        /// </summary>
        private static Dictionary<OSPlatform, AddWirelessConnectionHandler> wlConnectionScanOverride = new Dictionary<OSPlatform, AddWirelessConnectionHandler>();

        /// <summary>
        /// Checks run in order and the first match wins: zero VID and PID, vendor 0x0E0F, the five
        /// listed class codes, then vendor-specific cases. For vendor 0x05AC, a PID that
        /// GetPidFilter maps to None is rejected, e.g. 0x0250. Otherwise a non-empty serial under
        /// 40 characters is rejected only when IsHubNodeNormal returns true.
        /// </summary>
        internal static bool IsBadUSBDeviceInfo(IDeviceNodeInfo info)
        {
            if (info.PID == 0 && info.VID == 0)
            {
                return true;
            }
            if (info.VID == 0x0E0F)
            {
                return true;
            }
            switch (info.ClassId)
            {
                case 0x01:
                case 0x03:
                case 0x07:
                case 0x09:
                case 0x0E:
                    return true;
                default:
                    if (info.VID == 0x05AC)
                    {
                        if (GetPidFilter(info.PID) == OSPlatform.None)
                        {
                            return true;
                        }
                        if (!string.IsNullOrEmpty(info.SerialNumber))
                        {
                            if (info.SerialNumber.Length < 40 && IsHubNodeNormal(info))
                            {
                                return true;
                            }
                        }
                    }
                    if (info.VID == 0x12D1 && info.ClassId == 0x08)
                    {
                        if (info.PID == 0x1446)
                        {
                            return true;
                        }
                    }
                    return false;
            }
        }
        /// <summary>
        /// Accepts a node only if its VID and PID are both nonzero, its class is one of the six
        /// listed codes, bit 0x4000 is set in Capacility and DeviceSpeed is not its default; every
        /// other class returns false.
        /// </summary>
        internal static bool IsGoodUSBDeviceInfo(IDeviceNodeInfo info)
        {
            if (info.PID != 0 && info.VID != 0)
            {
                switch (info.ClassId)
                {
                    case 0x00:
                    case 0x02:
                    case 0x06:
                    case 0x08:
                    case 0x0A:
                    case 0xFF:
                        return ((int)info.Capacility & 0x4000) == 0x4000 && info.DeviceSpeed != default(USBDeviceSpeed);
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true for a null node, or when the node or any direct child reports
        /// HubNodeHasPowerProblem; deeper descendants are not checked.
        /// </summary>
        internal static bool IsHubNodeNormal(IDeviceNodeInfo info)
        {
            if (info == null)
            {
                return true;
            }
            if (info.Status == DeviceNodeStatus.HubNodeHasPowerProblem)
            {
                return true;
            }
            foreach (DeviceNodeInfo item in info.Children)
            {
                if (item.Status == DeviceNodeStatus.HubNodeHasPowerProblem)
                {
                    return true;
                }
            }
            return false;
        }
        public static bool IsSupportPlatform(USBDeviceBaseInfo info)
        {
            // A device passes only if its platform is enabled, it has a node, its node is not
            // rejected, and it reports a serial number.
            return (IsSupportPlatform(info.OSPlatform) && info.DeviceNode != null && !IsBadUSBDeviceInfo(info.DeviceNode) && !string.IsNullOrEmpty(info.DeviceNode.SerialNumber));
        }
        /// <summary>
        /// Every bit of platform must be enabled in PlatformFilter, so a combined value such as
        /// Android|iOS passes only when both are on; None never passes.
        /// </summary>
        public static bool IsSupportPlatform(OSPlatform platform)
        {
            return platform != OSPlatform.None && (platform & PlatformFilter) == platform;
        }
        internal static bool ApplyAndroidFilter(USBDeviceBaseInfo info)
        {
            if (info.DeviceNode != null)
            {
                // OSPlatform is set to Android only when an Android interface is found; otherwise
                // it keeps its previous value.
                if (info.ContainsExpertInterface(OSPlatform.Android))
                {
                    info.OSPlatform = OSPlatform.Android;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true only when the VID is a WindowsPhoneVenderIds value, a Windows Phone
        /// interface is present and the name text matches. The interface step and the name step can
        /// each set OSPlatform to WindowsPhone on their own, so a false result may still leave that
        /// value.
        /// </summary>
        internal static bool ApplyWindowsPhoneFilter(USBDeviceBaseInfo info)
        {
            if (info.DeviceNode != null)
            {
                bool VIDIsWindowsPhone = false;
                bool modelIsWinPhone = false;
                bool InterfaceIsWinPhone = false;
                VIDIsWindowsPhone = Enum.IsDefined(typeof(WindowsPhoneVenderIds), info.DeviceNode.VID);
                if (VIDIsWindowsPhone)
                {
                    if (info.ContainsExpertInterface(OSPlatform.WindowsPhone))
                    {
                        info.OSPlatform = OSPlatform.WindowsPhone;
                        InterfaceIsWinPhone = true;
                    }
                }
                if (info.DisplayName != null)
                {
                    // Name, model and brand are joined, lowercased and stripped of spaces, so a
                    // display name "Lumia 950" yields text containing "lumia950" and matches.
                    string bd = string.Format("Input:{0} DevMod:{1} DevBrand:{2}", info.DisplayName, info.Model, info.Brand);
                    bd = bd.ToLower().Replace(" ", string.Empty);
                    if (bd.Contains("lumia") || bd.Contains("wp8x") || bd.Contains("rm916"))
                    {
                        info.OSPlatform = OSPlatform.WindowsPhone;
                        modelIsWinPhone = true;
                    }
                    else
                    {
                        Loger.WriteLine(String.Format("It's not a WinPhone Name--{0}", bd), LogLevel.Info);
                    }
                }
                return (VIDIsWindowsPhone && InterfaceIsWinPhone) ? modelIsWinPhone : false;
            }
            return false;
        }
        internal static bool ApplyBlackBerryFilter(USBDeviceBaseInfo info)
        {
            if (info.DeviceNode != null)
            {
                if (Enum.IsDefined(typeof(BlackBerryVenderIds), info.DeviceNode.VID))
                {
                    info.OSPlatform = OSPlatform.BlackBerry;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removing the handler and the entry first keeps repeated calls from subscribing
        /// ScanDevices twice or making Dictionary.Add throw on a duplicate key.
        /// </summary>
        internal static void OnPlatformFilterChanged()
        {
            WirelessConnectionScan -= AndroidWirelessConnector.ScanDevices;
            wlConnectionScanOverride.Remove(OSPlatform.Android);
            if (IsSupportPlatform(OSPlatform.Android))
            {
                WirelessConnectionScan += AndroidWirelessConnector.ScanDevices;
                wlConnectionScanOverride.Add(OSPlatform.Android, AndroidWirelessConnector.AddConnection);
            }

        }
        /// <summary>
        /// Returns null when no handler is registered for the platform, which is the case for
        /// Android while it is filtered out.
        /// </summary>
        internal static IAsyncTaskControl OnAddWirelessConnection(OSPlatform platformType, string deviceId, string deviceName, SyncCompletedHandler callback, object callbackArg)
        {
            AddWirelessConnectionHandler hd;
            if (wlConnectionScanOverride.TryGetValue(platformType, out hd))
            {
                return hd(platformType, deviceId, deviceName, callback, callbackArg);
            }
            return null;
        }
        private static void OnWirelessConnectionScan(IAsyncTaskExecution taskInfo, List<IWirelessConnectionInfo> devices)
        {
            // Copying the event to a local keeps a concurrent unsubscribe from nulling it between
            // the check and the call.
            WirelessConnectionScanHandler hd = WirelessConnectionScan;
            if (hd != null)
            {
                hd(taskInfo, devices);
            }
        }
        /// <summary>
        /// Each scan handler appends what it finds to this one list; with no handlers the list
        /// comes back empty.
        /// </summary>
        internal static List<IWirelessConnectionInfo> OnScanWirelessDevice(IAsyncTaskExecution taskInfo)
        {
            List<IWirelessConnectionInfo> devices = new List<IWirelessConnectionInfo>();
            OnWirelessConnectionScan(taskInfo, devices);
            return devices;
        }
        public static OSPlatform PlatformFilter
        {
            get { return currentPlatformFilter; }
            set
            {
                // Only a real change triggers the work below. The field is set before
                // OnPlatformFilterChanged because that method reads PlatformFilter through
                // IsSupportPlatform.
                if (value != currentPlatformFilter)
                {
                    currentPlatformFilter = value;
                    OnPlatformFilterChanged();
                    // A rescan starts only after ConnectionHub reports Loaded; before that, a
                    // change only updates the field and the handlers.
                    if (ConnectionHub.Loaded)
                    {
                        ConnectionHub.Scan(null, null);
                    }
                }
            }
        }
        /// <summary>
        /// The ranges do not overlap, so their order does not matter, and any PID outside them
        /// defaults to iOS. For example, 0x1265 gives iPod, 0x12A0 gives iOS, 0x8250 gives None and
        /// 0x1234 falls through to iOS.
        /// </summary>
        internal static OSPlatform GetPidFilter(int pid)
        {
            if (pid >= 0x1260 && pid <= 0x1267)
            {
                return OSPlatform.iPod;
            }
            if (pid >= 0x1300 && pid <= 0x1303)
            {
                return OSPlatform.iPod;
            }
            if (pid >= 0x1290 && pid <= 0x12FF)
            {
                return OSPlatform.iOS;
            }
            if (pid >= 0x0200 && pid < 0x0300)
            {
                return OSPlatform.None;
            }
            if (pid >= 0x1000 && pid < 0x1006)
            {
                return OSPlatform.None;
            }
            if (pid == 0x1500)
            {
                return OSPlatform.None;
            }
            if (pid >= 0x8200 && pid <= 0x82FF)
            {
                return OSPlatform.None;
            }
            if ((pid >= 0x8502 && pid <= 0x8511) || pid == 0x8300)
            {
                return OSPlatform.None;
            }
            return OSPlatform.iOS;
        }
        /// <summary>
        /// Corrects an initial platform guess using the node's VID and PID. The checks run in
        /// sequence and the method returns true as soon as it changes OSPlatform. An iOS guess on a
        /// vendor other than 0x05AC becomes Android, and an Android guess from vendor 0x045E or
        /// 0x0421 becomes WindowsPhone if ApplyWindowsPhoneFilter passes.
        /// </summary>
        internal static bool ProcessDefaultMode(USBDeviceBaseInfo info, DeviceNodeInfo info2)
        {
            if (info.OSPlatform == OSPlatform.iOS)
            {
                if (info2.VID != 0x05AC)
                {
                    info.OSPlatform = OSPlatform.Android;
                    return true;
                }
            }
            if (info.OSPlatform == OSPlatform.Android)
            {
                if (info2.VID == 0x045E || info2.VID == 0x0421)
                {
                    if (ApplyWindowsPhoneFilter(info))
                    {
                        info.OSPlatform = OSPlatform.WindowsPhone;
                        return true;
                    }
                }
            }
            if (info.OSPlatform == OSPlatform.None)
            {
                if ((info2.VID == 0x04DD && info2.PID >= 0x9000 && info2.PID <= 0x9FFF) || (info2.VID == 0x0482 && info2.PID >= 0x0500 && info2.PID <= 0x0FFF))
                {
                    info.OSPlatform = OSPlatform.Android;
                    return true;
                }
            }
            // ApplyWindowsPhoneFilter can set WindowsPhone while returning false, so an Android
            // device from the earlier branch can reach this check, fail the filter again and be
            // reset to None.
            if (info.OSPlatform == OSPlatform.WindowsPhone && !ApplyWindowsPhoneFilter(info))
            {
                info.OSPlatform = OSPlatform.None;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Handlers receive the scan task and the shared result list from OnScanWirelessDevice, and
        /// add the devices they find to that list.
        /// </summary>
        public static event WirelessConnectionScanHandler WirelessConnectionScan;
        /// <summary>
        /// Looks up two keys in the ignore section of the app-data INI file, one built from the VID
        /// alone and one from the VID and PID. Returns true if either value equals
        /// WPGlobalUsbProperty.Yes.
        /// </summary>
        internal static bool MyCfgMethod(int usbVid, int usbPid)
        {
            var keyPid = string.Format(WPGlobalUsbProperty.KeyPid, usbVid);
            var keyVidPid = string.Format(WPGlobalUsbProperty.KeyVidPid, usbVid, usbPid);
            var usbPropertySettingPath = Path.Combine(BaseConfig.MyAppDataPath, WPGlobalUsbProperty.SettingName);
            var vidIgnorStr = IniConfig.GetPrivateProfileString(usbPropertySettingPath, WPGlobalUsbProperty.KeyIgnore, keyPid);
            var vidPidIgnorStr = IniConfig.GetPrivateProfileString(usbPropertySettingPath, WPGlobalUsbProperty.KeyIgnore, keyVidPid);
            if (vidIgnorStr.Equals(WPGlobalUsbProperty.Yes) || vidPidIgnorStr.Equals(WPGlobalUsbProperty.Yes))
            {
                return true;
            }
            return false;
        }

    }
}

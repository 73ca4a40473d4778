/*
 * Keeps the program's lists of connected phones in step with the USB bus and with Wi-Fi
 * connections. Devices come in through a full bus scan (ScanDevices), through arrival and removal
 * notices that are replayed on short one-shot timers, or through AddWiFiDevice. Each USB ID is
 * sorted by platform into the supported list, the unsupported list, or neither when its USB class
 * is excluded. Work runs on thread-pool and timer threads and serializes on deviceList.SyncRoot,
 * and a removal goes through OnDeviceRemoved, which disconnects, raises DeviceRemoved, ejects and
 * disposes. Device events (Connected, DisConnected, Loaded) come back here to settle devices that
 * share an IMEI and to drop devices whose driver or link went away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZALRELIN.Common;
using ZALRELIN.Device;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.Android;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.Timers;

namespace ZALRELIN.DeviceManagement

{
    public static class DeviceManager
    {
        public const int WM_DEVICECHANGE = 0x0219;


        /// <summary>
        /// Supported devices. Its SyncRoot is the lock that scans, arrivals, removals and Wi-Fi
        /// adds hold, and additions to the unsupported list also happen under it.
        /// </summary>
        private static DeviceList deviceList = new DeviceList();
        /// <summary>
        /// Devices whose platform is None or outside platformFilter. Only RemoveUSBDevice(string)
        /// locks this list's own SyncRoot.
        /// </summary>
        private static DeviceList unsupportDeviceList = new DeviceList();
        /// <summary>
        /// Bit mask of accepted platforms. IsSupportPlatform requires every bit of a device's
        /// platform to be inside it.
        /// </summary>
        private static MobilePlatformID platformFilter = MobilePlatformID.All;

        /// <summary>
        /// Pending one-shot rescan timer from StartDevicesChange, or null when none is pending.
        /// </summary>
        private static System.Timers.Timer deviceNodeChangeTimer;

        /// <summary>
        /// Nesting depth of BeginUpdate/EndUpdate. timer_Elapsed rescans only when this is zero.
        /// </summary>
        private static int lockcount;
        private static bool isClosedAlldevice = false;
        /// <summary>
        /// Set after the first scan that gets the lock. Until then, changing ShowUnknownDevice or
        /// PlatformFilter does not start a rescan.
        /// </summary>
        private static bool loaded;

        private static bool showUnknownDevice = false;

        /// <summary>
        /// Delegates cached on first use, so later calls reuse them instead of allocating new ones.
        /// </summary>
        private static WaitCallback scandeviceworker;
        private static WaitCallback ejectdeviceworker;
        private static TimerCallback onarrivalTimercallback;
        private static readonly List<System.Threading.Timer> pendingTimers = new List<System.Threading.Timer>();

        public static void KillAllAdbs()
        {
            AdbHelper.KillAllAdbs();
        }


        /// <summary>
        /// Returns at once and scans on a thread-pool thread. If another scan or any holder of
        /// deviceList.SyncRoot is busy at that moment, the queued scan does nothing.
        /// </summary>
        public static void ScanDevices(bool removeOfflineDevice)
        {
            if (scandeviceworker == null)
                scandeviceworker = DoScanDevices;

            ThreadPool.QueueUserWorkItem(scandeviceworker, removeOfflineDevice);
        }

        private static void DoScanDevices(object userState)
        {
            DeviceHelper.DeviceInfoData pDeviceInfo;
            // Unboxes the flag passed through QueueUserWorkItem. A non-bool state would throw
            // here.
            bool removeOfflineDevice = (bool)userState;

            // TryEnter rather than lock: a scan that finds the list busy is dropped, not queued
            // behind it. RemoveUSBDevice and AddUSBDevice lock the same SyncRoot again, which
            // Monitor allows on the owning thread.
            if (Monitor.TryEnter(deviceList.SyncRoot))
            {
                try
                {
                    Trace.WriteLine("DeviceManager.ScanDevices");


                    // Every instance ID the bus reported in this pass. The removal step below
                    // treats anything missing from it as unplugged.
                    List<string> instanceIdList = new List<string>();

                    // Enumerates present devices of the "USB" enumerator. A null set skips both
                    // adding and removing, but loaded is still set.
                    object deviceInfoSet = DeviceHelper.SetupEnumClassDevs(Guid.Empty, "USB", true);
                    if (deviceInfoSet != null)
                    {
                        try
                        {
                            while (DeviceHelper.SetupEnumNextDevice(deviceInfoSet, out pDeviceInfo))
                            {
                                string instanceID = pDeviceInfo.InstanceId;
                                // The validity test guards only the add. The Add after it runs for
                                // every ID, so an invalid ID still counts as present.
                                if (DeviceHelper.IsDeviceIDValid(instanceID))

                                    if (instanceIdList.Contains(instanceID) == false)
                                    {
                                        // These statuses skip to the next device before the ID is
                                        // recorded. A listed device that now reports one of them
                                        // is therefore removed by the pass below.
                                        switch (pDeviceInfo.Status)
                                        {
                                            case DeviceNodeStatus.DevicePhantom:
                                            case DeviceNodeStatus.DevicePartialConfig:
                                            case DeviceNodeStatus.DevicePrivateProblem:
                                            case DeviceNodeStatus.DeviceLegacyDriver:
                                            case DeviceNodeStatus.DeviceMissingDriver:
                                                continue;
                                        }

                                        string deviceDesc = DeviceHelper.GetDeviceBusReportDesc(pDeviceInfo);
                                        AddUSBDevice(instanceID, deviceDesc);
                                    }

                                instanceIdList.Add(instanceID);

                            }
                        }
                        finally
                        {
                            // Closed in finally so the enumeration handle is released even if
                            // classifying a device throws.
                            DeviceHelper.SetupEnumClose((IntPtr)deviceInfoSet);
                        }

                        // USB devices that the scan no longer finds are gone.
                        if (removeOfflineDevice)
                        {
                            // Iterates array snapshots because RemoveUSBDevice changes the lists.
                            // Wi-Fi devices are never on the bus, so they are exempt. The match
                            // ignores case, while the dedupe check above does not.
                            foreach (IMobileDevice device in deviceList.ToArray().Concat(unsupportDeviceList.ToArray()))
                            {
                                if (device.ConnectionMode != DeviceConnectionMode.WiFi && !instanceIdList.Contains(device.DeviceInfo.Id, StringComparer.OrdinalIgnoreCase))
                                    RemoveUSBDevice(device.DeviceInfo.Id);
                            }
                        }
                    }
                    loaded = true;

                }
                finally
                {
                    Monitor.Exit(deviceList.SyncRoot);
                }
            }
        }

        /// <summary>
        /// BeginUpdate/EndUpdate nest as a counter. While it is above zero, the delayed rescan in
        /// timer_Elapsed does nothing. Calls are expected to be balanced.
        /// </summary>
        public static void BeginUpdate()
        {
            Interlocked.Increment(ref lockcount);
        }

        public static void EndUpdate(bool rescan)
        {
            // Only the call that brings the count back to zero may rescan. A nested
            // EndUpdate(true) does nothing.
            if (Interlocked.Decrement(ref lockcount) == 0)
            {
                if (rescan)
                    ScanDevices(true);
            }
        }

        public static bool RegisterUSBDevicesNotify(HandleRef hRecipient)
        {
            // Registers hRecipient for device-interface notifications on every GUID in
            // USBDEVINTERFACE_GUIDLIST and returns whether that succeeded.
            return NativeMethods.RegisterDevicesNotify(hRecipient, NativeMethods.USBDEVINTERFACE_GUIDLIST);
        }

        public static void EjectDevice(IMobileDevice device)
        {
            if (ejectdeviceworker == null)
                ejectdeviceworker = EjectDeviceWorker;

            ThreadPool.QueueUserWorkItem(ejectdeviceworker, device);
        }

        /// <summary>
        /// Runs inside BeginUpdate and first cancels any pending delayed rescan, so the bus changes
        /// the eject causes do not trigger a rescan while it works. EndUpdate(false) then leaves
        /// rescanning to later notices.
        /// </summary>
        private static void EjectDeviceWorker(object userState)
        {
            BeginUpdate();
            try
            {
                KillDeviceNodeChangeTimer();

                IMobileDevice device = (IMobileDevice)userState;

                // Only the list change holds the lock. OnDeviceRemoved runs outside it and raises
                // DeviceRemoved even if the device was not in the list.
                lock (deviceList.SyncRoot)
                {
                    int index = deviceList.IndexOf(device);
                    if (index >= 0)
                    {
                        deviceList.RemoveAt(index);
                    }
                }
                OnDeviceRemoved(device);

                // Hardware eject is done only for USB. It comes after OnDeviceRemoved, so
                // subscribers have already seen the removal, and it ends with the device node
                // itself.
                if(device.ConnectionMode == DeviceConnectionMode.USB)
                {
                    device.Eject();

                    if (device.DeviceInfo.DeviceNode != null)
                        device.DeviceInfo.DeviceNode.Eject();
                }
            }
            finally
            {
                EndUpdate(false);
            }
        }

        public static void CloseAllDevice(bool raiseEvent)
        {
            KillDeviceNodeChangeTimer();

            BeginUpdate();
            try
            {
                // Set before the lock attempt and never cleared here. The flag stays true even
                // when TryEnter fails and no device is closed.
                isClosedAlldevice = true;

                // TryEnter: if the list is busy, nothing is closed, but the driver installer is
                // still released below. Only the supported list is cleared.
                if (Monitor.TryEnter(deviceList.SyncRoot))
                {
                    try
                    {
                        // Walks backwards so RemoveAt(i) does not shift the items not yet visited.
                        for (int i = deviceList.Count - 1; i >= 0; i--)
                        {
                            IMobileDevice device = deviceList[i];
                            deviceList.RemoveAt(i);

                            if (raiseEvent)
                            {
                                device.DisConnect();

                                OnDeviceRemoved(device);
                            }
                            else
                            {
                                // Unsubscribes before Dispose, so a DisConnected raised while
                                // disposing does not reach mobiledevice_DisConnected and queue
                                // removals or reconnects.
                                device.DisConnected -= new EventHandler(mobiledevice_DisConnected);
                                device.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(deviceList.SyncRoot);
                    }
                }
            }
            finally
            {
                EndUpdate(false);
            }

            DeviceHelper.ReleaseDriverInstaller();
        }

        public static bool IsSupportPlatform(DeviceBaseInfo info)
        {
            // Builds node info from the ID to read its USB class. Besides the platform test, a
            // device in an excluded class is unsupported.
            DeviceNodeInfo devNode = new DeviceNodeInfo(info.Id);

            return info.OSPlatform != MobilePlatformID.None &&
                (info.OSPlatform & platformFilter) == info.OSPlatform &&
                (!IsExcludeUSBDevice(devNode));
        }

        public static bool IsSupportPlatform(MobilePlatformID platform)
        {
            // Subset test on flags. With filter Android|iOS, Android gives Android & filter ==
            // Android, so true. BlackBerry gives 0, which is not BlackBerry, so false. None is
            // always rejected.
            return ((platform != MobilePlatformID.None) && ((platform & platformFilter) == platform));
        }

        /// <summary>
        /// On success, the caller's info is replaced by a copy whose platform is Android. All other
        /// fields are carried over.
        /// </summary>
        public static bool CheckIsAndroidPlatform(ref DeviceBaseInfo info)
        {

            if (info.USBInfo != null)
            {
                // Two conditions: the VID must be a defined AndroidVenderIds value, and an ADB
                // device node must be found for the USB info.
                if (Enum.IsDefined(typeof(DeviceHelper.AndroidVenderIds), info.USBInfo.VID) == true)
                {
                    if (DeviceHelper.FindADBDeviceNode(info.USBInfo) != null)
                    {
                        info = new DeviceBaseInfo(info.USBInfo, info.Alias, info.Manufacturer, info.Brand, info.Model, MobilePlatformID.Android, info.SmallIcon, info.LargeIcon, info.IsUnknown);

                        return true;
                    }
                }
            }
            return false;
        }
        public static bool CheckIsWindowsPhonePlatform(ref DeviceBaseInfo info)
        {

            if (info.USBInfo != null)
            {
                // Same pattern as the Android check: the VID must be a defined
                // WindowsPhoneVenderIds value and a phone device node must exist.
                if (Enum.IsDefined(typeof(DeviceHelper.WindowsPhoneVenderIds), info.USBInfo.VID) == true)
                {
                    if (DeviceHelper.FindWinPhoneDeviceNode(info.USBInfo) != null)
                    {
                        info = new DeviceBaseInfo(info.USBInfo, info.Alias, info.Manufacturer, info.Brand, info.Model, MobilePlatformID.WindowsPhone, info.SmallIcon, info.LargeIcon, info.IsUnknown);
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool CheckIsBleckBerryPlatform(ref DeviceBaseInfo info)
        {

            // Matches on vendor ID alone, with no node lookup. Any device with this VID is taken
            // as BlackBerry.
            if (info.USBInfo.VID == (int)DeviceHelper.BlackBerryVender.Ven_0FCA)
            {

                info = new DeviceBaseInfo(info.USBInfo, info.Alias, info.Manufacturer, info.Brand, info.Model,
                    MobilePlatformID.BlackBerry, info.SmallIcon, info.LargeIcon, info.IsUnknown);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Admits an unrecognized device as a mobile device only while ShowUnknownDevice is on. A
        /// zero VID or PID always fails.
        /// </summary>
        public static bool CheckIsMobileDevice(DeviceNodeInfo usbInfo)
        {
            if (usbInfo.PID == 0 || usbInfo.VID == 0)
                return false;

            if (showUnknownDevice == false)
                return false;
            // Only these class codes qualify, and only when the node has the UniversalDriver
            // capability bit. Any other class returns false.
            switch (usbInfo.ClassId)
            {
                case 0:
                case 2:
                case 8:
                case 10:
                case 255:
                    return ((usbInfo.Capacility & DeviceManagement.DeviceCapacility.UniversalDriver) == DeviceManagement.DeviceCapacility.UniversalDriver);

            }
            return false;

        }

        /// <summary>
        /// A zero VID or PID is never excluded. Otherwise, the listed class codes are dropped
        /// before any platform lookup happens.
        /// </summary>
        public static bool IsExcludeUSBDevice(IDeviceNodeInfo usbInfo)
        {
            if (usbInfo.PID == 0 || usbInfo.VID == 0)
                return false;

            switch (usbInfo.ClassId)
            {
                case 1:
                case 3:
                case 7:
                case 9:
                case 14:
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Matches the WaitCallback signature, so it can be queued directly. A null state is
        /// ignored.
        /// </summary>
        public static void AddUSBDeviceInfo(object userState)
        {
            DeviceBaseInfo info = (DeviceBaseInfo)userState;
            if (info != null)
                AddUSBDevice(info);
        }

        /// <summary>
        /// State-object variant: removes every supported device whose ID matches ignoring case,
        /// except those still installing a driver. It does not check blocking or updating, and does
        /// not touch the unsupported list.
        /// </summary>
        public static void RemoveUSBDevice(object userState)
        {
            string deviceid = (string)userState;
            lock (deviceList.SyncRoot)
            {
                for (int i = deviceList.Count - 1; i >= 0; i--)
                {
                    IMobileDevice device = deviceList[i];
                    if (string.Compare(deviceid, device.DeviceInfo.Id, true) == 0)
                    {
                        if (device.DeviceInfo.DriverInstallState == DeviceDriverInstallState.Installing)
                            continue;

                        deviceList.Remove(device);

                        OnDeviceRemoved(device);
                    }
                }
            }
        }

        /// <summary>
        /// Classifies one bus device. A known platform is added at once. Otherwise the Android,
        /// Windows Phone and BlackBerry checks are tried in order, then an unknown device with a
        /// manufacturer passing CheckIsMobileDevice. Anything left goes to the unsupported list. An
        /// excluded class returns null.
        /// </summary>
        public static IMobileDevice AddUSBDevice(string usbDeviceId, string deviceDesc)
        {
            DeviceNodeInfo devNode = new DeviceNodeInfo(usbDeviceId, deviceDesc);
            IMobileDevice device = null;

            if (IsExcludeUSBDevice(devNode) == false)
            {
                // info is null only for an empty device id, which names no device.
                DeviceBaseInfo info = USBDriverManager.GetDeviceInfo(devNode);
                if (info == null)
                    return null;
                if (info != null && info.OSPlatform != MobilePlatformID.None)
                {
                    device = DeviceManager.AddUSBDevice(info);
                }
                else if (CheckIsAndroidPlatform(ref info))
                {
                    device = DeviceManager.AddUSBDevice(info);
                }
                else if (CheckIsWindowsPhonePlatform(ref info))
                {
                    device = DeviceManager.AddUSBDevice(info);
                }
                else if (CheckIsBleckBerryPlatform(ref info))
                {
                    device = DeviceManager.AddUSBDevice(info);
                }
                else if (info != null && info.OSPlatform == MobilePlatformID.None && !string.IsNullOrEmpty(info.Manufacturer) && CheckIsMobileDevice(devNode) == true)
                {
                    device = DeviceManager.AddUSBDevice(info);
                }
                else
                {
                    device = DeviceManager.AddUnsupportDevice(info);
                }
            }
            return device;
        }

        /// <summary>
        /// If a device with the same ID already exists but was recorded with no platform, it is
        /// dropped from the list and disposed (without a removal event) and rebuilt with the
        /// platform that is now known.
        /// </summary>
        public static IMobileDevice AddUSBDevice(DeviceBaseInfo info)
        {
            // Does not lock. Callers here (scan, arrival) already hold deviceList.SyncRoot.
            IMobileDevice device = Devices.Find(info.Id);
            if (device != null)
            {
                if (info.OSPlatform != MobilePlatformID.None)
                {
                    if (device.DeviceInfo.OSPlatform == MobilePlatformID.None ||
                        string.Equals(device.DeviceInfo.Id, info.Id, StringComparison.CurrentCultureIgnoreCase) == false)
                    {
                        deviceList.Remove(device);
                        device.DisConnected -= new EventHandler(mobiledevice_DisConnected);
                        device.Dispose();

                        device = null;
                    }
                }
            }

            if (device == null)
            {
                Trace.WriteLine(string.Format("DeviceManager.AddUSBDevice({0}, {1})", info.Id, info.DisplayName));

                if (IsSupportPlatform(info.OSPlatform))
                {
                    device = CreateMobileDevice(info);
                    if (device != null)
                    {
                        IDeviceInfo devInfo = device.DeviceInfo;
                        IDeviceNodeInfo node = devInfo.DeviceNode;
                        // Tracks a device that comes back with a new PID. Example: if the last
                        // removed device had the same VID, PID 0x1000 and PSN "abc", and this one
                        // has PID 0x2000 and PSN "abc", OldPID becomes 0x1000. Nothing is set when
                        // the last removed PID is 0 or the PID is unchanged.
                        if (node.OldPID == 0)
                        {
                            if (node.VID == deviceList.lastremovedvid)
                            {
                                if (deviceList.lastremovedpid != 0)
                                {
                                    if (node.PID != deviceList.lastremovedpid)
                                    {
                                        if (string.Equals(deviceList.lastremovedpsn, devInfo.PSN, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            node.OldPID = deviceList.lastremovedpid;
                                        }
                                    }
                                }
                            }
                        }

                        {
                            // Added and announced before RemoveSame runs, so DeviceInserted
                            // subscribers see the new device while the list may still hold entries
                            // RemoveSame acts on.
                            deviceList.Add(device);

                            OnDeviceInserted(device);

                            deviceList.RemoveSame(device);
                        }
                    }
                }
                else
                {
                    // A platform outside the filter goes to the unsupported list instead of
                    // returning null.
                    return AddUnsupportDevice(info);
                }
            }
            else if (IsSupportPlatform(info.OSPlatform))
            {
                // An existing device that was kept raises DeviceInserted again for the same
                // object.
                OnDeviceInserted(device);
            }
            return device;
        }

        public static IMobileDevice AddUnsupportDevice(DeviceBaseInfo info)
        {
            // Deduplicates by ID within the unsupported list. When CreateMobileDevice returns
            // null, nothing is added and null is returned.
            IMobileDevice device = unsupportDeviceList.Find(info.Id);
            if (device == null)
            {
                device = CreateMobileDevice(info);
                if (device != null)
                {
                    {
                        unsupportDeviceList.Add(device);
                    }
                    OnUnsupportDeviceInserted(device);
                }
            }

            return device;
        }

        /// <summary>
        /// Removes and returns the first matching device, searching the supported list first and
        /// then the unsupported one. Matches that are blocking events, installing a driver or
        /// updating are skipped and stay. Returns null when nothing qualifies.
        /// </summary>
        public static IMobileDevice RemoveUSBDevice(string usbDeviceId)
        {
            lock (deviceList.SyncRoot)
            {
                for (int i = deviceList.Count - 1; i >= 0; i--)
                {
                    IMobileDevice device = deviceList[i];

                    if (string.Compare(usbDeviceId, device.DeviceInfo.Id, true) == 0)
                    {
                        if (device.IsBlockingEvents == true)
                            continue;

                        if (device.DeviceInfo.DriverInstallState == DeviceDriverInstallState.Installing)
                            continue;

                        if (device.Status == DeviceConnectionStatus.Updating)
                            continue;

                        deviceList.Remove(device);

                        OnDeviceRemoved(device);

                        return device;
                    }
                }
            }

            lock (unsupportDeviceList.SyncRoot)
            {
                for (int i = unsupportDeviceList.Count - 1; i >= 0; i--)
                {
                    IMobileDevice device = unsupportDeviceList[i];

                    if (string.Compare(usbDeviceId, device.DeviceInfo.Id, true) == 0)
                    {
                        if (device.IsBlockingEvents == true)
                            continue;

                        if (device.DeviceInfo.DriverInstallState == DeviceDriverInstallState.Installing)
                            continue;

                        if (device.Status == DeviceConnectionStatus.Updating)
                            continue;

                        // Unlike the supported list, no disconnect, eject or dispose happens here.
                        // Only UnsupportDeviceRemoved is raised.
                        unsupportDeviceList.Remove(device);

                        OnUnsupportDeviceRemoved(device);

                        return device;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Android devices get all five hooks. BeginConnected and Changed go to handlers with empty
        /// bodies.
        /// </summary>
        private static IMobileDevice CreateAndroidDevice(DeviceBaseInfo info)
        {
            IMobileDevice device = new AndroidDevice(info);
            device.BeginConnected += new EventHandler(mobiledevice_BeginConnect);
            device.Connected += new EventHandler(mobiledevice_Connected);
            device.DisConnected += new EventHandler(mobiledevice_DisConnected);
            device.DeviceInfo.Loaded += new SyncCompletedHandler(DeviceInfo_Loaded);
            device.DeviceInfo.Changed += new EventHandler(DeviceInfoChanged);
            return device;
        }

        /// <summary>
        /// Only Loaded and Changed are wired, so mobiledevice_Connected and
        /// mobiledevice_DisConnected do not run for these devices. Their removal comes from bus
        /// notices and rescans.
        /// </summary>
        private static IMobileDevice CreateiOSDevice(DeviceBaseInfo info)
        {
            IMobileDevice device = new IOSDevice(info);
            device.DeviceInfo.Loaded += new SyncCompletedHandler(DeviceInfo_Loaded);
            device.DeviceInfo.Changed += new EventHandler(DeviceInfoChanged);

            return device;
        }

        private static IMobileDevice CreateiPodDevice(DeviceBaseInfo info)
        {
            IMobileDevice device = null;

            return device;
        }

        private static IMobileDevice CreateSymbianDevice(DeviceBaseInfo info)
        {
            IMobileDevice device = null;

            return device;
        }

        private static IMobileDevice CreateMobileDevice(DeviceBaseInfo info)
        {
            IMobileDevice device = null;
            try
            {

                // Chooses the device class by platform. Any platform without its own case,
                // including None, Windows Phone and BlackBerry, becomes an UnknownDevice.
                switch (info.OSPlatform)
                {
                    case MobilePlatformID.Android:
                        device = CreateAndroidDevice(info);
                        break;
                    case MobilePlatformID.iOS:
                        // A serial number of 40 or more characters takes the iOS path. Shorter
                        // ones go to CreateiPodDevice. A null serial throws, which is caught below
                        // and yields null.
                        if (info.SerialNumber.Length >= 40)
                        {
                            device = CreateiOSDevice(info);
                        }
                        else
                        {
                            device = CreateiPodDevice(info);
                        }
                        break;
                    case MobilePlatformID.Symbian:
                        device = CreateSymbianDevice(info);
                        break;
                    default:
                        device = new UnknownDevice(info);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any constructor failure is logged and swallowed, so callers must handle a null
                // result.
                ZALRELIN.Common.Loger.Write("CreateMobileDevice Error: ", ex);
            }
            return device;
        }



        /// <summary>
        /// Under the list lock, every device sharing the IMEI is disconnected first. Older Wi-Fi
        /// entries are also removed and announced, while USB entries stay listed. A new Wi-Fi
        /// device is then created and announced only if its platform passes the filter.
        /// </summary>
        public static IMobileDevice AddWiFiDevice(string ipAddress, string manufacturer, string model, string IMEI, MobilePlatformID platform)
        {
            IMobileDevice device = null;
            lock (deviceList.SyncRoot)
            {
                IMobileDevice[] sameDevices = deviceList.FindByIMEI(IMEI);
                if (sameDevices != null)
                {
                    foreach (IMobileDevice d in sameDevices)
                    {
                        if (d.ConnectionMode == DeviceConnectionMode.WiFi)
                        {
                            d.DisConnect();
                            deviceList.Remove(d);

                            OnDeviceRemoved(d);
                        }
                        else
                        {
                            d.DisConnect();
                        }
                    }
                }
                if (device == null)
                {
                    // CreateWiFiDeviceWorker returns null for a platform with no Wi-Fi device.
                    if (IsSupportPlatform(platform))
                    {
                        device = CreateWiFiDeviceWorker(ipAddress, manufacturer, model, IMEI, platform);
                        if (device != null)
                        {
                            deviceList.Add(device);

                            OnDeviceInserted(device);
                        }
                    }
                }
            }

            return device;
        }

        /// <summary>
        /// Only Android yields a device. Symbian and every other platform return null. The Android
        /// device gets Connected, DisConnected and Loaded hooks, but not BeginConnected or Changed.
        /// </summary>
        public static IMobileDevice CreateWiFiDeviceWorker(string ipAddress, string manufacturer, string model, string IMEI, MobilePlatformID platform)
        {
            IMobileDevice device = null;

            switch (platform)
            {

                case MobilePlatformID.Android:
                    {
                        // Drops a leading manufacturer name from the model before lookup. For
                        // example, manufacturer "Acme" and model "Acme X1" become model "X1".
                        if (model != null && manufacturer != null)
                        {
                            if (model.StartsWith(manufacturer))
                                model = model.Substring(manufacturer.Length).Trim();
                        }

                        // When the model is in the device catalog, the device is built from that
                        // record. Otherwise it is built from the raw strings.
                        DeviceBaseInfo info = USBDriverManager.FindDeviceInfoByModel(manufacturer, model);
                        if (info != null)
                            device = new AndroidDevice(info, ipAddress, IMEI);
                        else
                            device = new AndroidDevice(ipAddress, manufacturer, model, IMEI, platform);

                        device.Connected += new EventHandler(mobiledevice_Connected);
                        device.DisConnected += new EventHandler(mobiledevice_DisConnected);
                        device.DeviceInfo.Loaded += new SyncCompletedHandler(DeviceInfo_Loaded);
                    }
                    break;
                case MobilePlatformID.Symbian:
                    break;
            }

            return device;
        }

        private static bool IsSameDeviceId(string a, string b)
        {
            return (string.Compare(a, b, true) == 0);
        }

        /// <summary>
        /// Debounce: each call cancels the previous timer and starts a new 2-second one-shot, so a
        /// burst of calls leads to one rescan 2 seconds after the last call.
        /// </summary>
        private static void StartDevicesChange()
        {
            KillDeviceNodeChangeTimer();

            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Interval = 2 * 1000;
            timer.AutoReset = false;

            deviceNodeChangeTimer = timer;
            timer.Start();
        }

        private static void KillDeviceNodeChangeTimer()
        {
            // Copies to a local and clears the field before Close, so the field never holds a
            // closed timer.
            System.Timers.Timer timer = deviceNodeChangeTimer;
            if (timer != null)
            {
                deviceNodeChangeTimer = null;
                timer.Close();
            }
        }
        private static void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            deviceNodeChangeTimer = null;

            System.Timers.Timer timer = (System.Timers.Timer)sender;
            timer.Close();

            // While any BeginUpdate is open, the rescan is dropped, not deferred. EndUpdate(true)
            // is how a caller asks for it afterwards.
            if (lockcount == 0)
                ScanDevices(true);
        }

        /// <summary>
        /// Each notice is handled 300 ms later on a one-shot timer.
        /// </summary>
        public static void OnDeviceArrival(string deviceid, string devicePath, int vid, int pid, string sn,bool arrival)
        {
            USBArrivalDeviceInfo userstate = new USBArrivalDeviceInfo()
            {
                deviceid = deviceid,
                devicePath = devicePath,
                vid = vid,
                pid = pid,
                sn = sn,
                arrival = arrival
            };

            // Assigning the method group to a TimerCallback binds the OnDeviceArrival(object)
            // overload, not this public one.
            if (onarrivalTimercallback == null)
                onarrivalTimercallback = OnDeviceArrival;

            StartTimer(onarrivalTimercallback, userstate, 300);
        }
        /// <summary>
        /// Arrivals are replayed 1000 ms later and removals right away, both through the same
        /// one-shot timer path.
        /// </summary>
        private static void OnDeviceArrivalDelayed(string deviceid, string devicePath, int vid, int pid, string sn, bool arrival)
        {
            USBArrivalDeviceInfo userstate = new USBArrivalDeviceInfo() { deviceid = deviceid, devicePath=devicePath,vid=vid,pid=pid,sn=sn, arrival = arrival };

            int delaytime = 0;
            if (arrival)
                delaytime += 1000;
            StartTimer(OnDeviceArrival, userstate, delaytime);
        }
        /// <summary>
        /// Runs callback once after dueTime ms. The timer is held in pendingTimers until it fires,
        /// for a timer that nothing references can be collected before it does.
        /// </summary>
        private static void StartTimer(TimerCallback callback, object state, int dueTime)
        {
            // The callback locks pendingTimers before touching timer, so even with dueTime 0 it
            // waits until the constructor has returned, timer is assigned and the timer has been
            // added.
            lock (pendingTimers)
            {
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(userState =>
                {
                    lock (pendingTimers)
                        pendingTimers.Remove(timer);
                    // The timer is disposed before callback runs, so an exception thrown by
                    // callback still leaves no timer behind.
                    timer.Dispose();
                    callback(userState);
                }, state, dueTime, Timeout.Infinite);
                pendingTimers.Add(timer);
            }
        }

        /// <summary>
        /// Replays a queued notice under the list lock. An arrival is added only if its ID is not
        /// already in the supported list. A removal uses the string overload of RemoveUSBDevice, so
        /// blocked, installing and updating devices survive it.
        /// </summary>
        private static void OnDeviceArrival(object userState)
        {
            USBArrivalDeviceInfo arrivaldeviceinfo = (USBArrivalDeviceInfo)userState;

            lock (deviceList.SyncRoot)
            {
                string deviceid = arrivaldeviceinfo.deviceid;
                if (arrivaldeviceinfo.arrival == true)
                {
                    bool contains = deviceList.Contains(deviceid);

                    if (contains == false)
                    {
                        Trace.WriteLine(string.Format("DeviceManager.OnDeviceArrival({0})", deviceid));

                        string deviceDesc = DeviceHelper.GetDeviceBusReportDesc(deviceid);

                        AddUSBDevice(deviceid, deviceDesc);
                    }
                }
                else
                {
                    Trace.WriteLine(string.Format("DeviceManager.OnDeviceRemove({0})", deviceid));

                    RemoveUSBDevice(deviceid);
                }
            }


        }

        /// <summary>
        /// Counts by platform filter only. Unlike IsSupportPlatform(DeviceBaseInfo), the USB class
        /// exclusion is not checked.
        /// </summary>
        public static int SupportedDeviceCount
        {
            get
            {
                int deviceTypeCount = 0;
                foreach (IMobileDevice device in Devices)
                {
                    if (IsSupportPlatform(device.DeviceInfo.OSPlatform))
                    {
                        deviceTypeCount++;
                    }
                }

                return deviceTypeCount;
            }
        }
        /// <summary>
        /// Ignores the platform filter and counts Android devices whose IsOnline is true.
        /// </summary>
        public static int OnlineAndroidDeviceCount
        {
            get
            {
                int deviceTypeCount = 0;
                foreach (IMobileDevice device in Devices)
                {
                    if (device.DeviceInfo.OSPlatform == MobilePlatformID.Android)
                    {
                        if (device.IsOnline)
                        {
                            deviceTypeCount++;
                        }
                    }
                }

                return deviceTypeCount;
            }
        }

        private static void OnDeviceInserted(IMobileDevice device)
        {
            // Copies the delegate so a subscriber leaving between the check and the call cannot
            // null it. Handlers run on whatever thread-pool or timer thread made the change.
            DeviceListChangedEventHandler handler = DeviceInserted;
            if (handler != null)
                handler(device);
        }

        public static event DeviceListChangedEventHandler DeviceInserted;

        /// <summary>
        /// Order matters: the device is disconnected before subscribers hear of it, and ejected and
        /// disposed only after they return. Handlers must not keep using it afterwards.
        /// </summary>
        private static void OnDeviceRemoved(IMobileDevice device)
        {
            device.DisConnect();

            DeviceListChangedEventHandler handler = DeviceRemoved;
            if (handler != null)
                handler(device);

            device.Eject();

            if (device is IDisposable)
                ((IDisposable)device).Dispose();
        }

        public static event DeviceListChangedEventHandler DeviceRemoved;

        private static void OnUnsupportDeviceInserted(IMobileDevice device)
        {
            DeviceListChangedEventHandler handler = UnsupportDeviceInserted;
            if (handler != null)
                handler(device);
        }

        public static event DeviceListChangedEventHandler UnsupportDeviceInserted;

        /// <summary>
        /// Only raises the event. Unsupported devices are neither disconnected nor disposed here.
        /// </summary>
        private static void OnUnsupportDeviceRemoved(IMobileDevice device)
        {

            DeviceListChangedEventHandler handler = UnsupportDeviceRemoved;
            if (handler != null)
                handler(device);
        }

        public static event DeviceListChangedEventHandler UnsupportDeviceRemoved;

        private static void mobiledevice_BeginConnect(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// When a device connects, every device FindByIMEI returns for its IMEI is disconnected.
        /// Those devices stay in the list.
        /// </summary>
        private static void mobiledevice_Connected(object sender, EventArgs e)
        {
            
            IMobileDevice device = sender as IMobileDevice;
            IDeviceInfo info = device.DeviceInfo;
            IMobileDevice[] sameDevices = Devices.FindByIMEI(info.IMEI, device);
            if (sameDevices != null)
            {
                foreach (IMobileDevice dev in sameDevices)
                {
                    dev.DisConnect();
                }
            }
        }
        /// <summary>
        /// Decides whether a disconnected device is gone or only dropped its link. Wi-Fi devices
        /// are always removed. A USB device is removed when its node has no driver, or when it is
        /// started but offline. Removals are queued, so OnDeviceRemoved's DisConnect and Dispose
        /// run after this handler returns.
        /// </summary>
        private static void mobiledevice_DisConnected(object sender, EventArgs e)
        {
            IMobileDevice device = sender as IMobileDevice;

            IDeviceInfo info = device.DeviceInfo;
            Common.Utils.RemoveFirstConnectRecord(info.Id);
            if (device.ConnectionMode == DeviceConnectionMode.USB)
            {
                IDeviceNodeInfo node = info.DeviceNode;


                // Asks for a driver rescan of the node without installing, before its status is
                // read.
                DeviceHelper.RescanDriversNoInstall(info.Id);

                int tcount = Environment.TickCount;

                DeviceNodeStatus status = node.Status;


                // Only an error-caused disconnect waits for the driver to go. It polls for up to
                // 1000 ms, and for Android, an ADB device list without this PSN counts as no
                // driver.
                if (status != DeviceNodeStatus.DeviceNoDriver && e is System.IO.ErrorEventArgs)
                {
                    tcount = Environment.TickCount;
                    while (Environment.TickCount - tcount < 1000 && status != DeviceNodeStatus.DeviceNoDriver)
                    {
                        status = info.DeviceNode.Status;

                        if (info.OSPlatform == MobilePlatformID.Android)
                        {
                            if (AdbHelper.IsDeviceExists(info.PSN) == false)
                            {
                                status = DeviceNodeStatus.DeviceNoDriver;
                            }
                        }
                    }
                }

                if (status == DeviceNodeStatus.DeviceNoDriver)
                {
                    if (!device.IsBlockingEvents)
                    {
                        ThreadPool.QueueUserWorkItem(DoRemoveDevice, device);
                    }
                }
                else
                {
                    if (status == DeviceNodeStatus.DeviceStarted)
                    {
                        if (!device.IsBlockingEvents)
                        {
                            if (device.IsOnline == false)
                            {
                                ThreadPool.QueueUserWorkItem(DoRemoveDevice, device);
                            }
                        }
                        // After an error, a reconnect is tried 2 seconds later, even when removal
                        // was just queued.
                        if (e is System.IO.ErrorEventArgs)
                        {
                            StartTimer(OnDeviceDisConnectedReConnect, device, 2 * 1000);
                        }
                    }
                }

            }
            else
            {
                ThreadPool.QueueUserWorkItem(DoRemoveDevice, device);
            }
        }

        /// <summary>
        /// Removes only if the device is still in the supported list, so a second queued removal,
        /// or one after eject or close, does nothing.
        /// </summary>
        private static void DoRemoveDevice(object userState)
        {
            IMobileDevice device = (IMobileDevice)userState;

            lock (deviceList.SyncRoot)
            {
                if (deviceList.Contains(device))
                {
                    deviceList.Remove(device);
                    OnDeviceRemoved(device);
                }
            }
        }

        private static void OnDeviceDisConnectedReConnect(object deviceobj)
        {
            IMobileDevice device = (IMobileDevice)deviceobj;
            device.Connect();
        }

        private static void DeviceInfo_Loaded(object sender, SyncCompletedEventArgs e)
        {
            // Only the NewDevice result matters. The info comes from the sender, or else from the
            // device passed as UserState.
            if (e.Result == SyncResult.NewDevice)
            {
                IDeviceInfo info = sender as IDeviceInfo;
                if (info == null)
                {
                    IMobileDevice device = e.UserState as IMobileDevice;
                    if (device != null)
                    {
                        info = device.DeviceInfo;
                    }
                }
                if (info != null)
                {
                    lock (deviceList.SyncRoot)
                    {
                        // Under the list lock, non-USB devices with the same IMEI but different
                        // info are disconnected, removed and announced. USB entries are kept.
                        IMobileDevice[] sameDevices = Devices.FindByIMEI(info.IMEI);
                        if (sameDevices != null)
                        {
                            foreach (IMobileDevice d in sameDevices)
                            {
                                if (d.ConnectionMode != DeviceConnectionMode.USB)
                                {
                                    if (info != d.DeviceInfo)
                                    {
                                        d.DisConnect();
                                        deviceList.Remove(d);

                                        OnDeviceRemoved(d);
                                    }
                                }
                            }
                        }
                    }


                    // A missing large icon is filled from the catalog record for the same
                    // manufacturer and model. The info is then uploaded whether or not a record
                    // was found.
                    if (string.IsNullOrEmpty(info.LargeIcon))
                    {
                        DeviceBaseInfo deviceinfo = USBDriverManager.FindDeviceInfoByModel(info.Manufacturer, info.Model);
                        if (deviceinfo != null)
                            info.LoadBaseInfo(deviceinfo);
                    }
                    USBDriverManager.UploadNewDeviceInfo(info);


                }
            }
        }

        private static void DeviceInfoChanged(object sender, EventArgs e)
        {
        }

        public static bool IsLocking
        {
            get { return lockcount > 0; }
        }

        public static DeviceList Devices
        {
            // Returns the internal list itself, not a copy. Its SyncRoot is the lock every method
            // here uses.
            get { return deviceList; }
        }

        public static IMobileDevice[] SupportedDevices
        {
            // Returns a new array snapshot of the devices whose platform passes the filter. Later
            // list changes do not affect it.
            get
            {
                List<IMobileDevice> supportedDevices = new List<IMobileDevice>();
                foreach (IMobileDevice device in Devices)
                {
                    if (IsSupportPlatform(device.DeviceInfo.OSPlatform))
                    {
                        supportedDevices.Add(device);
                    }
                }

                return supportedDevices.ToArray();
            }
        }

        public static bool IsClosedAlldevice
        {
            get { return isClosedAlldevice; }
        }

        public static bool ShowUnknownDevice
        {
            get { return showUnknownDevice; }
            // A change starts a full rescan, with offline removal, once the first scan has
            // finished. Before that, the first scan simply uses the new value.
            set
            {
                if (value != showUnknownDevice)
                {
                    showUnknownDevice = value;

                    if (loaded)
                        ScanDevices(true);
                }
            }
        }

        public static MobilePlatformID PlatformFilter
        {
            get { return platformFilter; }
            // As with ShowUnknownDevice, a changed filter triggers a rescan only after the first
            // scan has set loaded.
            set
            {
                if (value != platformFilter)
                {
                    platformFilter = value;

                    if (loaded)
                        ScanDevices(true);
                }
            }
        }
    }
}

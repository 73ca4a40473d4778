/*
 * Keeps one process-wide list of connected devices and updates it from window device-change
 * messages, scan and refresh tasks, and events raised by each device. A device-list change starts
 * a scan. The scan's completion handler passes each reported identifier to OnDeviceArrived and
 * disconnects USB devices the scan no longer lists. A refresh task reconciles non-USB devices the
 * same way. Disconnected devices move from devices to removedDevices, and a repeating timer
 * disposes them and reports them as removed once they are at least five seconds old. A suspend
 * counter holds that timer back during a reconciliation pass, and the lock shared by all these
 * paths is each DeviceCollection's SyncRoot.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

#endregion

namespace A
{
    /// <summary>
    /// Handles the devices insertion.
    /// </summary>
    public static partial class DeviceManager
    {
        /// <summary>
        /// 537 is 0x219, the Win32 WM_DEVICECHANGE message number.
        /// </summary>
        public const int WmDeviceChange = 537;

        /// <summary>
        /// Currently connected devices. Its SyncRoot is the lock held by refresh, scan completion
        /// and arrival handling for their whole pass.
        /// </summary>
        private static DeviceCollection devices = new DeviceCollection();
        /// <summary>
        /// Devices that reported a disconnect wait here until PurgeRemovedDevices disposes them at
        /// five seconds old. If OnDeviceArrived matches them again first, it moves them back to
        /// devices.
        /// </summary>
        private static DeviceCollection removedDevices = new DeviceCollection();
        /// <summary>
        /// Descriptors that RegisterDevice could not turn into a device object. Before each add,
        /// AddUnsupportedDevice checks bn on the descriptor's WC value.
        /// </summary>
        private static MHE unsupportedDevices = new MHE();
        /// <summary>
        /// Looked up by device identifier in OnDeviceArrived and OnDeviceDeparted.
        /// </summary>
        private static NHE deviceCache = new NHE();
        /// <summary>
        /// Repeating timer that drives PurgeRemovedDevices. It is null whenever no purge is
        /// scheduled.
        /// </summary>
        private static System.Timers.Timer removalTimer;
        private static bool isWorking;
        /// <summary>
        /// Nesting depth of SuspendRemovalTimer calls. While it is above zero, a disconnect only
        /// increments pendingRemovalCount instead of starting the timer.
        /// </summary>
        private static int suspendCount;
        /// <summary>
        /// Counts disconnects deferred while suspended. PurgeRemovedDevices resets it to the number
        /// of entries left in removedDevices.
        /// </summary>
        private static int pendingRemovalCount;
        /// <summary>
        /// Set by Stop. The reconciliation loops check it to leave early, and the connect event
        /// raisers check it to stay silent.
        /// </summary>
        private static bool isStopping;
        /// <summary>
        /// Delegates created on first use and reused for every later task or registration.
        /// </summary>
        private static DLK refreshTaskHandler;
        private static BKK scanCompletedCallback;
        private static NCE.LCE deviceMessageHandler;
        private static UKK<UFE, string, string> connectTaskHandler;

        static DeviceManager()
        {
            // OHE.I runs before any other member is used. Process exit is hooked so that Stop runs
            // when the process ends.
            OHE.I();
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            // The count is read first because Stop empties devices. When it was nonzero, the
            // thread sleeps one second after Stop returns.
            int totalCount = devices.Count;
            Stop(false);
            if (totalCount > 0)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Occurs after a device node is created.
        /// </summary>
        public static event JHE DeviceConnected;

        /// <summary>
        /// Raised when a device leaves devices, either after its own disconnect signal or during
        /// Stop(true). Unlike DeviceConnected, it is not suppressed while stopping.
        /// </summary>
        public static event JHE DeviceDisconnected;

        /// <summary>
        /// Occurs after a device node is removed.
        /// </summary>
        public static event JHE DeviceRemoved;

        /// <summary>
        /// Raised after a descriptor is added to unsupportedDevices, except while stopping.
        /// </summary>
        public static event KHE UnsupportedDeviceConnected;

        /// <summary>
        /// Raised when a departed identifier is found in unsupportedDevices and removed.
        /// </summary>
        public static event KHE UnsupportedDeviceRemoved;

        /// <summary>
        /// Gets a bool value indicating whether this instance is in working.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is in working; otherwise, <c>false</c>.
        /// </value>
        public static bool IsWorking
        {
            get
            {
                return isWorking;
            }
        }

        public static bool IsStopping
        {
            get
            {
                return isStopping;
            }
        }

        /// <summary>
        /// Returns the live collection, not a copy. Enumerate it under SyncRoot or work on ToArray.
        /// </summary>
        public static DeviceCollection Devices
        {
            get
            {
                return devices;
            }
        }

        public static MHE UnsupportedDevices
        {
            get
            {
                return unsupportedDevices;
            }
        }

        /// <summary>
        /// Order matters. The stopping flag is set first so running loops and connect events stop.
        /// NCE.I, the purge timer stop and XDE.I follow. After that, every removed and every
        /// connected device is disposed, and DeviceRemoved is raised for each.
        /// </summary>
        public static void Stop(bool notify)
        {
            isStopping = true;
            NCE.I();
            StopRemovalTimer();
            XDE.I();
            // Copied before any removal so the loop below can remove from devices while walking
            // the copy.
            RYD[] array = devices.ToArray();
            // Entries at least five seconds old are disposed and reported here, so the loop below
            // handles only the younger ones.
            PurgeRemovedDevices();
            // Removed entries younger than five seconds are disposed and reported here, as the
            // purge does for older ones.
            foreach (RYD removed in removedDevices.ToArray())
            {
                ((IDisposable)removed).Dispose();
                RaiseDeviceRemoved(removed);
            }
            removedDevices.Clear();
            // Walks the copy from last to first. With notify false, as on process exit,
            // DeviceDisconnected is skipped, but DeviceRemoved still follows each disposal.
            for (int index = (int)FIE.I(array) - 1; index >= 0; index--)
            {
                RYD device = array[index];
                devices.Remove(device);
                if (notify)
                {
                    RaiseDeviceDisconnected(device);
                }
                ((IDisposable)device).Dispose();
                RaiseDeviceRemoved(device);
            }
        }

        /// <summary>
        /// Delegate.Combine invokes in the order combined, so OnScanCompleted runs before the
        /// caller's callback. A null callback leaves OnScanCompleted alone. The scan is handed to
        /// SHE.ay.BB and returned; the ScanDevices overload then calls FB on it.
        /// </summary>
        internal static RLK StartScan(bool isSync, BKK callback, object state)
        {
            if (scanCompletedCallback == null)
            {
                scanCompletedCallback = new BKK(OnScanCompleted);
            }
            Delegate combined = Delegate.Combine(scanCompletedCallback, callback);
            SHE scan = new SHE(isSync, (BKK)combined, state);
            SHE.ay.BB((SMK)scan);
            return scan;
        }

        /// <summary>
        /// Wraps RefreshDevicesTask in an RLK built with an empty string and no argument, calls FB
        /// on it, and returns it so the caller can follow completion through the callback.
        /// </summary>
        public static MMK RefreshDevices(BKK callback, object state)
        {
            if (refreshTaskHandler == null)
            {
                refreshTaskHandler = new DLK(RefreshDevicesTask);
            }
            RLK task = RLK.UF(string.Empty, refreshTaskHandler, null, callback, state);
            task.FB();
            return task;
        }

        /// <summary>
        /// Equivalent to StartScan followed by FB on the returned task.
        /// </summary>
        public static MMK ScanDevices(bool isSync, BKK callback, object state)
        {
            RLK task = StartScan(isSync, callback, state);
            task.FB();
            return task;
        }

        /// <summary>
        /// Uses isSync false.
        /// </summary>
        public static MMK ScanDevices(BKK callback, object state)
        {
            return ScanDevices(false, callback, state);
        }

        /// <summary>
        /// Reconciles non-USB devices against the descriptors from OHE.I. Each descriptor that
        /// passes OHE.I(current.Z) is matched to an existing device, or a new device is created and
        /// added. Every non-USB device left unmatched is then disconnected. Returns false if Stop
        /// begins midway, otherwise true.
        /// </summary>
        private static bool RefreshDevicesTask(RLK task, object state)
        {
            List<NYD> descriptors = OHE.I((WMK)task);
            // Holding the lock for the whole pass keeps arrivals and scans from changing the list
            // between matching and pruning.
            lock (devices.SyncRoot)
            {
                // Only the keys are used, as the set of devices matched or created in this pass
                // that must be kept.
                Dictionary<RYD, NYD> dictionary = new Dictionary<RYD, NYD>();
                foreach (NYD current in descriptors)
                {
                    if (isStopping)
                    {
                        return false;
                    }
                    if (OHE.I(current.Z))
                    {
                        RYD existing = devices.Find(current);
                        if (existing != null)
                        {
                            dictionary.Add(existing, current);
                        }
                        else
                        {
                            RYD created = current.CB();
                            AddDevice(created);
                            dictionary.Add(created, current);
                        }
                    }
                }
                // While suspended, any OnDeviceDisconnected that runs during this loop only
                // increments pendingRemovalCount. The finally resumes the counter and, if
                // disconnects are pending, starts the purge timer once.
                SuspendRemovalTimer();
                try
                {
                    // Walks backwards so that a disconnect which removes an entry does not shift
                    // the indexes still to be visited.
                    for (int index = devices.Count - 1; index >= 0; index--)
                    {
                        // Returning inside the try still runs the finally, so the suspend counter
                        // stays balanced.
                        if (isStopping)
                        {
                            return false;
                        }
                        RYD device = devices[index];
                        if (device.GD != YYD.Usb && !dictionary.ContainsKey(device))
                        {
                            DisconnectDevice(device);
                        }
                    }
                }
                finally
                {
                    ResumeRemovalTimer();
                }
            }
            return true;
        }

        /// <summary>
        /// Runs first in each scan's combined callback. Every identifier the scan reported is
        /// passed to OnDeviceArrived. USB devices absent from that list are disconnected, as are
        /// iPod devices for which OHE.AB holds. The scan's GB result is then stored as IsWorking. A
        /// null identifier list skips the reconciliation but still updates IsWorking.
        /// </summary>
        private static void OnScanCompleted(object state, CKK result)
        {
            if (isStopping)
                return;
            SHE scan = NIE.I(((ONK)result).FB);
            lock (devices.SyncRoot)
            {
                // The snapshot is taken before the arrivals, so devices added in this pass are not
                // checked for removal.
                RYD[] array = devices.ToArray();
                List<string> changedDevices = scan.UF;
                if (changedDevices != null)
                {
                    foreach (string current in changedDevices)
                    {
                        if (isStopping)
                            return;
                        // OnDeviceArrived takes the same lock again, which Monitor allows because
                        // its locks are reentrant on the owning thread.
                        OnDeviceArrived(current);
                    }

                    SuspendRemovalTimer();
                    try
                    {
                        for (int index = (int)FIE.I(array) - 1; index >= 0; index--)
                        {
                            if (isStopping)
                                return;
                            RYD device = array[index];
                            // List.Contains compares case-sensitively. The DeviceCollection
                            // lookups by identifier ignore case.
                            if (device.GD == YYD.Usb && !changedDevices.Contains(device.ZD.WC))
                            {
                                DisconnectDevice(device);
                                continue;
                            }
                            // The iPod check applies to any connection kind, not just USB.
                            if (device.ZD.DR == UFE.IPod)
                            {
                                DGE dGE = ZHE.I(device.ZD);
                                if (OHE.AB(dGE.XU))
                                {
                                    DisconnectDevice(device);
                                }
                            }
                        }
                    }
                    finally
                    {
                        ResumeRemovalTimer();
                    }
                }
            }
            // Not reached when Stop interrupted the pass, so IsWorking keeps its earlier value.
            isWorking = ((ONK)result).GB;
        }

        public static bool RegisterDeviceNotification(HandleRef handle)
        {
            if (deviceMessageHandler == null)
            {
                deviceMessageHandler = new NCE.LCE(I);
            }
            return NCE.I(handle, deviceMessageHandler, OnDeviceListChanged);
        }

        /// <summary>
        /// Forwards the message and both parameters unchanged to NCE.I.
        /// </summary>
        public static void ProcessWindowMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            NCE.I(message, wParam, lParam);
        }

        /// <summary>
        /// Each reported change starts a new scan with isSync false and no extra callback.
        /// </summary>
        private static void OnDeviceListChanged(object sender, EventArgs arg)
        {
            ScanDevices(null, XHE.I);
        }

        /// <summary>
        /// Every call must be paired with ResumeRemovalTimer, as the try/finally blocks here do.
        /// The counter is a plain int with no lock of its own.
        /// </summary>
        private static void SuspendRemovalTimer()
        {
            suspendCount++;
        }

        /// <summary>
        /// When the last suspension ends and disconnects were deferred, one timer start covers all
        /// of them. For example, two nested suspensions with three deferred disconnects start the
        /// timer once, after the second resume.
        /// </summary>
        private static void ResumeRemovalTimer()
        {
            suspendCount--;
            if (suspendCount == 0)
            {
                if (pendingRemovalCount > 0)
                {
                    StartRemovalTimer();
                }
            }
        }

        private static void StartRemovalTimer()
        {
            // Any running timer is replaced, so the first purge comes a full 5000 ms after the
            // latest start. AutoReset keeps it firing until a purge finds nothing left and stops
            // it.
            StopRemovalTimer();
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += OnRemovalTimerElapsed;
            timer.Interval = 5000.0;
            timer.AutoReset = true;
            removalTimer = timer;
            timer.Start();
        }

        private static void StopRemovalTimer()
        {
            System.Timers.Timer timer = removalTimer;
            if (timer != null)
            {
                // The field is cleared before Close so the elapsed handler, which rereads the
                // field, sees null rather than a closed timer.
                removalTimer = null;
                timer.Close();
            }
        }

        /// <summary>
        /// The timer is disabled during the purge so ticks do not overlap. It is re-armed at 3000
        /// ms only if entries remain and the field still holds a timer. For example, an entry 4.9 s
        /// old at a tick stays and is purged on the tick 3 s later.
        /// </summary>
        private static void OnRemovalTimerElapsed(object sender, ElapsedEventArgs arg)
        {
            System.Timers.Timer timer = removalTimer;
            if (timer != null)
                timer.Enabled = false;
            PurgeRemovedDevices();
            timer = removalTimer;
            if (pendingRemovalCount <= 0 || timer == null)
                return;
            timer.Enabled = true;
            timer.Interval = 3000.0;
        }

        /// <summary>
        /// Walks removedDevices backwards under its own lock. An entry whose KIE.I span from now is
        /// at least 5 s is removed, disposed, reported through DeviceRemoved, and logged. A failure
        /// while removing or disposing is logged, and the event is still raised. A span of 4.2 s
        /// leaves the entry for a later tick.
        /// </summary>
        private static void PurgeRemovedDevices()
        {
            lock (removedDevices.SyncRoot)
            {
                for (int itemIndex = removedDevices.Count - 1; itemIndex >= 0; itemIndex--)
                {
                    RYD device = removedDevices[itemIndex];
                    string juid = device.ZD.WC;
                    double dTotalSeconds = KIE.I(DateTime.Now, device.JD).TotalSeconds;
                    if (dTotalSeconds >= 5.0)
                    {
                        try
                        {
                            removedDevices.RemoveAt(itemIndex);
                            ((IDisposable)device).Dispose();
                        }
                        catch (Exception ex)
                        {
                            OUK.I(UHE.I(1), ex);
                        }
                        RaiseDeviceRemoved(device);
                        OUK.I(string.Format(UHE.I(54), juid), NUK.Info);
                    }
                }
                // Resetting here also absorbs any deferred count. Once nothing remains, the timer
                // is stopped and the field set to null.
                pendingRemovalCount = removedDevices.Count;
                if (pendingRemovalCount == 0)
                    StopRemovalTimer();
            }
        }

        /// <summary>
        /// Logs a header and the identifier, then the four string fields IB, JB, PB and KB only
        /// when they are non-empty, then five more fields unconditionally, all at Info level.
        /// </summary>
        private static void LogDeviceInfo(string juid, WFE odev_copy)
        {
            OUK.I(UHE.I(103), NUK.Info);
            OUK.I(string.Format(UHE.I(154), (object)juid), NUK.Info);
            if (!string.IsNullOrEmpty(odev_copy.IB))
            {
                OUK.I(string.Format(UHE.I(169), (object)odev_copy.IB), NUK.Info);
            }
            if (!string.IsNullOrEmpty(odev_copy.JB))
            {
                OUK.I(string.Format(UHE.I(204), (object)odev_copy.JB), NUK.Info);
            }
            if (!string.IsNullOrEmpty(odev_copy.PB))
            {
                OUK.I(string.Format(UHE.I(229), (object)odev_copy.PB), NUK.Info);
            }
            if (!string.IsNullOrEmpty(odev_copy.KB))
            {
                OUK.I(string.Format(UHE.I(264), (object)odev_copy.KB), NUK.Info);
            }
            OUK.I(string.Format(UHE.I(279), (object)odev_copy.WB), NUK.Info);
            OUK.I(string.Format(UHE.I(296), (object)odev_copy.XB), NUK.Info);
            OUK.I(string.Format(UHE.I(313), (object)odev_copy.ZB), NUK.Info);
            OUK.I(string.Format(UHE.I(334), (object)odev_copy.AC), NUK.Info);
            OUK.I(string.Format(UHE.I(361), (object)odev_copy.CC), NUK.Info);
        }

        /// <summary>
        /// Resolves a reported identifier to a device. A connected device matched by node only has
        /// its node touched. A device still in removedDevices is revived. Otherwise a new
        /// descriptor is built from the cached entry and, depending on its kind, is registered or
        /// dropped.
        /// </summary>
        private static void OnDeviceArrived(string DeviceID)
        {
            GFE dev_cache = deviceCache.I(DeviceID);
            LogDeviceInfo(DeviceID, (WFE)dev_cache);
            // When OHE.Z holds for the cached entry, the identifier is only logged, in the else
            // branch.
            if (!OHE.Z((WFE)dev_cache))
            {
                lock (devices.SyncRoot)
                {
                    dev_cache.OC();
                    bool IsCreatedByCache = false;
                    WYD ddev_exist = devices.FindByNode((WFE)dev_cache);
                    DGE dev_node;
                    XYD node;
                    // Already connected: DV with the cache's EB and then DU are called on the node
                    // if IIE.I holds for its WC and the identifier. The node's VC runs when the
                    // device's KD is set. Nothing is added.
                    if (ddev_exist != null)
                    {
                        dev_node = ddev_exist.ZD;
                        if (IIE.I(((TFE)dev_node).WC, DeviceID))
                        {
                            dev_node.DV(dev_cache.EB);
                            dev_node.DU();
                        }
                        node = AIE.I(ddev_exist);
                        if (node != null)
                        {
                            if (((RYD)ddev_exist).KD)
                            {
                                node.VC();
                            }
                        }
                        return;
                    }
                    // A device still waiting for its purge is taken out of removedDevices and
                    // re-added through AddDevice. That resubscribes its handlers and raises
                    // DeviceConnected again.
                    ddev_exist = removedDevices.FindByNode((WFE)dev_cache);
                    if (ddev_exist != null)
                    {
                        removedDevices.Remove(ddev_exist);
                        dev_node = ddev_exist.ZD;
                        if (IIE.I(((TFE)dev_node).WC, DeviceID))
                        {
                            dev_node.DV(dev_cache.EB);
                            dev_node.DU();
                        }
                        node = AIE.I(ddev_exist);
                        if (node != null)
                        {
                            if (((RYD)ddev_exist).KD)
                            {
                                node.VC();
                            }
                        }
                        AddDevice((RYD)ddev_exist);
                        return;
                    }
                    // When deviceCache.bq yields a different entry, its EB is copied into the
                    // cached entry with PC, and the new descriptor is marked IsUnknown.
                    GFE dev_clone = deviceCache.bq(dev_cache);
                    if (dev_clone != null && dev_clone != dev_cache)
                    {
                        dev_cache.PC(dev_clone.EB);
                        IsCreatedByCache = true;
                    }
                    EGE devinfo_new = KYD.I(dev_cache);
                    if (IsCreatedByCache)
                    {
                        ((FFE)devinfo_new).IsUnknown = true;
                    }
                    OHE.I(devinfo_new, dev_cache);
                    // Each of the three fields is logged only when IIE.I holds for the
                    // descriptor's value against the cached one.
                    if (IIE.I(((FFE)devinfo_new).LU, dev_cache.IB))
                    {
                        OUK.I(string.Format(UHE.I(169), (object)((FFE)devinfo_new).LU), NUK.Info);
                    }
                    if (IIE.I(((FFE)devinfo_new).MU, dev_cache.JB))
                    {
                        OUK.I(string.Format(UHE.I(388), (object)((FFE)devinfo_new).MU), NUK.Info);
                    }
                    if (IIE.I(((FFE)devinfo_new).IU, dev_cache.PB))
                    {
                        OUK.I(string.Format(UHE.I(229), (object)((FFE)devinfo_new).IU), NUK.Info);
                    }
                    OUK.I(string.Format(UHE.I(409), JIE.I(0)), NUK.Info);
                    // An Android descriptor for which OHE.I(WB, XB) holds is set to Unknown and
                    // dropped without being registered or recorded as unsupported.
                    if (((FFE)devinfo_new).DR == UFE.Android)
                    {
                        if (OHE.I(dev_cache.WB, dev_cache.XB))
                        {
                            ((FFE)devinfo_new).DR = UFE.Unknown;
                            return;
                        }
                    }
                    // Likewise, when OHE.Z(WB, XB) holds, a descriptor of any kind is set to
                    // Unknown and dropped.
                    if (((FFE)devinfo_new).DR == UFE.Android && OHE.I(dev_cache.WB, dev_cache.XB) || OHE.Z(dev_cache.WB, dev_cache.XB))
                    {
                        ((FFE)devinfo_new).DR = UFE.Unknown;
                        return;
                    }
                    // A descriptor of a known kind is registered. An Unknown one is registered
                    // when OHE.Z, OHE.AB or OHE.BB holds for it, or, if its LU is non-empty, when
                    // OHE.I holds for the cached entry. Anything else is dropped without being
                    // added to unsupportedDevices.
                    if (devinfo_new != null && ((FFE)devinfo_new).DR != UFE.Unknown)
                    {
                        RegisterDevice(devinfo_new);
                    }
                    else if (OHE.Z(devinfo_new))
                    {
                        RegisterDevice(devinfo_new);
                    }
                    else if (OHE.AB(devinfo_new))
                    {
                        RegisterDevice(devinfo_new);
                    }
                    else if (OHE.BB(devinfo_new))
                    {
                        RegisterDevice(devinfo_new);
                    }
                    else if (devinfo_new != null && ((FFE)devinfo_new).DR == UFE.Unknown && !string.IsNullOrEmpty(((FFE)devinfo_new).LU))
                    {
                        if (OHE.I((WFE)dev_cache))
                        {
                            RegisterDevice(devinfo_new);
                        }
                    }
                }
            }
            else
            {
                OUK.I(string.Format(UHE.I(422), JIE.I(0)), NUK.Info);
            }
        }

        /// <summary>
        /// Logs the departure, then acts only for a cached entry whose HC flag is clear. The device
        /// matched by node is disconnected, or, when none matches, the identifier is removed from
        /// unsupportedDevices.
        /// </summary>
        private static void OnDeviceDeparted(string DeviceID)
        {
            OUK.I(string.Format(UHE.I(439), (object)DeviceID), NUK.Info);
            GFE dev_cache = deviceCache.I(DeviceID);
            if (dev_cache != null)
            {
                if (!dev_cache.HC)
                {
                    WYD ddev_exist = devices.FindByNode((WFE)dev_cache);
                    if (ddev_exist != null)
                    {
                        DisconnectDevice((RYD)ddev_exist);
                    }
                    else
                    {
                        RemoveUnsupportedDevice(DeviceID);
                    }
                }
            }
        }

        /// <summary>
        /// The result starts as HIE.I and is replaced by a kind-specific device only if OHE.I
        /// accepts the descriptor. A null result sends the descriptor to unsupportedDevices
        /// instead.
        /// </summary>
        private static void RegisterDevice(EGE eInfo)
        {
            RYD device = HIE.I;
            if (OHE.I(eInfo))
            {
                switch (((FFE)eInfo).DR)
                {
                    case UFE.Android:
                        {
                            device = CreateAndroidDevice(eInfo);
                        }
                        break;
                    case UFE.IOS:
                    case UFE.IPod:
                        {
                            // iOS and iPod kinds are decided again from the length of GU. A length
                            // of 40 or more gives IOS, exactly 16 gives IPod, and any other length
                            // takes the kind OHE.I derives from XU.XB. For example, a 40-character
                            // GU becomes IOS even when reported as IPod.
                            if (((FFE)eInfo).GU.Length >= 40)
                            {
                                ((FFE)eInfo).DR = UFE.IOS;
                            }
                            else if (((FFE)eInfo).GU.Length == 16)
                            {
                                ((FFE)eInfo).DR = UFE.IPod;
                            }
                            else
                            {
                                ((FFE)eInfo).DR = OHE.I(eInfo.XU.XB);
                            }
                            // Checked again because the kind may have changed above. A kind other
                            // than IOS or IPod here leaves the device at HIE.I.
                            if (OHE.I(eInfo))
                            {
                                switch (((FFE)eInfo).DR)
                                {
                                    case UFE.IOS:
                                        device = CreateIOSDevice(eInfo);
                                        break;
                                    case UFE.IPod:
                                        device = CreateIPodDevice(eInfo);
                                        break;
                                }
                            }
                        }
                        break;
                    case UFE.Symbian:
                        {
                            device = CreateSymbianDevice(eInfo);
                        }
                        break;
                    case UFE.WindowsPhone:
                        {
                            device = CreateWindowsPhoneDevice(eInfo);
                        }
                        break;
                }
            }
            if (device != null)
            {
                AddDevice(device);
            }
            else
            {
                AddUnsupportedDevice(eInfo);
            }
        }

        private static RYD CreateAndroidDevice(EGE info)
        {
            QE adbDevice = new QE(info);
            return adbDevice;
        }

        private static RYD CreateIOSDevice(EGE info)
        {
            WYE iosDevice = new WYE(info);
            return iosDevice;
        }

        /// <summary>
        /// Sets the descriptor's kind to IPod before constructing YYE.
        /// </summary>
        private static RYD CreateIPodDevice(EGE info)
        {
            ((FFE)info).DR = UFE.IPod;
            YYE iPodDevice = new YYE(info);
            return iPodDevice;
        }

        private static RYD CreateSymbianDevice(EGE info)
        {
            IEK symbianDevice = new IEK(info);
            return symbianDevice;
        }

        private static RYD CreateWindowsPhoneDevice(EGE info)
        {
            AEL windowsPhoneDevice = new AEL(info);
            return windowsPhoneDevice;
        }

        /// <summary>
        /// Wraps ConnectDeviceTask and its three arguments in an RLK through the cached handler,
        /// calls FB on it, and returns it. On success the task's DB holds the device.
        /// </summary>
        public static MMK ConnectDevice(UFE deviceType, string address, string identifier, BKK callback, object state)
        {
            if (connectTaskHandler == null)
            {
                connectTaskHandler = new UKK<UFE, string, string>(ConnectDeviceTask);
            }
            RLK task = RLK.UF<UFE, string, string>(string.Empty, connectTaskHandler, deviceType, address, identifier, callback, state);
            task.FB();
            return task;
        }

        /// <summary>
        /// Starts OHE.I's connection task and waits on it through task.KE with 1d. On success the
        /// resulting descriptor is matched against non-USB devices, and the existing device is
        /// reused or a new one is created and added. The device ends up in the task's DB.
        /// </summary>
        private static bool ConnectDeviceTask(RLK task, UFE deviceType, string address, string identifier)
        {
            bool connected = false;
            NYD descriptor;
            VMK connectTask = OHE.I(deviceType, address, identifier, null, XHE.I);
            connected = task.KE((MMK)connectTask, 1d);
            if (connected)
            {
                descriptor = GIE.I((object)ZMK.I((MMK)connectTask, -1));
                RYD existing = devices.Find(descriptor);
                if (existing == null)
                {
                    RYD created = descriptor.CB();
                    AddDevice(created);
                    ((TLK)task).DB = created;
                }
                else
                {
                    ((TLK)task).DB = existing;
                }
            }
            return connected;
        }

        private static void AddDevice(RYD device)
        {
            OUK.I(string.Format(UHE.I(510), (object)device.ZD.WC), NUK.Info);

            TFE node = device.ZD;
            // Each handler is removed before it is added, so calling AddDevice again for the same
            // device, as a revival from removedDevices does, leaves one subscription per event.
            node.GR -= OnNodeChanged;
            node.GR += OnNodeChanged;

            ((VYD)device).OD -= OnDeviceInfoUpdated;
            ((VYD)device).OD += OnDeviceInfoUpdated;

            ((VYD)device).WD -= OnDeviceDisconnected;
            ((VYD)device).WD += OnDeviceDisconnected;

            ((SYD)device).TD -= OnDeviceStateChanged;
            ((SYD)device).TD += OnDeviceStateChanged;

            ((VYD)device).YD -= OnDeviceRefreshRequested;
            ((VYD)device).YD += OnDeviceRefreshRequested;

            // Add takes the collection lock itself. DeviceConnected follows unless stopping.
            devices.Add(device);
            RaiseDeviceConnected(device);
        }

        /// <summary>
        /// A device flagged Rebooting stays in devices and is only logged. Any other device drops
        /// its own WD handler, moves from devices to removedDevices, and raises DeviceDisconnected.
        /// It then either starts the purge timer at once or, during a suspended pass, counts as
        /// pending.
        /// </summary>
        private static void OnDeviceDisconnected(object sender, EventArgs arg)
        {
            RYD device = EIE.I(sender);
            if (!((SYD)device).JC(TYD.Rebooting))
            {
                OUK.I(string.Format(UHE.I(575), (object)device.ZD.WC), NUK.Info);
                ((VYD)device).WD -= OnDeviceDisconnected;
                removedDevices.Add(device);
                devices.Remove(device);
                RaiseDeviceDisconnected(device);
                if (suspendCount == 0)
                {
                    StartRemovalTimer();
                    return;
                }
                pendingRemovalCount++;
            }
            else
            {
                OUK.I(string.Format(UHE.I(646), (object)device.ZD.WC), NUK.Info);
            }
        }

        private static void OnNodeChanged(object sender, EventArgs arg)
        {
            // Hands the changed node to KYD.I.
            TFE tfe = DIE.I(sender);
            KYD.I(tfe);
        }

        /// <summary>
        /// When the node's QU is empty, an FFE is looked up by LU and MU and, if both it and
        /// CIE.I's view exist, passed to the view's TD. KYD.I then runs on the node. A node whose
        /// IsUnknown is set afterwards is logged and also passed to the DGE overload of KYD.I.
        /// </summary>
        private static void OnDeviceInfoUpdated(object sender, EventArgs arg)
        {
            WYD device = BIE.I(sender);
            if (device != null)
            {
                DGE dge_cache = device.ZD;
                if (string.IsNullOrEmpty(((TFE)dge_cache).QU))
                {
                    FFE fFE = KYD.I(((TFE)dge_cache).LU, ((TFE)dge_cache).MU);
                    if (fFE != null)
                    {
                        ZJK view = CIE.I(dge_cache);
                        if (view != null)
                        {
                            view.TD((object)fFE);
                        }
                    }
                }
                KYD.I((TFE)dge_cache);
                if (((TFE)dge_cache).IsUnknown)
                {
                    OUK.I(string.Format(UHE.I(757), (object)((TFE)device.ZD).WC), NUK.Info);
                    KYD.I(dge_cache);
                }
            }
        }

        /// <summary>
        /// A rebooting device, or an Android device that is Connecting, InstallingDriver or
        /// Authorizing, first sleeps the calling thread for 5 s. When called from a reconciliation
        /// pass, that thread holds the devices lock during the sleep. If the node info's HC is set,
        /// the method returns. Otherwise WC is called on the AIE.I node, if one exists. A null node
        /// info skips both the sleep and the HC check.
        /// </summary>
        private static void DisconnectDevice(RYD dev)
        {
            DGE dge_info = ZHE.I(dev.ZD);
            if (dge_info != null)
            {
                if (((SYD)dev).JC(TYD.Rebooting) || (((TFE)dge_info).DR == UFE.Android && (dev.ED == ZYD.Connecting || dev.ED == ZYD.InstallingDriver || dev.ED == ZYD.Authorizing)))
                {
                    Thread.Sleep(5000);
                }
                if (dge_info.XU.HC)
                {
                    return;
                }
            }
            XYD node = AIE.I(dev);
            if (node != null)
            {
                node.WC();
            }
        }

        private static void RaiseDeviceConnected(RYD device)
        {
            if (!isStopping)
            {
                // The delegate is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot make it null.
                JHE handler = DeviceConnected;
                if (handler != null)
                {
                    handler(device);
                }
            }
        }

        /// <summary>
        /// Not suppressed while stopping, so Stop(true) can report every device it tears down.
        /// </summary>
        private static void RaiseDeviceDisconnected(RYD device)
        {
            JHE handler = DeviceDisconnected;
            if (handler != null)
            {
                handler(device);
            }
        }

        /// <summary>
        /// A state change on a device whose CD is clear triggers a rescan unless stopping. Devices
        /// with CD set are ignored.
        /// </summary>
        private static void OnDeviceStateChanged(object sender, EventArgs arg)
        {
            RYD device = YHE.I(sender);
            if (device != null && !((SYD)device).CD)
            {
                if (!IsStopping)
                {
                    ScanDevices(null, XHE.I);
                }
            }
        }

        /// <summary>
        /// Any device may request a full refresh. The request runs RefreshDevicesTask with no extra
        /// callback.
        /// </summary>
        private static void OnDeviceRefreshRequested(object sender, EventArgs arg)
        {
            RefreshDevices(null, XHE.I);
        }

        private static void AddUnsupportedDevice(EGE eInfo)
        {
            // The descriptor is added and reported only when unsupportedDevices.bn returns false
            // for this WC value.
            var key = ((FFE)eInfo).WC;
            if (!unsupportedDevices.bn(key))
            {
                unsupportedDevices.I((DGE)eInfo);
                RaiseUnsupportedDeviceConnected((DGE)eInfo);
            }
        }

        private static void RemoveUnsupportedDevice(string DeviceID)
        {
            // An identifier that is not found does nothing. A found entry is removed with bm and
            // then reported.
            DGE dGE = unsupportedDevices.I(DeviceID);
            if (dGE != null)
            {
                unsupportedDevices.bm(dGE);
                RaiseUnsupportedDeviceRemoved(dGE);
            }
        }

        private static void RaiseUnsupportedDeviceConnected(DGE dev)
        {
            if (!IsStopping)
            {
                KHE handler = UnsupportedDeviceConnected;
                if (handler != null)
                {
                    handler(dev);
                }
            }
        }

        private static void RaiseUnsupportedDeviceRemoved(DGE dev)
        {
            KHE handler = UnsupportedDeviceRemoved;
            if (handler != null)
            {
                handler(dev);
            }
        }

        /// <summary>
        /// Raised after disposal, whether from the timed purge or from Stop.
        /// </summary>
        private static void RaiseDeviceRemoved(RYD device)
        {
            JHE handler = DeviceRemoved;
            if (handler != null)
            {
                handler(device);
            }
        }
    }

    /// <summary>
    /// Lookups, the public Add, Remove, Clear, ToArray and the Array CopyTo lock the list's
    /// SyncRoot. Callers also lock it for multi-step work. The indexer, RemoveAt, Contains(RYD),
    /// the typed CopyTo, Count and enumeration do not lock, so callers hold SyncRoot around them,
    /// as PurgeRemovedDevices does.
    /// </summary>
    public sealed class DeviceCollection : ICollection, ICollection<RYD>, IEnumerable, IEnumerable<RYD>
    {
        /// <summary>
        /// Assigned only in the constructor, so SyncRoot stays the same object for the collection's
        /// lifetime.
        /// </summary>
        private List<RYD> aa;

        public RYD this[int index]
        {
            get
            {
                return this.aa[index];
            }
            set
            {
                this.aa[index] = value;
            }
        }

        internal DeviceCollection()
        {
            this.aa = new List<RYD>();
        }

        /// <summary>
        /// Unlike the public Add, this explicit interface Add takes no lock.
        /// </summary>
        void ICollection<RYD>.Add(RYD item)
        {
            this.aa.Add(item);
        }

        /// <summary>
        /// Returns the count before adding, which is the new item's index. For example, adding to a
        /// two-item list returns 2.
        /// </summary>
        public int Add(RYD item)
        {
            lock (SyncRoot)
            {
                int count = this.aa.Count;
                this.aa.Add(item);
                return count;
            }
        }

        /// <summary>
        /// Matches only USB devices, comparing the given node with each device's ZD.XU through
        /// Equals. Returns the first match, or null, including for a null node.
        /// </summary>
        public WYD FindByNode(WFE node)
        {
            if (node != null)
            {
                lock (SyncRoot)
                {
                    foreach (RYD device in this)
                    {
                        if (device.GD == YYD.Usb)
                        {
                            WYD dev = (WYD)device;
                            WFE current = dev.ZD.XU;
                            if (node.Equals((object)current))
                            {
                                return dev;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The non-USB counterpart: the descriptor's AB decides each match, and the first match
        /// wins.
        /// </summary>
        public RYD Find(NYD descriptor)
        {
            if (descriptor != null)
            {
                lock (SyncRoot)
                {
                    foreach (RYD device in this)
                    {
                        if (device.GD != YYD.Usb)
                        {
                            if (descriptor.AB(device))
                            {
                                return device;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Requires the same kind and compares WC with OrdinalIgnoreCase, so "abc" matches "ABC". A
        /// null or empty identifier returns null without locking.
        /// </summary>
        public RYD Find(string deviceId, YYD kind)
        {
            if (!string.IsNullOrEmpty(deviceId))
            {
                lock (SyncRoot)
                {
                    foreach (RYD device in this)
                    {
                        if (string.Equals(device.ZD.WC, deviceId, StringComparison.OrdinalIgnoreCase) && device.GD == kind)
                        {
                            return device;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same test as Find(string, YYD), returning whether any device matched.
        /// </summary>
        public bool Contains(string deviceId, YYD kind)
        {
            if (!string.IsNullOrEmpty(deviceId))
            {
                lock (SyncRoot)
                {
                    foreach (RYD device in this)
                    {
                        if (string.Equals(device.ZD.WC, deviceId, StringComparison.OrdinalIgnoreCase) && device.GD == kind)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void RemoveAt(int index)
        {
            this.aa.RemoveAt(index);
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                this.aa.Clear();
            }
        }

        public bool Contains(RYD item)
        {
            return this.aa.Contains(item);
        }

        public void CopyTo(RYD[] array, int arrayIndex)
        {
            this.aa.CopyTo(array, arrayIndex);
        }

        public void CopyTo(Array array, int index)
        {
            lock (SyncRoot)
            {
                ((ICollection)this.aa).CopyTo(array, index);
            }
        }

        public int Count
        {
            get
            {
                return this.aa.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        public bool Remove(RYD item)
        {
            bool result;
            lock (SyncRoot)
            {
                result = this.aa.Remove(item);
            }
            return result;
        }

        public RYD[] ToArray()
        {
            lock (SyncRoot)
            {
                return this.aa.ToArray();
            }
        }

        public object SyncRoot
        {
            get
            {
                return ((ICollection)this.aa).SyncRoot;
            }
        }

        /// <summary>
        /// Enumerates the live list. Changing the list during enumeration makes List's enumerator
        /// throw InvalidOperationException, so code that removes items walks a ToArray copy or uses
        /// indexes.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return this.aa.GetEnumerator();
        }

        IEnumerator<RYD> IEnumerable<RYD>.GetEnumerator()
        {
            return this.aa.GetEnumerator();
        }
    }
}

/*
 * Keeps a process-wide registry of connected devices and the events that report their arrival and
 * departure. Full scans, manual refreshes and device-arrival notifications all route device ids or
 * descriptors into the live list. Each one either revives a tracked device, restores one from the
 * vanishing list, builds a device object by type, or records the node as unsupported. Devices that
 * raise Vanishing move to a vanishing list, and a repeating timer disposes them once they have
 * been gone five seconds. While a scan's removal pass holds the delay counter above zero, that
 * timer's start is deferred. DisposeAll sets a flag that makes running loops exit and silences the
 * connected events.
 */
namespace DeviceManagement.Management {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using ZALRELIN.Device;

    /// <summary>
    /// Static, so the static constructor builds all shared state once, on first use of any member.
    /// </summary>
    public static class DeviceManager {
        /// <summary>
        /// Value of the Win32 WM_DEVICECHANGE window message.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// Live devices. Its SyncRoot is the lock held by OnScan, OnAsyncScanDevice, Validate and
        /// OnConnectDevice while they match, add or remove devices.
        /// </summary>
        private static readonly SafeDeviceList _devices;
        /// <summary>
        /// Devices that raised Vanishing, kept until five seconds past their VanishingTime and then
        /// disposed. Validate moves one back to _devices if it reappears first.
        /// </summary>
        private static readonly SafeDeviceList _vanishingDevices;
        /// <summary>
        /// Nodes that could not be turned into a device. AddUnsupportedDevice adds at most one
        /// entry per id.
        /// </summary>
        private static readonly UnsupportedDeviceList _unsupportedDevices;
        /// <summary>
        /// Descriptor info per device id. Validate reads it by id and searches it for another entry
        /// with the same identity.
        /// </summary>
        private static readonly DeviceInfoProvider _deviceInfos;
        /// <summary>
        /// Null whenever no vanishing timer is running. Only BeginVanishingTimer assigns a new
        /// timer, and StopVanishingTimer clears it.
        /// </summary>
        private static System.Timers.Timer _timerVanishingDevices;
        /// <summary>
        /// Success flag of the last completed refresh, written by OnAsyncScanDevice.
        /// </summary>
        private static bool _syncState = false;
        /// <summary>
        /// Nesting depth of removal passes. While it is above zero, OnDevicesVanishingHandle counts
        /// vanishing devices instead of starting the timer.
        /// </summary>
        private static int _updateDelayCount = 0;
        /// <summary>
        /// Vanishing devices counted while the timer was deferred, later resynced by
        /// DestroyVanishingDevices to the actual list size.
        /// </summary>
        private static int _vanishingDeviceCount = 0;
        /// <summary>
        /// Set once by DisposeAll and never cleared. Scan and refresh loops check it on each step
        /// and abandon their work.
        /// </summary>
        private static bool _isDisposed;

        #region Constructs

        /// <summary>
        /// The lists exist before DeviceUtils.Initialize runs. In the default AppDomain cleanup
        /// hooks ProcessExit, and in any other domain it hooks DomainUnload, so DisposeAll runs in
        /// both cases.
        /// </summary>
        static DeviceManager() {
            DeviceManager._devices = new SafeDeviceList();
            DeviceManager._vanishingDevices = new SafeDeviceList();
            DeviceManager._unsupportedDevices = new UnsupportedDeviceList();
            DeviceManager._deviceInfos = new DeviceInfoProvider();
            DeviceUtils.Initialize();
            if (AppDomain.CurrentDomain.IsDefaultAppDomain()) {
                AppDomain.CurrentDomain.ProcessExit += OnAppDomain_ProcessExit;
            }
            else {
                AppDomain.CurrentDomain.DomainUnload += OnAppDomain_ProcessExit;
            }
        }

        /// <summary>
        /// The count is read before DisposeAll because DisposeAll empties _devices. With three
        /// devices the handler disposes them and then waits one second; with none it returns at
        /// once. It passes false, so no DevicesDestroyed events are raised at exit.
        /// </summary>
        private static void OnAppDomain_ProcessExit(object sender, EventArgs e) {
            int count = DeviceManager._devices.Count;
            DeviceManager.DisposeAll(false);
            if (count > 0) {
                Thread.Sleep(1000);
            }
        }

        #endregion

        /// <summary>
        /// Scan device and attach event handler into each device to detect disconnect etc..
        /// </summary>
        public static SyncResult Scan(SyncCompletedHandler callback, object state) {
            string node = string.Empty;
            // Wraps OnScan, with a null argument, in a task whose completion calls the caller's
            // callback with its state. RunAsync starts the task, and the same object is returned
            // as the SyncResult the caller can track.
            SyncHandlerResult result = SyncHandlerResult.Create(node, new TaskAction(DeviceManager.OnScan), null, callback, state);
            result.RunAsync();
            return result;
        }

        /// <summary>
        /// Shorthand for a refresh with sync set to false.
        /// </summary>
        public static SyncResult ConnectManually(SyncCompletedHandler callback, object state) {
            return DeviceManager.ConnectManually(false, callback, state);
        }

        public static SyncResult ConnectManually(bool sync, SyncCompletedHandler callback, object state) {
            // CreateConnectManuallyTask has already queued the task, and RunAsync here starts it.
            SyncHandlerResult result = DeviceManager.CreateConnectManuallyTask(sync, callback, state);
            result.RunAsync();
            return result;
        }

        /// <summary>
        /// Combining delegates keeps invocation order, so OnAsyncScanDevice updates the device
        /// lists before the caller's callback sees the result. The task is placed on
        /// RefreshTask.Queue, and the sync flag is passed through unchanged.
        /// </summary>
        internal static SyncHandlerResult CreateConnectManuallyTask(bool sync, SyncCompletedHandler callback, object state) {
            SyncCompletedHandler handler = DeviceManager.OnAsyncScanDevice;
            handler += callback;
            RefreshTask task = new RefreshTask(sync, handler, state);
            RefreshTask.Queue.Enqueue(task);
            return task;
        }

        /// <summary>
        /// Enumerates descriptors, reporting progress through the task, then works entirely under
        /// the device-list lock. Each supported descriptor is matched to an existing device, or a
        /// new device is created and added. The found map then drives removal of devices that were
        /// not seen, except those with Installed origin, which OnAsyncScanDevice handles by id. The
        /// method returns false if disposal starts midway and true otherwise.
        /// </summary>
        private static bool OnScan(SyncHandlerResult task, object argument) {
            List<DeviceDescriptor> descriptors = DeviceUtils.EnumerateDevices((ITaskProgress)task);
            lock (_devices.SyncRoot) {
                Dictionary<DeviceBase, DeviceDescriptor> found = new Dictionary<DeviceBase, DeviceDescriptor>();
                foreach (DeviceDescriptor descriptor in descriptors) {
                    if (DeviceManager._isDisposed) {
                        return false;
                    }
                    if (DeviceUtils.IsSupported(descriptor.Kind)) {
                        DeviceBase existing = DeviceManager._devices.Find(descriptor);
                        if (null != existing) {
                            found.Add(existing, descriptor);
                        } else {
                            DeviceBase created = descriptor.CreateDevice();
                            DeviceManager.AddDevice(created);
                            found.Add(created, descriptor);
                        }
                    }
                }
                // Raising the counter around the removal pass makes Vanishing events triggered by
                // Destroy defer the timer. DecreaseDelayUpdateCount in the finally block starts it
                // once, even if the loop returns early.
                DeviceManager.IncreaseDelayUpdateCount();
                try {
                    // Walks backwards so that, if Destroy leads to the current entry leaving
                    // _devices, the entries still to visit keep their indexes.
                    for (int i = DeviceManager._devices.Count - 1; i >= 0; i--) {
                        if (DeviceManager._isDisposed) {
                            return false;
                        }
                        DeviceBase device = DeviceManager._devices[i];
                        if (device.Origin != DeviceOrigin.Installed && !found.ContainsKey(device)) {
                            DeviceManager.Destroy(device);
                        }
                    }
                } finally {
                    DeviceManager.DecreaseDelayUpdateCount();
                }
            }
            return true;
        }

        /// <summary>
        /// Runs first when a RefreshTask completes. It validates every installed id the task
        /// reported, then destroys Installed devices whose id was not reported, and iPods whose
        /// node info says they are detached. If the task reported no id list, only the sync state
        /// is updated. An early return on disposal leaves _syncState unchanged.
        /// </summary>
        private static void OnAsyncScanDevice(object sender, SyncCompletedEventArgs e) {
            if (DeviceManager._isDisposed) {
                return;
            }
            RefreshTask task = (RefreshTask)((AsyncTaskCompletedEventArgs)e).Task;
            lock (_devices.SyncRoot) {
                // The snapshot is taken before Validate runs, so devices Validate adds are not
                // considered for removal in this pass.
                DeviceBase[] oldArray = DeviceManager._devices.ToArray();
                List<string> ids = task.InstalledIds;
                if (null != ids) {
                    foreach (string item in ids) {
                        if (DeviceManager._isDisposed) {
                            return;
                        }
                        DeviceManager.Validate(item);
                    }
                    DeviceManager.IncreaseDelayUpdateCount();
                    try {
                        for (int i = oldArray.Length - 1; i >= 0; i--) {
                            if (DeviceManager._isDisposed) {
                                return;
                            }
                            DeviceBase device = oldArray[i];
                            if (device.Origin == DeviceOrigin.Installed) {
                                if (!ids.Contains(device.Node.Id)) {
                                    DeviceManager.Destroy(device);
                                    continue;
                                }
                            }
                            // This iPod check applies to every origin. An Installed device already
                            // destroyed above skips it through the continue.
                            if (device.Node.Type == DeviceType.IPod) {
                                DeviceNode node = device.Node as DeviceNode;
                                if (DeviceUtils.IsDetached(node.Info)) {
                                    DeviceManager.Destroy(device);
                                }
                            }
                        }
                    } finally {
                        DeviceManager.DecreaseDelayUpdateCount();
                    }
                }
            }
            // Reached even when ids is null, so SyncState reflects the task's success, not whether
            // any device changed.
            _syncState = ((AsyncTaskCompletedEventArgs)e).IsSuccessCompleted;
        }

        /// <summary>
        /// Registers for device notifications on the given window handle. Arrivals go to Validate
        /// and the other notification goes to Rescan; the return value is whatever Register
        /// reports.
        /// </summary>
        public static bool RunScan(HandleRef h) {
            return DeviceNotification.Register(h, new DeviceNotification.DeviceArrivalCallback(DeviceManager.Validate), new EventHandler(DeviceManager.Rescan));
        }

        /// <summary>
        /// Passes a window message's id and two parameters straight to
        /// DeviceNotification.ProcessMessage and does nothing else itself.
        /// </summary>
        public static void OnScanComplete(int value, IntPtr ptr1, IntPtr ptr2) {
            DeviceNotification.ProcessMessage(value, ptr1, ptr2);
        }

        private static void Rescan(object sender, EventArgs e) {
            // Queues a manual refresh with no callback or state. The result reaches others only
            // through the device events and SyncState.
            DeviceManager.ConnectManually(null, null);
        }

        /// <summary>
        /// Paired with DecreaseDelayUpdateCount in a try/finally, so every increase is matched.
        /// </summary>
        private static void IncreaseDelayUpdateCount() {
            _updateDelayCount++;
        }

        /// <summary>
        /// The timer starts only when the outermost pass ends. With two nested passes the counter
        /// goes 2 to 1 with no start, then 1 to 0, which starts the timer if a vanishing device was
        /// counted meanwhile.
        /// </summary>
        private static void DecreaseDelayUpdateCount() {
            _updateDelayCount--;
            if (_updateDelayCount == 0) {
                if (_vanishingDeviceCount > 0) {
                    BeginVanishingTimer();
                }
            }
        }

        /// <summary>
        /// Any running timer is closed and replaced, so the first tick always comes a full 5000 ms
        /// after the latest start.
        /// </summary>
        private static void BeginVanishingTimer() {
            StopVanishingTimer();
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += OnVanishingTimer;
            timer.Interval = 5000d;
            timer.AutoReset = true;
            _timerVanishingDevices = timer;
            timer.Start();
        }

        /// <summary>
        /// The field is cleared before Close, so a tick that reads it afterwards sees null and does
        /// not re-enable a closed timer.
        /// </summary>
        private static void StopVanishingTimer() {
            System.Timers.Timer timer = _timerVanishingDevices;
            if (null != timer) {
                _timerVanishingDevices = null;
                timer.Close();
            }
        }

        /// <summary>
        /// The timer is disabled while the sweep runs so ticks do not overlap. The field is read
        /// again afterwards because the sweep stops and nulls the timer once the list empties.
        /// Later ticks come every 3000 ms: an entry aged 4.9 s at the first tick survives, and at
        /// the next tick, aged 7.9 s, it is disposed.
        /// </summary>
        private static void OnVanishingTimer(object sender, System.Timers.ElapsedEventArgs e) {
            System.Timers.Timer timer = _timerVanishingDevices;
            if (null != timer) {
                timer.Enabled = false;
            }
            DestroyVanishingDevices();
            timer = _timerVanishingDevices;
            if (_vanishingDeviceCount > 0 && null != timer) {
                timer.Enabled = true;
                timer.Interval = 3000d;
            }
        }

        /// <summary>
        /// Under the vanishing-list lock it walks backwards, because RemoveAt shifts later entries.
        /// An entry is disposed once DateTime.Now minus its VanishingTime reaches five seconds.
        /// Removal happens before Dispose, so a Dispose exception is only logged; the entry stays
        /// removed and the disposed event is still raised. The count is then resynced to the list
        /// size, and the timer stops when the list is empty.
        /// </summary>
        private static void DestroyVanishingDevices() {
            lock (_vanishingDevices.SyncRoot) {
                for (int i = DeviceManager._vanishingDevices.Count - 1; i >= 0; i--) {
                    DeviceBase device = DeviceManager._vanishingDevices[i];
                    string name = device.Node.Id;
                    TimeSpan t = DateTime.Now - device.VanishingTime;
                    double second = t.TotalSeconds;
                    if (second >= 5d) {
                        try {
                            DeviceManager._vanishingDevices.RemoveAt(i);
                            ((IDisposable)device).Dispose();
                        } catch (Exception ex) {
                            Log.Error(DevicesString.DevicesConnection, ex);
                        }
                        DeviceManager.RaiseDisposedEvent(device);
                        Log.Write(string.Format(DevicesString.DevicesVanishingDevicesForTimeOut, name), LogLevel.Info);
                    }
                }
                _vanishingDeviceCount = DeviceManager._vanishingDevices.Count;
                if (0 == _vanishingDeviceCount) {
                    StopVanishingTimer();
                }
            }
        }

        /// <summary>
        /// Name, path, model and firmware are logged only when non-empty. The remaining fields are
        /// logged unconditionally.
        /// </summary>
        private static void PrintDeviceInformation(string arg1, EnumerateDeviceInfo item) {
            Log.Write(DevicesString.DevicesInfomationCommon, LogLevel.Info);
            Log.Write(string.Format(DevicesString.DevicesInformationEnumerate, arg1), LogLevel.Info);
            if (!string.IsNullOrEmpty(item.Name)) {
                Log.Write(string.Format(DevicesString.DevicesInformationDevicesName, item.Name), LogLevel.Info);
            }
            if (!string.IsNullOrEmpty(item.Path)) {
                Log.Write(string.Format(DevicesString.DevicesInformationDevicesPath, item.Path), LogLevel.Info);
            }
            if (!string.IsNullOrEmpty(item.Model)) {
                Log.Write(string.Format(DevicesString.DevicesInformationDevicesModel, item.Model), LogLevel.Info);
            }
            if (!string.IsNullOrEmpty(item.Firmware)) {
                Log.Write(string.Format(DevicesString.DevicesInformationDevicesFirmware, item.Firmware), LogLevel.Info);
            }
            Log.Write(string.Format(DevicesString.DevicesInformationDevicesDelivery, item.Delivery), LogLevel.Info);
            Log.Write(string.Format(DevicesString.DevicesInformationDevicesSupportingType, item.SupportingType), LogLevel.Info);
            Log.Write(string.Format(DevicesString.DevicesInformationDevicesDevicePhoneType, item.DevicePhoneType), LogLevel.Info);
            Log.Write(string.Format(DevicesString.DevicesInformationDevicesNodeStatus, item.Status), LogLevel.Info);
            Log.Write(string.Format(DevicesString.DevicesInformationDevicesProblem, item.Problem), LogLevel.Info);
        }

        private static void Validate(string id) {
            // The info is logged before the ignore check, so ignored devices still appear in the
            // log.
            DeviceDescriptorInfo info = DeviceManager._deviceInfos.Get(id);
            DeviceManager.PrintDeviceInformation(id, info);
            if (!DeviceUtils.IsIgnored(info)) {
                lock (_devices.SyncRoot) {
                    // The info is refreshed before matching, so the lookups below compare against
                    // current values.
                    info.Update();
                    bool isUnknown = false;
                    // A device already in the live list only gets its identity refreshed and a
                    // reconnect if it needs one. No new device is created.
                    IDeviceItem item = DeviceManager._devices.Find(info);
                    if (null != item) {
                        DeviceManager.ReviveDevice(item, id, info);
                        return;
                    }
                    // A device still inside its vanishing grace period is moved back. AddDevice
                    // resubscribes its handlers, including Vanishing, which
                    // OnDevicesVanishingHandle had removed, and raises DevicesConnected again.
                    item = DeviceManager._vanishingDevices.Find(info);
                    if (null != item) {
                        DeviceManager._vanishingDevices.Remove(item);
                        DeviceManager.ReviveDevice(item, id, info);
                        DeviceManager.AddDevice((DeviceBase)item);
                        return;
                    }
                    // When another info entry has the same identity, this one adopts that identity
                    // and the new node is marked unknown.
                    DeviceDescriptorInfo duplicate = DeviceManager._deviceInfos.FindDuplicate(info);
                    if (null != duplicate && duplicate != info) {
                        info.AssignIdentity(duplicate.Identity);
                        isUnknown = true;
                    }
                    PendingDeviceNode node = DeviceDatabase.CreateNode(info);
                    IDeviceProfile profile = node;
                    if (isUnknown) {
                        profile.IsUnknown = true;
                    }
                    DeviceUtils.FillNode(node, info);
                    // After FillNode, any name, path or model the profile holds that differs from
                    // the enumerated info is logged.
                    if (profile.Name != info.Name) {
                        Log.Write(string.Format(DevicesString.DevicesInformationDevicesName, profile.Name), LogLevel.Info);
                    }
                    if (profile.Path != info.Path) {
                        Log.Write(string.Format(DevicesString.DevicesInformationDevicesPathChanged, profile.Path), LogLevel.Info);
                    }
                    if (profile.Model != info.Model) {
                        Log.Write(string.Format(DevicesString.DevicesInformationDevicesModel, profile.Model), LogLevel.Info);
                    }
                    Log.Write(string.Format(DevicesString.DevicesInformationDevicesCreated, TraceHelper.GetCaller(0)), LogLevel.Info);
                    // An unsupported Android or delivery combination gets type Unknown and returns
                    // early. No device is created and no unsupported entry is recorded.
                    if ((profile.Type == DeviceType.Android && DeviceUtils.IsUnsupportedAndroid(info.Delivery, info.SupportingType)) || DeviceUtils.IsUnsupported(info.Delivery, info.SupportingType)) {
                        profile.Type = DeviceType.Unknown;
                        return;
                    }
                    // A node with a known type is always created. An Unknown node is created only
                    // if it matches a known vendor, model or driver, or has a name and is a
                    // portable device. Otherwise nothing is recorded. CreateDevice may still file
                    // a created node as unsupported.
                    if (profile.Type != DeviceType.Unknown) {
                        DeviceManager.CreateDevice(node);
                    } else if (DeviceUtils.MatchesKnownVendor(node)) {
                        DeviceManager.CreateDevice(node);
                    } else if (DeviceUtils.MatchesKnownModel(node)) {
                        DeviceManager.CreateDevice(node);
                    } else if (DeviceUtils.MatchesKnownDriver(node)) {
                        DeviceManager.CreateDevice(node);
                    } else if (!string.IsNullOrEmpty(profile.Name) && DeviceUtils.IsPortableDevice(info)) {
                        DeviceManager.CreateDevice(node);
                    }
                }
            } else {
                Log.Write(string.Format(DevicesString.DevicesInformationDevicesIgnored, TraceHelper.GetCaller(0)), LogLevel.Info);
            }
        }

        /// <summary>
        /// When the device is found under a different id, its node takes the new identity and
        /// refreshes. A reconnect happens only for connectable devices flagged NeedsReconnect.
        /// </summary>
        private static void ReviveDevice(IDeviceItem item, string id, DeviceDescriptorInfo info) {
            DeviceNode node = item.Node;
            if (((IDeviceNode)node).Id != id) {
                node.UpdateIdentity(info.Identity);
                node.Refresh();
            }
            IConnectable connectable = item as IConnectable;
            if (null != connectable && ((DeviceBase)item).NeedsReconnect) {
                connectable.Reconnect();
            }
        }

        private static void Invalidate(string id) {
            Log.Write(string.Format(DevicesString.DevicesOnDeviceRemoved, id), LogLevel.Info);
            DeviceDescriptorInfo info = DeviceManager._deviceInfos.Get(id);
            if (null != info) {
                if (!info.IsPresent) {
                    IDeviceItem item = DeviceManager._devices.Find(info);
                    if (null != item) {
                        DeviceManager.Destroy((DeviceBase)item);
                    } else {
                        DeviceManager.RemoveUnsupportedDevice(id);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the profile type. Apple devices are reclassified by serial length: 40 or
        /// more characters gives IOS, exactly 16 gives IPod, and anything else takes the type
        /// SupportingType maps to. For example, a 40-character serial labelled IPod becomes IOS.
        /// CanCreate is checked again after reclassification. Any node that yields no device,
        /// including types with no case here, goes to the unsupported list.
        /// </summary>
        private static void CreateDevice(PendingDeviceNode node) {
            DeviceBase device = null;
            IDeviceProfile profile = node;
            if (DeviceUtils.CanCreate(node)) {
                switch (profile.Type) {
                    case DeviceType.Android:
                        device = DeviceManager.CreateAndroidDevice(node);
                        break;
                    case DeviceType.IOS:
                    case DeviceType.IPod:
                        if (profile.Serial.Length >= 40) {
                            profile.Type = DeviceType.IOS;
                        } else if (profile.Serial.Length == 16) {
                            profile.Type = DeviceType.IPod;
                        } else {
                            profile.Type = DeviceUtils.GetDeviceType(node.Info.SupportingType);
                        }
                        if (DeviceUtils.CanCreate(node)) {
                            switch (profile.Type) {
                                case DeviceType.IOS:
                                    device = DeviceManager.CreateIOSDevice(node);
                                    break;
                                case DeviceType.IPod:
                                    device = DeviceManager.CreateIPodDevice(node);
                                    break;
                            }
                        }
                        break;
                    case DeviceType.Symbian:
                        device = DeviceManager.CreateSymbianDevice(node);
                        break;
                    case DeviceType.WindowsPhone:
                        device = DeviceManager.CreateWindowsPhoneDevice(node);
                        break;
                }
            }
            if (null != device) {
                DeviceManager.AddDevice(device);
            } else {
                DeviceManager.AddUnsupportedDevice(node);
            }
        }

        private static DeviceBase CreateAndroidDevice(PendingDeviceNode node) {
            AndroidPhone device = new AndroidPhone(node);
            return device;
        }

        private static DeviceBase CreateIOSDevice(PendingDeviceNode node) {
            ApplePhone device = new ApplePhone(node);
            return device;
        }

        /// <summary>
        /// Sets the node's type to IPod before construction, so the player always receives a node
        /// typed IPod.
        /// </summary>
        private static DeviceBase CreateIPodDevice(PendingDeviceNode node) {
            ((IDeviceProfile)node).Type = DeviceType.IPod;
            IPodPlayer device = new IPodPlayer(node);
            return device;
        }

        private static DeviceBase CreateSymbianDevice(PendingDeviceNode node) {
            SymbianPhone device = new SymbianPhone(node);
            return device;
        }

        private static DeviceBase CreateWindowsPhoneDevice(PendingDeviceNode node) {
            WindowsPhoneDevice device = new WindowsPhoneDevice(node);
            return device;
        }

        public static SyncResult Connect(DeviceType type, string address, string options, SyncCompletedHandler callback, object state) {
            string node = string.Empty;
            // Runs OnConnectDevice asynchronously with the type, address and options. The created
            // or existing device becomes the task's Result.
            SyncHandlerResult result = SyncHandlerResult.Create<DeviceType, string, string>(node, new TaskAction<DeviceType, string, string>(DeviceManager.OnConnectDevice), type, address, options, callback, state);
            result.RunAsync();
            return result;
        }

        /// <summary>
        /// The connect work runs as a child task. Only on its success is the descriptor read from
        /// its results and matched under the list lock. A matching device is reused rather than
        /// duplicated; otherwise a new one is created and added. On failure the method returns
        /// false and Result is left unset.
        /// </summary>
        private static bool OnConnectDevice(SyncHandlerResult task, DeviceType type, string address, string options) {
            bool result = false;
            DeviceConnectTask connectTask = DeviceUtils.CreateConnectTask(type, address, options, null, null);
            result = task.RunChild(connectTask, 1d);
            if (result) {
                DeviceDescriptor descriptor = (DeviceDescriptor)TaskResults.Get(connectTask, -1);
                // The lookup and the add hold the list lock, as in OnScan.
                lock (_devices.SyncRoot) {
                    DeviceBase existing = DeviceManager._devices.Find(descriptor);
                    if (null == existing) {
                        DeviceBase created = descriptor.CreateDevice();
                        DeviceManager.AddDevice(created);
                        ((ITaskState)task).Result = created;
                    } else {
                        ((ITaskState)task).Result = existing;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each handler is removed before it is added, so calling this again for the same object,
        /// as when a vanishing device returns, leaves exactly one subscription each. The device
        /// joins the list before DevicesConnected fires, so handlers already find it there.
        /// </summary>
        private static void AddDevice(DeviceBase device) {
            Log.Write(string.Format(DevicesString.DevicesOnDeviceAdded, device.Node.Id), LogLevel.Info);
            IDeviceNode node = device.Node;
            node.Changed -= DeviceManager.OnNodeChanged;
            node.Changed += DeviceManager.OnNodeChanged;
            ((IDeviceEvents)device).InfoUpdated -= DeviceManager.OnDeviceInfoUpdated;
            ((IDeviceEvents)device).InfoUpdated += DeviceManager.OnDeviceInfoUpdated;
            ((IDeviceEvents)device).Vanishing -= DeviceManager.OnDevicesVanishingHandle;
            ((IDeviceEvents)device).Vanishing += DeviceManager.OnDevicesVanishingHandle;
            ((IDeviceStatus)device).StateChanged -= DeviceManager.OnDeviceStateChanged;
            ((IDeviceStatus)device).StateChanged += DeviceManager.OnDeviceStateChanged;
            ((IDeviceEvents)device).RescanRequested -= DeviceManager.OnRescanRequested;
            ((IDeviceEvents)device).RescanRequested += DeviceManager.OnRescanRequested;
            DeviceManager._devices.Add(device);
            DeviceManager.RaiseConnectedEvent(device);
        }

        /// <summary>
        /// The flag is set first so running scan and refresh loops exit. Notifications, the timer
        /// and connections are shut down next. The device snapshot is taken before any disposal.
        /// The disposing argument only decides whether DevicesDestroyed is raised; DevicesDisposed
        /// is raised for every device.
        /// </summary>
        public static void DisposeAll(bool disposing) {
            DeviceManager._isDisposed = true;
            DeviceNotification.Unregister();
            DeviceManager.StopVanishingTimer();
            ConnectionManager.Unload();
            DeviceBase[] devicesObject = DeviceManager._devices.ToArray();
            // Vanishing devices past the 5-second grace period are disposed by
            // DestroyVanishingDevices; the rest are disposed here.
            DeviceManager.DestroyVanishingDevices();
            foreach (DeviceBase vanishing in DeviceManager._vanishingDevices.ToArray()) {
                ((IDisposable)vanishing).Dispose();
                DeviceManager.RaiseDisposedEvent(vanishing);
            }
            DeviceManager._vanishingDevices.Clear();
            // Each device leaves the live list before it is disposed, so list readers do not meet
            // a disposed device through it.
            for (int i = devicesObject.Length - 1; i >= 0; i--) {
                DeviceBase device = devicesObject[i];
                DeviceManager._devices.Remove(device);
                if (disposing) {
                    DeviceManager.RaiseDestroyedEvent(device);
                }
                ((IDisposable)device).Dispose();
                DeviceManager.RaiseDisposedEvent(device);
            }
        }

        #region Event Handlers

        /// <summary>
        /// A device flagged Reconnecting is only logged and stays in the list. Otherwise it
        /// unsubscribes from Vanishing so a repeat event cannot add it twice. It then moves to the
        /// vanishing list and raises DevicesDestroyed now; DevicesDisposed comes later from the
        /// timer sweep. Inside a removal pass the timer is deferred through _vanishingDeviceCount.
        /// </summary>
        private static void OnDevicesVanishingHandle(object sender, EventArgs e) {
            DeviceBase device = (DeviceBase)sender;
            if (!((IDeviceStatus)device).HasStatus(DeviceStatusFlags.Reconnecting)) {
                Log.Write(string.Format(DevicesString.DevicesOnDeviceVanishingStart, device.Node.Id), LogLevel.Info);
                ((IDeviceEvents)device).Vanishing -= DeviceManager.OnDevicesVanishingHandle;
                DeviceManager._vanishingDevices.Add(device);
                DeviceManager._devices.Remove(device);
                DeviceManager.RaiseDestroyedEvent(device);
                if (_updateDelayCount == 0) {
                    DeviceManager.BeginVanishingTimer();
                } else {
                    _vanishingDeviceCount++;
                }
            } else {
                Log.Write(string.Format(DevicesString.DevicesOnDeviceVanishingIgnored, device.Node.Id), LogLevel.Info);
            }
        }

        /// <summary>
        /// Every node change is written through to DeviceDatabase.
        /// </summary>
        private static void OnNodeChanged(object sender, EventArgs e) {
            IDeviceNode node = (IDeviceNode)sender;
            DeviceDatabase.Update(node);
        }

        /// <summary>
        /// A node with no profile name gets one looked up by name and path, applied only if the
        /// node accepts profiles. The node is then saved, and unknown nodes are also reported to
        /// the database.
        /// </summary>
        private static void OnDeviceInfoUpdated(object sender, EventArgs e) {
            IDeviceItem item = sender as IDeviceItem;
            if (null != item) {
                DeviceNode node = item.Node;
                if (string.IsNullOrEmpty(((IDeviceNode)node).ProfileName)) {
                    IDeviceProfile profile = DeviceDatabase.FindProfile(((IDeviceNode)node).Name, ((IDeviceNode)node).Path);
                    if (null != profile) {
                        IProfileReceiver receiver = node as IProfileReceiver;
                        if (null != receiver) {
                            receiver.ApplyProfile(profile);
                        }
                    }
                }
                DeviceDatabase.Update((IDeviceNode)node);
                if (((IDeviceNode)node).IsUnknown) {
                    Log.Write(string.Format(DevicesString.DevicesOnUnknownDeviceUpdated, ((IDeviceNode)item.Node).Id), LogLevel.Info);
                    DeviceDatabase.ReportUnknown(node);
                }
            }
        }

        /// <summary>
        /// A device that is reconnecting, or an Android device rebooting, switching USB mode or
        /// upgrading, is given five seconds before its presence is checked. If the node info still
        /// reports the device present, nothing happens. Otherwise a connectable device is
        /// disconnected, which can lead to its Vanishing event.
        /// </summary>
        private static void Destroy(DeviceBase device) {
            DeviceNode node = device.Node as DeviceNode;
            if (null != node) {
                if (((IDeviceStatus)device).HasStatus(DeviceStatusFlags.Reconnecting)
                    || (((IDeviceNode)node).Type == DeviceType.Android
                        && (device.State == DeviceState.Rebooting || device.State == DeviceState.SwitchingUsbMode || device.State == DeviceState.Upgrading))) {
                    Thread.Sleep(5000);
                }
                if (node.Info.IsPresent) {
                    return;
                }
            }
            IConnectable connectable = device as IConnectable;
            if (null != connectable) {
                connectable.Disconnect();
            }
        }

        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe between check
        /// and call cannot cause a null invocation. Connected events stop once disposal begins.
        /// </summary>
        private static void RaiseConnectedEvent(DeviceBase item) {
            if (!DeviceManager._isDisposed) {
                DevicesEventHandler handler = DevicesConnected;
                if (null != handler) {
                    handler(item);
                }
            }
        }

        /// <summary>
        /// Unlike the connected event, this one is raised even during disposal.
        /// </summary>
        private static void RaiseDestroyedEvent(DeviceBase item) {
            DevicesEventHandler handler = DevicesDestroyed;
            if (null != handler) {
                handler(item);
            }
        }

        /// <summary>
        /// A state change that leaves the device not busy queues a manual refresh, unless disposal
        /// has begun.
        /// </summary>
        private static void OnDeviceStateChanged(object sender, EventArgs e) {
            DeviceBase device = sender as DeviceBase;
            if (null != device) {
                if (!((IDeviceStatus)device).IsBusy) {
                    if (!DeviceManager.IsDisposed) {
                        DeviceManager.ConnectManually(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// A device's rescan request triggers a full Scan, not a refresh.
        /// </summary>
        private static void OnRescanRequested(object sender, EventArgs e) {
            DeviceManager.Scan(null, null);
        }

        /// <summary>
        /// Duplicate ids are ignored, so UnsupportedDeviceConnected fires once per id until the
        /// entry is removed.
        /// </summary>
        private static void AddUnsupportedDevice(PendingDeviceNode node) {
            if (!DeviceManager._unsupportedDevices.Contains(((IDeviceProfile)node).Id)) {
                DeviceManager._unsupportedDevices.Add(node);
                DeviceManager.RaiseUnsupportedDeviceConnected(node);
            }
        }

        private static void RemoveUnsupportedDevice(string id) {
            DeviceNode node = DeviceManager._unsupportedDevices.Find(id);
            if (null != node) {
                DeviceManager._unsupportedDevices.Remove(node);
                DeviceManager.RaiseUnsupportedDeviceRemoved(node);
            }
        }

        /// <summary>
        /// Suppressed once disposal begins, matching RaiseConnectedEvent.
        /// </summary>
        private static void RaiseUnsupportedDeviceConnected(DeviceNode node) {
            if (!DeviceManager.IsDisposed) {
                UnsupportedDeviceEventHandler handler = UnsupportedDeviceConnected;
                if (null != handler) {
                    handler(node);
                }
            }
        }

        private static void RaiseUnsupportedDeviceRemoved(DeviceNode node) {
            UnsupportedDeviceEventHandler handler = UnsupportedDeviceRemoved;
            if (null != handler) {
                handler(node);
            }
        }

        /// <summary>
        /// Raised after Dispose, both from the timer sweep and from DisposeAll.
        /// </summary>
        private static void RaiseDisposedEvent(DeviceBase item) {
            DevicesEventHandler handler = DevicesDisposed;
            if (null != handler) {
                handler(item);
            }
        }

        #endregion

        #region Public interface

        /// <summary>
        /// Result of the last completed device refresh.
        /// This property will be set by OnAsyncScanDevice method
        /// </summary>
        public static bool SyncState { get { return _syncState; } }

        /// <summary>
        /// True from the first step of DisposeAll onward and never reset.
        /// </summary>
        public static bool IsDisposed {
            get { return DeviceManager._isDisposed; }
        }

        /// <summary>
        /// The same list the manager adds to and removes from, not a copy.
        /// </summary>
        public static SafeDeviceList Devices {
            get { return _devices; }
        }

        /// <summary>
        /// The same list the manager fills through AddUnsupportedDevice, not a copy.
        /// </summary>
        public static UnsupportedDeviceList UnsupportedDevices {
            get { return _unsupportedDevices; }
        }

        /// <summary>
        /// Raised while new device is connected present
        /// </summary>
        public static event DevicesEventHandler DevicesConnected;
        /// <summary>
        /// Raised while device is invalided with disconnect
        /// </summary>
        public static event DevicesEventHandler DevicesDestroyed;
        /// <summary>
        /// Raised while device is completely destroyed with all handle objects.
        /// </summary>
        public static event DevicesEventHandler DevicesDisposed;
        /// <summary>
        /// Raised while a device that cannot be handled is connected.
        /// </summary>
        public static event UnsupportedDeviceEventHandler UnsupportedDeviceConnected;
        /// <summary>
        /// Raised while a device that cannot be handled is removed.
        /// </summary>
        public static event UnsupportedDeviceEventHandler UnsupportedDeviceRemoved;

        #endregion
    }
}

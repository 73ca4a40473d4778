/*
 * DeviceClassifier decides from a node's WB, XB, ZB, LC and status values whether a detected
 * device is handled and which UFE type it gets. DeviceManager turns connections into typed device
 * objects, keeps them in a ConnectedDeviceCollection and raises connect and disconnect events.
 * DeviceScanTask optionally refreshes first, then collects device identifier strings. EnabledTypes
 * is shared state: setting it rewires the UFE.Z connector factory and the ItemsRequested handler.
 * Each device object is registered on its connection as a service keyed by the DJE type, and that
 * registration links arrival, connection events and disposal.
 */
namespace A
{

    #region DeviceClassifier.cs Helper Class


    using System;
    using J;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Static classification state. connectorFactories maps a UFE type to the delegate
    /// CreateConnector uses, and the list fields are loaded lazily from files.
    /// </summary>
    public static class DeviceClassifier
    {
        private static BRC primaryList;
        private static BRC secondaryList;
        private static OYD previousItemsHandler;
        private static OYD itemsHandler;
        private static PYD connectorFactory;
        /// <summary>
        /// Used as a flag set: IsTypeEnabled requires every bit of a type to be present here.
        /// </summary>
        private static UFE enabledTypes = UFE.Z | UFE.S | UFE.H | UFE.BB | UFE.B;
        private static Dictionary<UFE, PYD> connectorFactories = new Dictionary<UFE, PYD>();
        /// <summary>
        /// Serializes lazy creation of primaryList and each replacement of secondaryList.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// Needs non-zero XB and WB. For ZB 6, 8, 10, 0, 2 or 255, returns true only when LC has
        /// bit 0x4000 set and JC differs from the default BGE. The two switches apply the same
        /// test, so their order does not matter. Any other ZB, or a zero id, returns false.
        /// </summary>
        internal static bool IsSupportedInterface(WFE node)
        {
            if (node.XB != 0 && node.WB != 0)
            {
                switch (node.ZB)
                {
                    case 6:
                    case 8:
                    case 10:
                        return ((int)node.LC & 16384) == 16384 && node.JC != default(BGE);
                }
                switch (node.ZB)
                {
                    case 0:
                    case 2:
                    case 255:
                        return ((int)node.LC & 16384) == 16384 && node.JC != default(BGE);
                }
            }

            return false;
        }

        /// <summary>
        /// Tests run in order and the first that applies returns true: both ids zero, WB 3599, ZB
        /// of 1, 3, 7, 9 or 14, then for WB 1452 either a product id that GetTypeFromProductId maps
        /// to UFE.I or a short KB with a problem status, then WB 4817 with ZB 8 and XB 5190.
        /// Example: WB 1452 and XB 600 falls in 512–767, maps to UFE.I and is ignored.
        /// </summary>
        internal static bool IsIgnoredDevice(WFE node)
        {
            if (node.XB == 0 && node.WB == 0)
            {
                return true;
            }

            if (node.WB == 3599)
            {
                return true;
            }

            switch (node.ZB)
            {
                case 1:
                case 3:
                case 7:
                case 9:
                case 14:
                    return true;
            }

            if (node.WB == 1452)
            {
                if (GetTypeFromProductId(node.XB) == UFE.I)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(node.KB))
                {
                    // A KB of 40 or more characters skips the status check entirely.
                    if (node.KB.Length < 40 && HasProblemStatus(node))
                    {
                        return true;
                    }
                }
            }

            if(node.WB == 4817)
            {
                if(node.ZB == 8)
                {
                    if(node.XB == 5190)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A null node counts as having a problem; otherwise returns true when the node or any
        /// child in NC has GC equal to status 47.
        /// </summary>
        internal static bool HasProblemStatus(WFE node)
        {
            if (node == null)
            {
                return true;
            }

            if (node.GC == (ZALRELIN.Device.DeviceNodeStatus)47)
            {
                return true;
            }

            foreach (GFE child in (IEnumerable)node.NC)
            {
                if (child.GC == (ZALRELIN.Device.DeviceNodeStatus)47)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// The device must be an FFE, or the DR read fails. Short-circuiting means IsIgnoredDevice
        /// runs only when the type is enabled, and the KB check only for a node that is not
        /// ignored.
        /// </summary>
        public static bool IsSupportedDevice(EGE device)
        {
            return IsTypeEnabled((device as FFE).DR) && (!IsIgnoredDevice((WFE)device.XU) && !string.IsNullOrEmpty(device.XU.KB));
        }
        /// <summary>
        /// UFE.I never passes. A combined value passes only if all its bits are enabled, so Z
        /// combined with a flag outside the set fails.
        /// </summary>
        public static bool IsTypeEnabled(UFE type)
        {
            return type != UFE.I && ((type & enabledTypes) == type);
        }
        /// <summary>
        /// Leaves DR unchanged unless XU exists and BV accepts UFE.Z.
        /// </summary>
        internal static bool TryAssignDefaultType(EGE device)
        {
            if (device.XU != null && device.BV(UFE.Z))
            {
                (device as FFE).DR = UFE.Z;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Two independent checks can each set DR to BB: WB defined in the enum type from XIE.I
        /// together with BV(UFE.BB), and a lowercased string built from IC, MU, KU and LU that
        /// contains one of three table strings. A failed string match is logged through OUK.I. The
        /// result is true only when all three flags hold, so DR can become BB while the method
        /// returns false, and a null IC always gives false.
        /// </summary>
        internal static bool TryDetectVendorType(EGE device)
        {
            if (device.XU != null)
            {
                bool vendorDefined = false;
                bool manufacturerMatched = false;
                bool typeAssigned = false;
                vendorDefined = Enum.IsDefined(Type.GetTypeFromHandle(XIE.I()), device.XU.WB);
                if (vendorDefined)
                {
                    if (device.BV(UFE.BB))
                    {
                        (device as FFE).DR = UFE.BB;
                        typeAssigned = true;
                    }
                }
                if ((device as FFE).IC != null)
                {
                    string manufacturer = string.Format(StringTable.Get(897), (device as FFE).IC, 
                        (device as FFE).MU, (device as FFE).KU, (device as FFE).LU).ToLower().Replace(StringTable.Get(922), string.Empty);
                    if (manufacturer.Contains(StringTable.Get(925)) || manufacturer.Contains(StringTable.Get(950)) ||
                        manufacturer.Contains(StringTable.Get(961)))
                    {
                        (device as FFE).DR = UFE.BB;
                        manufacturerMatched = true;
                    }
                    else
                    {
                        OUK.I(string.Format(StringTable.Get(980), manufacturer), NUK.FB);
                    }
                }
                return vendorDefined && typeAssigned && manufacturerMatched;
            }
            return false;
        }
        /// <summary>
        /// WB defined in the enum type from WIE.I sets DR to HB; nothing else is checked.
        /// </summary>
        internal static bool TryDetectKnownProductType(EGE device)
        {
            if (device.XU != null && Enum.IsDefined(Type.GetTypeFromHandle(WIE.I()), device.XU.WB))
            {
                (device as FFE).DR = UFE.HB;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes the ItemsRequested subscription and the Z factory before re-adding them.
        /// Delegate removal matches by target and method, so the separate previousItemsHandler
        /// instance still removes an equal itemsHandler subscription, and repeated calls never
        /// stack handlers.
        /// </summary>
        internal static void UpdateFactories()
        {
            if (previousItemsHandler == null) previousItemsHandler = new OYD(ME.I);
            ItemsRequested -= previousItemsHandler;
            // Removing first keeps Dictionary.Add from throwing ArgumentException when Z is
            // already registered.
            connectorFactories.Remove(UFE.Z);
            if (IsTypeEnabled(UFE.Z))
            {
                if (itemsHandler == null) itemsHandler = new OYD(ME.I);
                ItemsRequested += itemsHandler;
                if (connectorFactory == null) connectorFactory = new PYD(ME.I);
                connectorFactories.Add(UFE.Z, connectorFactory);
            }
        }
        /// <summary>
        /// Returns null when no factory is registered for the type, which means any type other than
        /// Z, or Z while disabled.
        /// </summary>
        internal static VMK CreateConnector(UFE type, string deviceId, string name,
            BKK callback, object state)
        {
            PYD factory;
            if (connectorFactories.TryGetValue(type, out factory))
            {
                return factory(type, deviceId, name, callback, state);
            }
            return null;
        }
        /// <summary>
        /// Copying the event to a local keeps an unsubscribe on another thread from leaving it null
        /// between the check and the call.
        /// </summary>
        private static void RaiseItemsRequested(WMK owner, List<NYD> items)
        {
            OYD handler = ItemsRequested;
            if (handler != null)
            {
                handler(owner, items);
            }
        }
        /// <summary>
        /// Every subscriber appends to the same list; with no subscribers the list comes back
        /// empty.
        /// </summary>
        internal static List<NYD> GetItems(WMK owner)
        {
            List<NYD> result = new List<NYD>();
            RaiseItemsRequested(owner, result);
            return result;
        }
        public static UFE EnabledTypes
        {
            get
            {
                return enabledTypes;
            }
            // Only a real change does anything: it refreshes the factories, then calls IHE.Z(null,
            // XHE.I) when IHE.I is true.
            set
            {
                if (value != enabledTypes)
                {
                    enabledTypes = value;
                    UpdateFactories();
                    if (IHE.I)
                    {
                        IHE.Z(null, XHE.I);
                    }
                }
            }
        }


        /// <summary>
        /// Ranges are tested in order and the first hit wins, with UFE.S as the fallback. Examples:
        /// 4705 gives B, 4800 gives S from 4752–4863, 700 gives I, 5000 gives S by default.
        /// </summary>
        internal static UFE GetTypeFromProductId(int productId)
        {
            if (productId >= 4704 && productId <= 4711)
            {
                return UFE.B;
            }
            if (productId >= 4864 && productId <= 4867)
            {
                return UFE.B;
            }
            if (productId >= 4752 && productId <= 4863)
            {
                return UFE.S;
            }
            if (productId >= 512 && productId < 768)
            {
                return UFE.I;
            }
            if (productId >= 4096 && productId < 4102)
            {
                return UFE.I;
            }
            if (productId == 5376)
            {
                return UFE.I;
            }
            if (productId >= 33280 && productId <= 33535 || productId == 33536 || productId >= 34050 && productId <= 34065)
            {
                return UFE.I;
            }
            return UFE.S;
        }
        internal static bool AdjustType(EGE device, GFE node)
        {
            if ((device as FFE).DR == UFE.S && node.WB != 1452)
            {
                (device as FFE).DR = UFE.Z;
                return true;
            }
            if ((device as FFE).DR == UFE.Z && ((node.WB == 1118 || node.WB == 1057) &&
                TryDetectVendorType(device)))
            {
                (device as FFE).DR = UFE.BB;
                return true;
            }
            if ((device as FFE).DR == UFE.I && (node.WB == 1245 && node.XB >= 36864 && node.XB <= 40959 || node.WB == 1154 && node.XB >= 1280 && node.XB <= 4095))
            {
                (device as FFE).DR = UFE.Z;
                return true;
            }
            if ((device as FFE).DR == UFE.BB && !TryDetectVendorType(device))
            {
                (device as FFE).DR = UFE.I;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Checks and creates under syncLock, so concurrent callers build only one primary BRC,
        /// from LRC.Z combined with a table file name.
        /// </summary>
        private static void EnsurePrimaryList()
        {
            lock (syncLock)
            {
                if (primaryList == null)
                {
                    primaryList = new BRC(Path.Combine(LRC.Z, StringTable.Get(1083)));
                }
            }
        }
        /// <summary>
        /// Keys come from table format strings holding the vendor alone, or the vendor and product.
        /// The primary list is searched first. On a miss, secondaryList is rebuilt from LRC.I on
        /// every call and searched in the same section.
        /// </summary>
        public static bool IsListed(int vendorId, int productId)
        {
            string vendorKey = string.Format(StringTable.Get(1104), vendorId);
            string productKey = string.Format(StringTable.Get(1125), vendorId, productId);
            EnsurePrimaryList();
            if (primaryList.AB(StringTable.Get(1168), vendorKey, false) || primaryList.AB(StringTable.Get(1168), productKey, false))
            {
                return true;
            }
            lock (syncLock)
            {
                secondaryList = new BRC(Path.Combine(LRC.I, StringTable.Get(1083)));
            }
            return secondaryList.AB(StringTable.Get(1168), vendorKey, false) || secondaryList.AB(StringTable.Get(1168), productKey, false);
        }
        /// <summary>
        /// Searches only the primary list, in a different section from IsListed.
        /// </summary>
        public static bool IsListedInAlternateSection(int vendorId, int productId)
        {
            string vendorKey = string.Format(StringTable.Get(1104), vendorId);
            string productKey = string.Format(StringTable.Get(1125), vendorId, productId);
            EnsurePrimaryList();
            return primaryList.AB(StringTable.Get(1183), vendorKey, false) || primaryList.AB(StringTable.Get(1183), productKey, false);
        }

        /// <summary>
        /// Subscribers add their items to the list that GetItems passes in.
        /// </summary>
        public static event OYD ItemsRequested;

    }

    #endregion

    #region DEVICE.cs 

    public static class DeviceManager
    {
        /// <summary>
        /// 537 is 0x0219, the Windows WM_DEVICECHANGE message value.
        /// </summary>
        public const int WmDeviceChange = 537;
        private static ConnectedDeviceCollection devices;
        /// <summary>
        /// Written by OnScanCompleted each time a scan finishes.
        /// </summary>
        private static bool scanResult;
        private static JHE arrivalHandler;
        private static JHE removalHandler;
        private static JHE changeHandler;
        private static BKK scanCompletedHandler;
        private static EventHandler connectionEventHandler;
        public static MMK StartScan(BKK callback, object state)
        {
            return StartScan(false, callback, state);
        }
        /// <summary>
        /// Builds the task and starts it with FB before returning it, so the returned task is
        /// already running.
        /// </summary>
        public static MMK StartScan(bool refresh, BKK callback, object state)
        {
            RLK scanTask = CreateScanTask(refresh, callback, state);
            scanTask.FB();
            return scanTask;
        }
        /// <summary>
        /// The static completion handler is created once and combined ahead of the caller's
        /// callback; Delegate.Combine keeps that order, so ScanResult is updated before the
        /// caller's callback runs, and a null callback leaves only the handler.
        /// </summary>
        public static RLK CreateScanTask(bool refresh, BKK callback, object state)
        {
            if ((object)scanCompletedHandler == null) { scanCompletedHandler = new BKK(OnScanCompleted); }
            return IHE.bi(refresh, OIE.I(System.Delegate.Combine(scanCompletedHandler, callback)), state);
        }
        private static void OnScanCompleted(object sender, CKK e)
        {
            scanResult = ((ONK)e).GB;
        }
        public static void SetOption(bool value)
        {
            IHE.I(value);
        }
        public static bool Register(System.Runtime.InteropServices.HandleRef handle)
        {
            return IHE.I(handle);
        }
        public static void ProcessMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            IHE.I(message, wParam, lParam);
        }
        /// <summary>
        /// The lookup, creation, add and event all happen under the collection lock, so
        /// DeviceConnected handlers run while the lock is held. When a device with the same IMEI
        /// already exists, the return value stays FJE.I rather than that device.
        /// </summary>
        public static LMH AddDevice(string deviceId, string manufacturer, string name, string imei, UFE type)
        {
            LMH result = FJE.I;
            lock (devices.SyncRoot)
            {
                LMH existing = devices.FindByImei(imei, YYD.AB);
                if (existing == null)
                {
                    if (DeviceClassifier.IsTypeEnabled(type))
                    {
                        result = CreateDevice(deviceId, manufacturer, name, imei, type);
                        if (result != null)
                        {
                            devices.Add(result);
                            RaiseConnected(result);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only UFE.Z builds a device; every other type returns FJE.I. A leading manufacturer is
        /// trimmed from the name, e.g. "Acme Phone X" with "Acme" becomes "Phone X".
        /// </summary>
        private static LMH CreateDevice(string deviceId, string manufacturer, string name, string imei, UFE type)
        {
            LMH device = FJE.I;
            switch (type)
            {
                case UFE.Z:
                    if (name != null && manufacturer != null)
                    {
                        if (name.StartsWith(manufacturer))
                        {
                            name = name.Substring(manufacturer.Length).Trim();
                        }
                    }
                    UE connection = new UE(deviceId, manufacturer, name, imei);
                    // One handler instance is shared by all connections.
                    if (connectionEventHandler == null)
                    {
                        connectionEventHandler = new EventHandler(OnConnectionEvent);
                    }
                    ((GYD)connection).WD += connectionEventHandler;
                    device = CreateMobileDevice((RYD)connection);
                    // Stored on the connection, as HandleArrival does, so OnConnectionEvent finds it.
                    ((System.ComponentModel.Design.IServiceContainer)connection).AddService(Type.GetTypeFromHandle(DJE.I()), device);
                    break;
            }
            return device;
        }
        /// <summary>
        /// Resolves the sender to a connection with YHE.I, reads back the device registered on it
        /// and removes it with a disconnect event.
        /// </summary>
        private static void OnConnectionEvent(object sender, EventArgs e)
        {
            RYD connection = YHE.I(sender);
            if (connection != null)
            {
                LMH device = EJE.I(((System.IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DJE.I())));
                if (device != null)
                {
                    RemoveAndNotify(device);
                }
            }
        }

        /// <summary>
        /// Finds the device through the connection's ZD node.
        /// </summary>
        private static void HandleRemoval(RYD connection)
        {
            LMH device = devices.Find(connection.ZD);
            if (device != null)
            {
                RemoveAndNotify(device);
            }
        }
        /// <summary>
        /// An already-registered device is reused, so a repeated arrival does not build a new
        /// object. Otherwise the builder is chosen from DR: S or B with a GU of 40 or more
        /// characters gives a composite device, shorter ones the Android device. Any other type
        /// leaves device null and nothing is added.
        /// </summary>
        private static void HandleArrival(RYD connection)
        {
            LMH device = EJE.I(((System.IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DJE.I())));
            if (device == null)
            {
                TFE node = connection.ZD;
                switch (node.DR)
                {
                    case UFE.Z:
                        device = CreateMobileDevice(connection);
                        break;
                    case UFE.S:
                    case UFE.B:
                        if (node.GU.Length >= 40)
                        {
                            device = CreateCompositeDevice(connection);
                            break;
                        }
                        device = CreateAndroidDevice(connection);
                        break;
                    case UFE.H:
                        device = CreateIPodDevice(connection);
                        break;
                    case UFE.BB:
                        device = CreateSymbianDevice(connection);
                        break;
                }
                if (device != null)
                {
                    ((System.ComponentModel.Design.IServiceContainer)connection).AddService(Type.GetTypeFromHandle(DJE.I()), device);
                }
            }
            if (device != null)
            {
                AddAndNotify(device);
            }
        }
        /// <summary>
        /// Disposes the registered device without removing it from Devices.
        /// </summary>
        private static void DisposeDevice(RYD connection)
        {
            LMH device = EJE.I(((System.IServiceProvider)connection).GetService(Type.GetTypeFromHandle(DJE.I())));
            if (device != null)
            {
                ((System.IDisposable)device).Dispose();
            }
        }
        private static LMH CreateMobileDevice(RYD connection)
        {
            PE mobileDevice = CJE.I(connection);
            UF connectedDevice = new UF(mobileDevice);
            return connectedDevice;
        }
        private static LMH CreateCompositeDevice(RYD connection)
        {
            WYE composite = BJE.I(connection);
            LMH connectedCompositeDevice = new CNF(composite);
            return connectedCompositeDevice;
        }
        private static LMH CreateAndroidDevice(RYD connection)
        {
            LYF connectedAndroid = new LYF(QIE.I(connection));
            return connectedAndroid;
        }
        private static LMH CreateSymbianDevice(RYD connection)
        {
            AEL accessory = AJE.I(connection);
            YAL connectedSymbianDevice = new YAL(accessory);
            return connectedSymbianDevice;
        }
        private static LMH CreateIPodDevice(RYD connection)
        {
            JEK connectediPod = new JEK(ZIE.I(connection));
            return connectediPod;
        }
        /// <summary>
        /// Adding before raising lets DeviceConnected handlers already see the device in Devices.
        /// </summary>
        private static void AddAndNotify(LMH device)
        {
            devices.Add(device);
            RaiseConnected(device);
        }
        /// <summary>
        /// The Remove result is ignored, so the disconnect event fires even for a device that was
        /// not in the collection.
        /// </summary>
        private static void RemoveAndNotify(LMH device)
        {
            devices.Remove(device);
            RaiseDisconnected(device);
        }
        /// <summary>
        /// Connect events are dropped while IsSuspended is true; disconnect events are not.
        /// </summary>
        private static void RaiseConnected(LMH device)
        {
            if (!IsSuspended)
            {
                QHE handler = DeviceConnected;
                if (handler != null)
                {
                    handler(device);
                }
            }
        }
        private static void RaiseDisconnected(LMH device)
        {
            QHE handler = DeviceDisconnected;
            if (handler != null)
            {
                handler(device);
            }
        }
        public static ConnectedDeviceCollection Devices
        {
            get
            {
                return devices;
            }
        }
        public static bool ScanResult
        {
            get
            {
                return scanResult;
            }
        }
        public static bool IsSuspended
        {
            get
            {
                return IHE.Z;
            }
        }
        public static event QHE DeviceConnected;
        public static event QHE DeviceDisconnected;
    }

    #endregion



    #region CONNECTED DEVICES

    /// <summary>
    /// Same locking pattern as the other wrappers, over LMH devices; only internal code can create
    /// one.
    /// </summary>
    public sealed class ConnectedDeviceCollection : System.Collections.ICollection, System.Collections.IEnumerable
    {
        private System.Collections.Generic.List<LMH> devices;
        internal ConnectedDeviceCollection()
        {
            devices = new System.Collections.Generic.List<LMH>();
        }

        public int Add(LMH device)
        {
            lock (SyncRoot)
            {
                int index = devices.Count;
                devices.Add(device);
                return index;
            }
        }

        public bool Remove(LMH device)
        {
            lock (SyncRoot)
            {
                return devices.Remove(device);
            }
        }

        public void RemoveAt(int index)
        {
            lock (SyncRoot)
            {
                devices.RemoveAt(index);
            }
        }

        /// <summary>
        /// Compares the connection's ZD node with each device's AC.ZD.
        /// </summary>
        public LMH Find(RYD connection)
        {
            return Find(connection.ZD);
        }

        /// <summary>
        /// Equals is called on node, which therefore must be non-null; a miss returns FJE.I.
        /// </summary>
        public LMH Find(TFE node)
        {
            lock (SyncRoot)
            {
                foreach (LMH device in this)
                {
                    if (((object)node).Equals((object)device.AC.ZD))
                    {
                        return device;
                    }
                }

                return FJE.I;
            }
        }

        /// <summary>
        /// A null or empty imei returns null without scanning. Devices with an empty NC.IMEI are
        /// skipped, and the comparison ignores case. A miss returns null, unlike Find.
        /// </summary>
        public LMH FindByImei(string imei, YYD idType)
        {
            lock (SyncRoot)
            {
                if (!string.IsNullOrEmpty(imei))
                {
                    foreach (LMH device in this)
                    {
                        if (!string.IsNullOrEmpty(device.NC.IMEI))
                        {
                            if (string.Compare(imei, device.NC.IMEI, true) == 0)
                            {
                                return device;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public void CopyTo(System.Array array, int index)
        {
            lock (SyncRoot)
            {
                ((System.Collections.ICollection)devices).CopyTo(array, index);
            }
        }
        public int Count
        {
            get
            {
                return devices.Count;
            }
        }
        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }
        public LMH[] ToArray()
        {
            lock (SyncRoot)
            {
                return devices.ToArray();
            }
        }
        public object SyncRoot
        {
            get
            {
                return ((System.Collections.ICollection)devices).SyncRoot;
            }
        }
        /// <summary>
        /// Live enumerator; see the locking note on the other collections.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return (System.Collections.IEnumerator)devices.GetEnumerator();
        }
        public LMH this[int index]
        {
            get
            {
                return devices[index];
            }
            set
            {
                devices[index] = value;
            }
        }
    }
    #endregion
}
namespace A
{
    using System;
    using J;

internal class DeviceScanTask : RLK
	{
		private bool refresh;
        private System.Collections.Generic.List<string> deviceIds;

        public DeviceScanTask(bool refresh, BKK callback, object state)
			: base(callback, state)
		{
			this.refresh = refresh;
		}
		public static readonly TMK TaskType = new KNK();
		/// <summary>
		/// Always returns false, since result is never changed.
		/// </summary>
		protected override bool I(object state)
		{
			bool result = false;
            if (refresh)
            {
                // The refresh runs before the identifiers are collected, so the list reflects the
                // refreshed state.
                KE(XDE.AB(string.Empty));
            }
			OUK.I(StringTable.Get(1190), NUK.Z);
			deviceIds = NCE.I();
			return result;
		}
		public override object DB
		{
			get
			{
				return deviceIds;
			}
		}
		public System.Collections.Generic.List<string> DeviceIds
		{
			get
			{
				return deviceIds;
			}
		}
	}
}

/*
 * Tracks USB connections and decides which attached devices the library handles and as which
 * platform. A lock-guarded connection list reuses an entry found by class GUID, and optionally by
 * instance id, and refreshes it instead of adding a duplicate. The static helper filters raw
 * DeviceInfo records by vendor, product and class codes, assigns the Android, Windows Phone or
 * Symbian type, corrects a type once the connection is known, and reads ini settings for known or
 * special vendor and product pairs. The DeviceTypes mask sets which types are valid; changing it
 * rebuilds the Android sync and connect callbacks and refreshes a running monitor.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Collections;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Internal list of connections that uses the same SyncRoot locking as the public collections.
    /// </summary>
    internal sealed class ConnectionCollection : ICollection, IEnumerable
    {
        private List<MobileConnection> _connections;

        public ConnectionCollection() 
        {
            _connections = new List<MobileConnection>();
        }

        /// <summary>
        /// Finds or creates under one lock. An existing connection that matches the class GUID is
        /// kept alive and returned; otherwise a new one is built from the GUID and appended.
        /// Holding the lock across both steps stops two callers from adding the same GUID twice.
        /// The inner Find re-enters the same lock, which Monitor allows.
        /// </summary>
        public MobileConnection Add(string classGuid)
        {
            lock (SyncRoot)
            {
                MobileConnection mobileConnection = Find(classGuid);
                if (null == mobileConnection)
                {
                    mobileConnection = new MobileConnection(classGuid);
                    _connections.Add(mobileConnection);
                }
                else
                {
                    mobileConnection.KeepAlive();
                }

                return mobileConnection;
            }
        }

        /// <summary>
        /// Appends every time and returns the new position, unlike Add(string), which reuses an
        /// existing entry.
        /// </summary>
        public int Add(MobileConnection connection)
        {
            lock (SyncRoot)
            {
                int index = _connections.Count;
                _connections.Add(connection);

                return index;
            }
        }

        public bool Remove(MobileConnection connection)
        {
            lock (SyncRoot)
            {
                return _connections.Remove(connection);
            }
        }

        /// <summary>
        /// Returns the first connection whose ClassGuid equals the argument, ignoring case. Unless
        /// DeviceOptions.IgnoreInstanceId is set, the instance id extracted from the argument must
        /// also equal the stored InstanceId. When extraction yields null or empty, the GUID match
        /// alone is enough.
        /// </summary>
        public MobileConnection Find(string classGuid)
        {
            lock (SyncRoot)
            {
                foreach (MobileConnection mobileConnection in this)
                {
                    if (string.Equals(mobileConnection.ClassGuid, classGuid, System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (!DeviceOptions.IgnoreInstanceId)
                        {
                            string instanceId = DeviceIdHelper.GetInstanceId(classGuid);
                            if (!string.IsNullOrEmpty(instanceId))
                            {
                                // The stored InstanceId is compared with the extracted instanceId.
                                // A mismatch skips to the next entry rather than returning null.
                                if (!string.Equals(mobileConnection.InstanceId, instanceId, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                            }
                        }
                        // Reached when instance ids are ignored, when none could be extracted, or
                        // when they matched.
                        return mobileConnection;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Looks up the stored entry that equals the given one by the argument's Equals, and
        /// returns the stored instance rather than the argument.
        /// </summary>
        public MobileConnection Find(MobileConnection connection)
        {
            lock (SyncRoot)
            {
                foreach (MobileConnection mobileConnection in this)
                {
                    if (connection.Equals(mobileConnection))
                    {
                        return mobileConnection;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Compares ClassGuid only. Unlike Find(string), it never compares the instance id, so it
        /// can return true where Find returns null.
        /// </summary>
        public bool Contains(string classGuid)
        {
            lock (SyncRoot)
            {
                foreach (MobileConnection mobileConnection in this)
                {
                    if (string.Equals(mobileConnection.ClassGuid, classGuid, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void CopyTo(System.Array array, int index)
        {
            lock (SyncRoot)
            {
                ((ICollection)_connections).CopyTo(array, index);
            }
        }

        public int Count
        {
            get
            {
                return _connections.Count;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        public MobileConnection[] ToArray()
        {
            lock (SyncRoot)
            {
                return _connections.ToArray();
            }
        }

        public object SyncRoot
        {
            get
            {
                return ((ICollection)_connections).SyncRoot;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _connections.GetEnumerator();
        }

        public MobileConnection this[int index]
        {
            get
            {
                return _connections[index];
            }
            set
            {
                _connections[index] = value;
            }
        }
    }

    /// <summary>
    /// Static state shared by all callers: the lazily loaded settings files, the mask of enabled
    /// types and the connect callback for each type.
    /// </summary>
    public static class DeviceHelper
    {
        /// <summary>
        /// _settings is loaded once from the application directory; _userSettings is replaced with
        /// a new file from the user data directory on each IsKnownDevice call that gets that far.
        /// </summary>
        private static IniFile _settings;
        private static IniFile _userSettings;
        /// <summary>
        /// Mask of enabled types, starting with five flags. IsValidDeviceType accepts a type only
        /// when every bit it has lies inside this mask.
        /// </summary>
        private static DeviceType _deviceType = DeviceType.AndroidDevice | DeviceType.IosDevice | DeviceType.WinPhoneBackupDevice | DeviceType.WindowsPhoneDevice | DeviceType.IPodDevice;
        /// <summary>
        /// Mobile device connect Callback
        /// </summary>
        private static Dictionary<DeviceType, DeviceConnectCallback> DeviceConnectDictionary = new Dictionary<DeviceType, DeviceConnectCallback>();
        /// <summary>
        /// Guards the creation of both settings files.
        /// </summary>
        private readonly static object ReadLock = new object();

        /// <summary>
        /// A device counts as a phone only if its vendor and product ids are both nonzero, its
        /// class passes IsMobileInterface, the 16384 bit of Capabilities is set and its speed is
        /// known. For example, class 0x02 with that bit set but Speed Unknown returns false.
        /// </summary>
        internal static bool IsPhone(DeviceInfo info)
        {
            if (info.ProductId != 0 && info.VendorId != 0 && IsMobileInterface(info))
            {
                return ((((int)info.Capabilities & 16384) == 16384) && (info.Speed != UsbSpeed.Unknown));                
            }

            return false;
        }

        /// <summary>
        /// Determines whether the USB class of this device is one used by mobile devices
        /// </summary>
        /// <param name="info">The DeviceInfo</param>
        private static bool IsMobileInterface(DeviceInfo info)
        {
            bool isMobileInterface = false;
            int deviceClass = info.DeviceClass;
            // Any class code outside the seven listed leaves the result false.
            switch (deviceClass)
            {
                case 0x00:
                case 0x02:
                case 0x06:
                case 0x08:
                case 0x0A:
                case 0xFE:
                case 0xFF:
                {
                    isMobileInterface = true;
                }
                break;
            }

            return isMobileInterface;
        }

        /// <summary>
        /// Determines whether the USB class of this device is one used by peripherals
        /// </summary>
        /// <param name="info">The DeviceInfo</param>
        private static bool IsPeripheralInterface(DeviceInfo info)
        {
            // The peripheral codes and the mobile codes do not overlap, so a class code can
            // satisfy at most one of the two tests.
            switch (info.DeviceClass)
            {
                case 0x01:
                case 0x03:
                case 0x07:
                case 0x09:
                case 0x0E:
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Judges a composite device by its direct children: true only when at least one child has
        /// a peripheral class and none has a mobile class. Children with classes 0x03 and 0xFF give
        /// false, children with 0x03 and 0x01 give true, and a device with no children gives false.
        /// </summary>
        private static bool IsPeripheralDevice(DeviceInfo info)
        {
            bool hasPeripheralInterface = false;
            bool hasMobileInterface = false;
            foreach (DeviceInfo child in info.Children)
            {
                if (IsPeripheralInterface(child))
                {
                    hasPeripheralInterface = true;
                }
                else if (IsMobileInterface(child))
                {
                    hasMobileInterface = true;
                }
            }

            return hasPeripheralInterface && !hasMobileInterface;
        }

        /// <summary>
        /// The checks run in order, and the first one that hits ignores the device: zero vendor and
        /// product, the 0xE0F vendor or a resource-named device class, a peripheral class on the
        /// device itself, a peripheral-only set of children, then the vendor-specific rules below.
        /// </summary>
        internal static bool IsIgnoredDevice(DeviceInfo info)
        {
            if (info.ProductId == 0 && info.VendorId == 0)
            {
                return true;
            }

            if ((info.VendorId == 0xE0F) || string.Equals(DeviceIdHelper.GetDeviceName(info.ClassGuid), Resources.Resource.Keyword897, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (IsPeripheralInterface(info))
            {
                return true;
            }

            if (IsPeripheralDevice(info))
            {
                return true;
            }

            // For vendor 0x5AC, product ids that GetAppleDeviceType maps to None are ignored. An
            // instance id shorter than 40 characters also ignores the device when the device or a
            // child is held for eject.
            if (info.VendorId == 0x5AC)
            {
                if (GetAppleDeviceType(info.ProductId) == DeviceType.None)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(info.InstanceId) && (info.InstanceId.Length < 40))
                {
                    if (IsHeldForEject(info))
                    {
                        return true;
                    }
                }
            }

            // This one vendor and product pair is ignored only when its device class is 8.
            if ((info.VendorId == 0x12D1) && (info.DeviceClass == 8) && (info.ProductId == 0x1446))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null info counts as held, so callers treat it as ignorable. Otherwise, the node itself
        /// or any direct child in HeldForEject status gives true; grandchildren are not examined.
        /// </summary>
        internal static bool IsHeldForEject(DeviceInfo info)
        {
            if (null == info)
            {
                return true;
            }
            if (DeviceNodeStatus.HeldForEject == info.Status)
            {
                return true;
            }
            foreach (DeviceInfo connect in info.Children)
            {
                if (DeviceNodeStatus.HeldForEject == connect.Status)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Supported means an enabled type, not ignored, and a non-empty instance id. The ignore
        /// check runs only after the type check passes.
        /// </summary>
        public static bool IsSupportedDevice(MobileDevice device)
        {
            bool result;
            if (IsValidDeviceType(device.DeviceType) && !IsIgnoredDevice(device.DeviceInfo))
            {
                result = !string.IsNullOrEmpty(device.DeviceInfo.InstanceId);
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Bitwise subset test. With the mask AndroidDevice|IosDevice, AndroidDevice passes and
        /// AndroidDevice|WindowsPhoneDevice fails because one bit lies outside. None is rejected
        /// explicitly because 0 is a subset of any mask.
        /// </summary>
        public static bool IsValidDeviceType(DeviceType deviceType)
        {
            return deviceType != DeviceType.None && (deviceType & _deviceType) == deviceType;
        }

        /// <summary>
        /// Filter the Android device.
        /// </summary>
        /// <return> Return True if filter success, else return False
        /// </return>
        internal static bool FilterAndroidDevice(MobileDevice device)
        {
            // DeviceType is assigned only when SetDeviceType returns true for AndroidDevice. A
            // null DeviceInfo returns false without calling it.
            if ((device.DeviceInfo != null) && device.SetDeviceType(DeviceType.AndroidDevice))
            {
                device.DeviceType = DeviceType.AndroidDevice;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Filter Windows Phone device
        /// </summary>
        /// <return> 
        /// Return True if filter success, else return False
        /// </return>
        internal static bool FilterWindowsPhoneDevice(MobileDevice device)
        {
            // Returns true only when all three tests pass: VendorId is defined in
            // WindowsPhoneVendor, SetDeviceType returns true for WindowsPhoneDevice, and the
            // description text matches a resource keyword. Each passing test sets DeviceType on
            // its own, so an unknown vendor with a matching description leaves DeviceType as
            // WindowsPhoneDevice while the method returns false.
            if (device.DeviceInfo != null)
            {
                bool isKnownVendor = false;
                bool matchesDescription = false;
                bool isAccepted = false;
                isKnownVendor = Enum.IsDefined(typeof(WindowsPhoneVendor), device.DeviceInfo.VendorId);
                if (isKnownVendor)
                {
                    if (device.SetDeviceType(DeviceType.WindowsPhoneDevice))
                    {
                        device.DeviceType = DeviceType.WindowsPhoneDevice;
                        isAccepted = true;
                    }
                }
                if (null != device.Description)
                {
                    // Description, friendly name, manufacturer and service are joined through a
                    // resource format string, lowercased, and stripped of one resource substring
                    // before the search for any of three resource keywords. A miss is logged as a
                    // warning.
                    string description = string.Format(Resources.Resource.Keyword906, device.Description, 
                        device.FriendlyName, device.Manufacturer, device.Service);
                    description = description.ToLower().Replace(Resources.Resource.Keyword931, string.Empty);
                    if (description.Contains(Resources.Resource.Keyword934) || description.Contains(Resources.Resource.Keyword959) || description.Contains(Resources.Resource.Keyword970))
                    {
                        device.DeviceType = DeviceType.WindowsPhoneDevice;
                        matchesDescription = true;
                    }
                    else
                    {
                        Log.OutPut(string.Format(Resources.Resource.Keyword989, description), LogLevel.Warning);
                    }
                }
                return isKnownVendor && isAccepted && matchesDescription;
            }

            return false;
        }

        internal static bool FilterSymbianDevice(MobileDevice device)
        {
            // Membership of the vendor id in SymbianVendor alone decides; SetDeviceType is not
            // called.
            if ((device.DeviceInfo != null) && Enum.IsDefined(typeof(SymbianVendor), device.DeviceInfo.VendorId))
            {
                device.DeviceType = DeviceType.SymbianDevice;

                return true;
            }

            return false;
        }

        #region TransientDevice filter

        /// <summary>
        /// Removes the Android handlers first so that repeated calls do not stack them. It then
        /// re-adds the sync handler and the connect callback only if AndroidDevice is enabled. The
        /// earlier Remove also keeps Dictionary.Add from throwing on a duplicate key.
        /// </summary>
        internal static void UpdateDeviceCallbacks()
        {
            DeviceSync -= AndroidDeviceHandler.OnSync;
            DeviceConnectDictionary.Remove(DeviceType.AndroidDevice);

            if (IsValidDeviceType(DeviceType.AndroidDevice))
            {
                DeviceSync += AndroidDeviceHandler.OnSync;
                DeviceConnectDictionary.Add(DeviceType.AndroidDevice, AndroidDeviceHandler.OnConnect);
            }
        }

        /// <summary>
        /// Dispatches to the connect callback registered for the type. A type with no entry,
        /// including AndroidDevice while it is disabled, returns null.
        /// </summary>
        internal static TransientDevice FilterTransientDevice(DeviceType deviceType, string deviceId, string serialNumber, SyncCompletedHandler callback, object parameter)
        {
            DeviceConnectCallback deviceConnectCallback;
            if (DeviceConnectDictionary.TryGetValue(deviceType, out deviceConnectCallback))
            {
                return deviceConnectCallback(deviceType, deviceId, serialNumber, callback, parameter);
            }

            return null;
        }

        /// <summary>
        /// Copies the event to a local before invoking it, so a handler removed between the null
        /// check and the call cannot turn into a null invoke.
        /// </summary>
        private static void FilterTransientDeviceSyncCallback(TransientDeviceInfo deviceInfo, System.Collections.Generic.List<DeviceDescriptor> driverList)
        {
            DeviceSyncCallback deviceSyncCallback = DeviceSync;
            if (null != deviceSyncCallback)
            {
                deviceSyncCallback(deviceInfo, driverList);
            }            
        }

        /// <summary>
        /// Every subscribed sync handler receives the same new list to add descriptors to, and the
        /// filled list is returned. With no subscribers, the list comes back empty.
        /// </summary>
        internal static System.Collections.Generic.List<DeviceDescriptor> FilterTransientDeviceSyncCallback(TransientDeviceInfo deviceInfo)
        {
            System.Collections.Generic.List<DeviceDescriptor> driverList = new System.Collections.Generic.List<DeviceDescriptor>();
            FilterTransientDeviceSyncCallback(deviceInfo, driverList);

            return driverList;
        }
        #endregion

        /// <summary>
        /// Setting a different mask rebuilds the Android callbacks before it refreshes a started
        /// monitor, so the refresh sees the new callbacks. Setting the same value does nothing.
        /// </summary>
        public static DeviceType DeviceTypes
        {
            get
            {
                return _deviceType;
            }
            set
            {
                if (value != _deviceType)
                {
                    _deviceType = value;
                    UpdateDeviceCallbacks();
                    if (DeviceMonitor.IsStarted)
                    {
                        DeviceMonitor.Refresh(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the device type of an Apple device from its USB product id
        /// </summary>
        internal static DeviceType GetAppleDeviceType(int productId)
        {
            // The ranges do not overlap, and any id they miss defaults to IosDevice. For example,
            // 0x12A8 returns IosDevice, 0x1301 returns IPodDevice, 0x0250 returns None, and 0x1400
            // matches no range and returns IosDevice. A None result makes IsIgnoredDevice ignore
            // the device.
            if (productId >= 0x1260 && productId <= 0x1267)
            {
                return DeviceType.IPodDevice;
            }

            if (productId >= 0x1300 && productId <= 0x1303)
            {
                return DeviceType.IPodDevice;
            }

            if (productId >= 0x1290 && productId <= 0x12FF)
            {
                return DeviceType.IosDevice;
            }

            if (productId >= 0x200 && productId < 0x300)
            {
                return DeviceType.None;
            }

            if (productId >= 0x1000 && productId < 0x1006)
            {
                return DeviceType.None;
            }

            if (productId == 0x1500)
            {
                return DeviceType.None;
            }

            if (productId >= 0x8200 && productId <= 0x82FF)
            {
                return DeviceType.None;
            }

            if ((productId >= 0x8502 && productId <= 0x8511) || productId == 0x8300)
            {
                return DeviceType.None;
            }

            return DeviceType.IosDevice;
        }

        /// <summary>
        /// Corrects the device type of the specified mobile device using its connection
        /// </summary>
        /// <param name="device">The specified device</param>
        /// <param name="connection">The connection of the device</param>
        /// <return>
        /// True if the device type was changed
        /// </return>
        internal static bool UpdateDeviceType(MobileDevice device, MobileConnection connection)
        {
            // The corrections are tried in order, and the first one that applies returns true.
            // Here an IosDevice whose connection vendor is not 0x5AC becomes AndroidDevice.
            if (device.DeviceType == DeviceType.IosDevice && connection.VendorId != 0x5AC)
            {
                device.DeviceType = DeviceType.AndroidDevice;
                return true;
            }

            // An Android device on vendor 0x45E or 0x421 becomes WindowsPhoneDevice only if
            // FilterWindowsPhoneDevice passes; otherwise it falls through to the later checks.
            if (device.DeviceType == DeviceType.AndroidDevice && (connection.VendorId == 0x45E || connection.VendorId == 0x421))
            {
                if (FilterWindowsPhoneDevice(device))
                {
                    device.DeviceType = DeviceType.WindowsPhoneDevice;
                    return true;
                }
            }

            if (device.DeviceType == DeviceType.None)
            {
                // An untyped device on either of two vendor and product ranges is promoted to
                // Android; for example, vendor 0x482 with product 0x600.
                if ((connection.VendorId == 0x4DD && connection.ProductId >= 0x9000 && connection.ProductId <= 0x9FFF)
                    || (connection.VendorId == 0x482 && connection.ProductId >= 0x500 && connection.ProductId <= 0xFFF))
                {
                    device.DeviceType = DeviceType.AndroidDevice;
                    return true;
                }
            }

            // A Windows Phone that fails the filter is set back to None.
            if (device.DeviceType == DeviceType.WindowsPhoneDevice && !FilterWindowsPhoneDevice(device))
            {
                device.DeviceType = DeviceType.None;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lazy creation under the lock, so concurrent first calls build the application settings
        /// file only once.
        /// </summary>
        private static void EnsureSettingsLoaded()
        {
            lock (ReadLock)
            {
                if (_settings == null)
                {
                    _settings = new IniFile(Path.Combine(AppPaths.ApplicationDirectory, Resources.Resource.Keyword1092));
                }
            }
        }

        /// <summary>
        /// Builds two keys, one for the vendor and one for the vendor and product pair, and looks
        /// both up in the same section. It checks the application settings first, then the user
        /// settings file. Either key set to true in either file gives true; missing keys default to
        /// false.
        /// </summary>
        public static bool IsKnownDevice(int vendorId, int productId)
        {
            string vendorKey = string.Format(Resources.Resource.Keyword1113, vendorId);
            string deviceKey = string.Format(Resources.Resource.Keyword1134, vendorId, productId);
            EnsureSettingsLoaded();
            if (_settings.ReadBool(Resources.Resource.Keyword1177, vendorKey, false) || _settings.ReadBool(Resources.Resource.Keyword1177, deviceKey, false))
            {
                return true;
            }

            lock (ReadLock)
            {
                // A new IniFile is assigned on every call that reaches this point, inside the lock
                // that guards the settings fields.
                _userSettings = new IniFile(Path.Combine(AppPaths.UserDataDirectory, Resources.Resource.Keyword1092));
            }

            if (_userSettings.ReadBool(Resources.Resource.Keyword1177, vendorKey, false) || _userSettings.ReadBool(Resources.Resource.Keyword1177, deviceKey, false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same two-key lookup as IsKnownDevice but under a different section, and only in the
        /// application settings.
        /// </summary>
        public static bool IsSpecialDevice(int vendorId, int productId)
        {
            string vendorKey = string.Format(Resources.Resource.Keyword1113, vendorId);
            string deviceKey = string.Format(Resources.Resource.Keyword1134, vendorId, productId);
            EnsureSettingsLoaded();
            if (_settings.ReadBool(Resources.Resource.Keyword1192, vendorKey, false) || _settings.ReadBool(Resources.Resource.Keyword1192, deviceKey, false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raised through FilterTransientDeviceSyncCallback; UpdateDeviceCallbacks adds and removes
        /// the Android handler on it.
        /// </summary>
        public static event DeviceSyncCallback DeviceSync;
    }
}

/*
 * Turns connection events from ConnectionHub into IMobileDevice objects, keeps them in one shared
 * DeviceList, and raises its own insert, remove and dispose events. The static constructor creates
 * the list and subscribes to the hub, so incoming connections are handled from the first use of
 * the class on. USB-style connections arrive through OnConnectionInserted, which builds a device
 * for the platform and attaches it to the connection as a service. Later lookups from a
 * connection, such as disposal, connection loss and CurrentDevice, find that same object through
 * GetService. Wi-Fi Android devices are instead added directly by AddWiFiDevice. Scans run as hub
 * tasks, with OnScan chained in to update the Loading and Loaded flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using ZALRELIN.Common;

namespace ZALRELIN.Device.Management
{
    public static class DeviceManager 
    {
        #region WM_DEVICECHANGE 令牌定义
        /// <summary>
        /// Windows message number the host window procedure checks for before passing the message
        /// to WmDeviceChange.
        /// </summary>
        public const Int32 WM_DEVICECHANGE = 0x0219;
        #endregion

        /// <summary>
        /// The single list behind Devices, shared by every caller.
        /// </summary>
        static DeviceList deviceList = null;
        /// <summary>
        /// Set when ScanDevices starts and cleared by OnScan; loaded records whether the last scan
        /// that completed succeeded.
        /// </summary>
        static bool loading;
        static bool loaded;

        /// <summary>
        /// A static constructor runs before any static member is first used, so the hub handlers
        /// are attached before any scan is started through this class.
        /// </summary>
        static DeviceManager()
        {
            deviceList = new DeviceList();

            ConnectionHub.ConnectionInserted += new DeviceConnectionChangedEventHandler(OnConnectionInserted);
            ConnectionHub.ConnectionRemoved += new DeviceConnectionChangedEventHandler(OnConnectionRemoved);
            ConnectionHub.ConnectionDisposing += new DeviceConnectionChangingEventHandler(OnConnectionDisposing);            
            ConnectionHub.ConnectionDisposed += new DeviceConnectionChangedEventHandler(OnConnectionDisposed);
        }

        #region 显示传输, 设备管理
        public static IAsyncTask ScanDevices(SyncCompletedHandler completed, object userState)
        {
            return ScanDevices(false, completed, userState);
        }

        public static IAsyncTask ScanDevices(bool rescan, SyncCompletedHandler completed, object userState)
        {
            // Set before the task starts, so Loading already reads true when this method returns.
            loading = true;

            AsyncTask deviceScan = GetScanDevicesTask(rescan, completed, userState);
            deviceScan.Start();
            return deviceScan;
        }
        public static AsyncTask GetScanDevicesTask(bool rescan, SyncCompletedHandler completed, object userState)
        {
            // Combining the delegates puts OnScan first in the invocation list, so the flags are
            // updated before the caller's handler runs; a null completed leaves just OnScan. The
            // returned task is not started, and calling this method directly does not set loading.
            return ConnectionHub.GetScanTask(rescan, new SyncCompletedHandler(OnScan) + completed, userState);

        }
        static void OnScan(object sender, SyncCompletedEventArgs e)
        {
            // A failed scan or rescan sets loaded back to false.
            loaded = e.IsSuccessCompleted;
            loading = false;
        }

        public static void CloseAllDevice(bool raiseEvent)
        {
            ConnectionHub.CloseAllConnection(raiseEvent);
        }

        #endregion

        #region  WM_DEVICECHANGE
        public static bool RegisterUSBDevicesNotify(System.Runtime.InteropServices.HandleRef hRecipient)
        {
            return ConnectionHub.RegisterUSBDevicesNotify(hRecipient);
        }

        public static void StopDevicesNotify()
        {
            ConnectionHub.StopDevicesNotify();
        }

        /// <summary>
        /// Hands the raw message to the hub, which handles device arrival and removal.
        /// </summary>
        public static void WmDeviceChange(Int32 Msg, IntPtr WParam, IntPtr LParam)
        {
            ConnectionHub.WmDeviceChange(Msg, WParam, LParam);
        }
        #endregion
        #region Add Remove  Device

        #region WiFiAddDevice
        public static IMobileDevice AddWiFiDevice(string ipAddress, string manufacturer, string model, string IMEI, MobilePlatformID platform)
        {
            IMobileDevice device = null;

            // The IMEI check, creation and add all run under the list's lock, so two concurrent
            // calls with the same IMEI cannot both add a device. The inner FindByIMEI and Add lock
            // the same object again, which Monitor allows. The DeviceInserted handlers also run
            // while this lock is held.
            object synObject = deviceList.SyncRoot;
            lock (synObject)
            {
                IMobileDevice existitem = deviceList.FindByIMEI(IMEI, DeviceConnectionMode.WiFi);

                // Returns null when a Wi-Fi device with this IMEI is already listed, when the
                // platform is unsupported, or when creation gives null. An empty IMEI skips the
                // duplicate check, because FindByIMEI returns null for it.
                if (existitem == null && ConnectionFilter.IsSupportPlatform(platform))
                {
                    device = CreateWiFiDevice(ipAddress, manufacturer, model, IMEI, platform);
                    if (device != null)
                    {
                        deviceList.Add(device);
                        OnDeviceInserted(device);
                    }
                }
            }

            return device;
        }

        static IMobileDevice CreateWiFiDevice(string ipAddress, string manufacturer, string model, string IMEI, MobilePlatformID platform)
        {
            IMobileDevice mobileDevice = null;
            // Only Android is handled; any other platform returns null.
            switch (platform)
            {
                case MobilePlatformID.Android:
                {
                    if (!string.IsNullOrEmpty(model) && manufacturer != null)
                    {
                        // Strips a leading manufacturer name from the model, so manufacturer
                        // "Maker" with model "Maker Z9" gives "Z9". The comparison is
                        // case-sensitive, and an empty manufacturer only trims the model.
                        if (model.StartsWith(manufacturer))
                        {
                            model = model.Substring(manufacturer.Length).Trim();
                        }
                    }
                    ZALRELIN.Device.Android.AndroidWiFiConnection androidConnection = new Android.AndroidWiFiConnection(ipAddress, manufacturer, model, IMEI);
                    // When the Wi-Fi link is lost, OnWiFiConnectionLosted removes the device from
                    // the list.
                    androidConnection.Losted += new EventHandler(OnWiFiConnectionLosted);
                    mobileDevice = CreateAndroidDevice(androidConnection);
                    break;
                }
            }

            return mobileDevice;
        }
        static void OnWiFiConnectionLosted(object sender, EventArgs e)
        {
            IDeviceConnection connection = sender as IDeviceConnection;
            if (connection != null)
            {
                // Nothing happens when the sender is not a connection or no device is attached to
                // it.
                IMobileDevice mobileDevice = (IMobileDevice)connection.GetService(typeof(IMobileDevice));
                if (mobileDevice != null)
                {
                    RemoveDevice(mobileDevice);
                }
            }
        }
        #endregion

        #region FilterAddDevice

        static void OnConnectionRemoved(IDeviceConnection connection)
        {
            // Matches the list entry by DeviceInfo equality. If nothing matches, no DeviceRemoved
            // event is raised.
            IMobileDevice existitem = deviceList.Find(connection.DeviceInfo);

            if (existitem != null)
            {
                RemoveDevice(existitem);
            }
        }

        static void OnConnectionInserted(IDeviceConnection connection)
        {
            // 创建设备类型
            Loger.WriteLine("Connection inserter Start", LogLevel.Debug_Logic);

            // Reuses a device already attached to this connection, so the same connection inserted
            // again does not build a second object.
            IMobileDevice device = (IMobileDevice)connection.GetService(typeof(IMobileDevice));
            if (device == null)
            {
                Loger.WriteLine("Connection inserter create new device", LogLevel.Debug_Logic);
                IDeviceBaseInfo info = connection.DeviceInfo;
                // Platforms without a case leave device null, which is only logged. Each Create
                // method casts the connection to its platform type and throws InvalidCastException
                // if the connection is another type.
                switch (info.OSPlatform)
                {
                    case MobilePlatformID.Android:
                        Loger.WriteLine("Connection inserter device is Android", LogLevel.Debug_Logic);
                        device = CreateAndroidDevice(connection);
                        break;
                    case MobilePlatformID.Apple:
                        Loger.WriteLine("Connection inserter device is iOS", LogLevel.Debug_Logic);
                        device = CreateiOSDevice(connection);
                        break;
                    case MobilePlatformID.iPod:
                        Loger.WriteLine("Connection inserter device is iPod", LogLevel.Debug_Logic);
                        device = CreateiPodDevice(connection);
                        break;
                    case MobilePlatformID.Symbian:
                        Loger.WriteLine("Connection inserter device is Symbian", LogLevel.Debug_Logic);
                        device = CreateSymbianDevice(connection);
                        break;
                    case MobilePlatformID.Windows:
                        Loger.WriteLine("Connection inserter device is Windows", LogLevel.Debug_Logic);
                        device = CreateWPDevice(connection);
                        break;                    

                }

                if (device != null)
                {
                    Loger.WriteLine("Connection inserter AddService", LogLevel.Debug_Logic);
                    // Attaching the device as a service is what lets later GetService calls on
                    // this connection return this same object.
                    connection.AddService(typeof(IMobileDevice), device);
                }
            }

            if (device != null)
            {
                AddDevice(device);
            }
            else
            {
                Loger.WriteLine("Connection inserter device is null", LogLevel.Debug_Logic);
            }
        }

        /// <summary>
        /// Subscribers get the hub's own CancelEventArgs, so a Cancel they set is seen by the hub
        /// after this returns.
        /// </summary>
        static void OnConnectionDisposing(IDeviceConnection connection, CancelEventArgs e)
        {
            IMobileDevice device = (IMobileDevice)connection.GetService(typeof(IMobileDevice));

            if (device != null)
            {
                if (DeviceDisposing != null)
                {
                    DeviceDisposing(device, e);
                }
            }
        }

        /// <summary>
        /// Disposes the device before raising DeviceDisposed, so subscribers receive a device that
        /// is already disposed. This method does not touch the list.
        /// </summary>
        static void OnConnectionDisposed(IDeviceConnection connection)
        {
            IMobileDevice deviceManager = (IMobileDevice)connection.GetService(typeof(IMobileDevice));
            if (deviceManager != null)
            {
                deviceManager.Dispose();
                if(DeviceDisposed != null)
                {
                    DeviceDisposed(deviceManager);
                }
            }
        }

        /// <summary>
        /// Builds a new AndroidDevice; the connection must implement IAndroidDeviceConnection or
        /// the cast throws.
        /// </summary>
        private static IMobileDevice CreateAndroidDevice(IDeviceConnection connection)
        {
            IMobileDevice device = null;
            {
                if (device == null)
                {
                    device = new Android.AndroidDevice((Android.IAndroidDeviceConnection)connection);
                }
            }
            return device;
        }

        static IMobileDevice CreateiOSDevice(IDeviceConnection connection)
        {
            IOS.IOSUSBConnection iosConnection = (IOS.IOSUSBConnection)connection;
            IMobileDevice device = new IOS.IOSDevice(iosConnection);
            return device;
        }

        static IMobileDevice CreateiPodDevice(IDeviceConnection connection)
        {
            // The connection must implement IUSBDeviceConnection.
            IOS.PodDevice iPodDevice = new IOS.PodDevice((IUSBDeviceConnection)connection);
            return iPodDevice;
        }
        static IMobileDevice CreateWPDevice(IDeviceConnection connection)
        {
            WinPhone.WPConnection wpConnection = (WinPhone.WPConnection)connection;
            WinPhone.WinPhoneBackupDevice iPodDevice = new WinPhone.WinPhoneBackupDevice(wpConnection);
                
            return iPodDevice;
        }


        private static IMobileDevice CreateSymbianDevice(IDeviceConnection connection)
        {
            Symbian.SymbianDevice symbianDevice = new  Symbian.SymbianDevice( (Symbian.SymbianUSBConnection)connection);
            return symbianDevice;
        }
        
        /// <summary>
        /// Adds to the list before raising the event, so handlers already see the device in
        /// Devices.
        /// </summary>
        static void AddDevice(IMobileDevice device)
        {
            Loger.WriteLine("Device manager add device SerialNumber: " + device.DeviceInfo.SerialNumber, (LogLevel.Debug_Logic));
            deviceList.Add(device);
            OnDeviceInserted(device);

        }

        /// <summary>
        /// DeviceRemoved is raised even when the device was not in the list, because the result of
        /// Remove is ignored.
        /// </summary>
        static void RemoveDevice(IMobileDevice device)
        {
            Loger.WriteLine("Device manager remove device SerialNumber: " + device.DeviceInfo.SerialNumber, (LogLevel.Debug_Logic));
            deviceList.Remove(device);
            OnDeviceRemoved(device);
        }
        #endregion
        #endregion

        #region DeviceList event invoke methods
        static void OnDeviceInserted(IMobileDevice device)
        {
            // While the hub reports that all connections are closed, no handler is attached and
            // DeviceInserted is not raised, but AddDevice has still listed the device.
            if (IsClosedAlldevice == false)
            {
                // Removing before adding keeps exactly one OnDeviceConnected handler on the
                // connection when the same device is inserted again.
                device.Connection.Connected -= OnDeviceConnected;
                device.Connection.Connected += OnDeviceConnected;
                // A local copy keeps the handler list from becoming null between the check and the
                // call.
                DeviceListChangedEventHandler dEvent = DeviceInserted;
                if (dEvent != null)
                {
                    dEvent(device);
                }
            }
        }

        static void OnDeviceRemoved(IMobileDevice device)
        {

            // Unlike insertion, removal is not held back by IsClosedAlldevice.
            DeviceListChangedEventHandler dEvent = DeviceRemoved;
            if (dEvent != null)
            {
                dEvent(device);
            }
        }

        /// <summary>
        /// Writes the device's identity fields to the trace log once its connection reports that it
        /// is connected.
        /// </summary>
        static void OnDeviceConnected(object sender, EventArgs e)
        {
            IDeviceConnection connection = sender as IDeviceConnection;
            IMobileDevice device = IServiceProviderHelper.GetService<IMobileDevice>(connection);
            if (device != null)
            {
                IDeviceInfo info = device.DeviceInfo;
                Loger.Trace( string.Format( "Manufacturer:{0}", info.Manufacturer));
                Loger.Trace( string.Format( "Model:{0}", info.Model));
                Loger.Trace( string.Format( "SerialNumber:{0}", info.SerialNumber));
                Loger.Trace( string.Format( "OSPlatform:{0}", info.OSPlatform));
                Loger.Trace( string.Format( "OSVersion:{0}", info.OSVersion));
                Loger.Trace( string.Format( "Carrier:{0}", info.Carrier));
                Loger.Trace( string.Format( "Name:{0}", info.DisplayName));
                Loger.Trace( string.Format( "Locale:{0}", info.Locale));
            }
        }
        #endregion

        public static T GetCurrentDeviceService<T>() where T : class
        {
            IMobileDevice device = CurrentDevice;
            if (device != null)
            {
                return DeviceConnectionHelper.GetService<T>(device);
            }
            // Returns null when there is no current device, which is the default for a class type.
            return default(T);
        }

        #region Properties
        public static DeviceList Devices
        {
            get
            {
                return deviceList;
            }
        }

        public static bool Loading
        {
            get
            {
                return loading;
            }
        }

        public static bool Loaded
        {
            get
            {
                return loaded;
            }
        }
        
        #region CurrentDevice
        public static bool IsClosedAlldevice
        {
            get
            {
                return ConnectionHub.IsClosedAll;
            }
        }

        public static IMobileDevice CurrentDevice
        {
            get
            {
                // Maps the hub's current connection back to its attached device; a connection with
                // no attached device also gives null.
                IDeviceConnection connection = ConnectionHub.CurrentConnection;
                if (connection != null)
                {
                    return (IMobileDevice)connection.GetService(typeof(IMobileDevice));
                }
                return null;
            }
            set
            {
                // A null value clears the hub's current connection.
                if (value != null)
                {
                    ConnectionHub.CurrentConnection = value.Connection;
                }
                else
                {
                    ConnectionHub.CurrentConnection = null;
                }
            }
        }

		#endregion

        #region 产品名称
        /// <summary>
        /// 产品名称
        /// </summary>
        public static string ProductName
        {
            set
            {
                // Write-only; the value is stored in a field on CollectorHelper.
                CollectorHelper.wsproduct_name = value;
            }
        }

        #endregion
        #endregion

        #region Events
        public static event EventHandler CurrentDeviceChanged
        {
            add
            {
                // Handlers are attached straight to the hub's event, so the sender is whatever the
                // hub passes.
                ConnectionHub.CurrentConnectionChanged += value;
            }
            remove
            {
                ConnectionHub.CurrentConnectionChanged -= value;
            }
        }

        /// <summary>
        /// Raised by this class: inserted and removed from OnDeviceInserted and OnDeviceRemoved,
        /// disposing and disposed from the hub's dispose callbacks.
        /// </summary>
        public static event DeviceListChangedEventHandler DeviceInserted;
        public static event DeviceListChangedEventHandler DeviceRemoved;
        public static event DeviceListChangingEventHandler DeviceDisposing;
        public static event DeviceListChangedEventHandler DeviceDisposed;

        public static event UnsupportDeviceEventHandler UnsupportDeviceInserted
        {
            add
            {
                // Unsupported-device events live on the hub, and this class only forwards
                // subscriptions to it.
                ConnectionHub.UnsupportDeviceInserted += value;
            }
            remove
            {
                ConnectionHub.UnsupportDeviceInserted -= value;
            }
        }
        public static event UnsupportDeviceEventHandler UnsupportDeviceRemoved
        {
            add
            {
                ConnectionHub.UnsupportDeviceRemoved  += value;
            }
            remove
            {
                ConnectionHub.UnsupportDeviceRemoved -= value;
            }
        }
        #endregion

    }
}

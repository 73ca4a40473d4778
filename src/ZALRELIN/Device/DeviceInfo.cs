using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// The info of one connected device, built from its base info and filled in by the device once it
    /// has talked to the phone.
    /// </summary>
    public class DeviceInfo : IDeviceInfo
    {
        private string id;
        private DeviceBaseInfo baseInfo;

        public DeviceInfo(DeviceBaseInfo info)
        {
            baseInfo = info;
            id = info.Id;
            IMEI = string.Empty;
            OSVersion = string.Empty;
        }

        public string Id
        {
            get { return DeviceNode != null ? DeviceNode.Id : id; }
            internal set { id = value; }
        }

        public string IMEI { get; internal set; }

        public string PSN
        {
            get { return DeviceNode != null ? DeviceNode.SerialNumber : string.Empty; }
        }

        public string Manufacturer { get { return baseInfo.Manufacturer ?? string.Empty; } }
        public string Model { get { return baseInfo.Model ?? string.Empty; } }
        public string LargeIcon { get { return baseInfo.LargeIcon ?? string.Empty; } }
        public MobilePlatformID OSPlatform { get { return baseInfo.OSPlatform; } }
        public bool IsUnknown { get { return baseInfo.IsUnknown; } }
        public string OSVersion { get; internal set; }
        public DeviceDriverInstallState DriverInstallState { get; internal set; }
        public DeviceConnectPrepareStatus ExpectInterfaceStatus { get; internal set; }

        internal DeviceBaseInfo BaseInfo
        {
            get { return baseInfo; }
        }

        public IDeviceNodeInfo DeviceNode
        {
            get { return baseInfo.USBInfo; }
        }

        /// <summary>
        /// Takes the model data of info, keeping this device's node, platform when info has none, and
        /// whether its ids are unknown to the database.
        /// </summary>
        public void LoadBaseInfo(DeviceBaseInfo info)
        {
            MobilePlatformID platform = info.OSPlatform != MobilePlatformID.None ? info.OSPlatform : OSPlatform;
            baseInfo = new DeviceBaseInfo(DeviceNode, info.Alias, info.Manufacturer, info.Brand, info.Model,
                platform, info.SmallIcon, info.LargeIcon, IsUnknown);
            OnChanged();
        }

        public event SyncCompletedHandler Loaded;
        public event EventHandler Changed;

        internal void OnLoaded(SyncResult result, object userState)
        {
            SyncCompletedHandler handler = Loaded;
            if (handler != null)
                handler(this, new SyncCompletedEventArgs(result, userState));
        }

        private void OnChanged()
        {
            EventHandler handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The same device: the same id, or the same serial number on the same vendor.
        /// </summary>
        public override bool Equals(object obj)
        {
            IDeviceInfo other = obj as IDeviceInfo;
            if (other == null)
                return false;
            if (string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase))
                return true;
            return DeviceNode != null && other.DeviceNode != null && !string.IsNullOrEmpty(PSN)
                && DeviceNode.VID == other.DeviceNode.VID
                && string.Equals(PSN, other.PSN, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return DeviceNode != null ? DeviceNode.VID : 0;
        }
    }
}

using System;
using System.IO;
using ZALRELIN.DeviceManagement;

namespace ZALRELIN.Device
{
    /// <summary>
    /// What the phone classes share: the connection state, the events, and loading the device's info
    /// into the history once its link is open.
    /// </summary>
    public abstract class MobileDeviceBase : IMobileDevice
    {
        private readonly DeviceInfo info;
        private readonly DeviceConnectionMode connectionMode;
        private DeviceConnectionStatus status;
        private bool disposed;

        protected MobileDeviceBase(DeviceInfo info, DeviceConnectionMode connectionMode)
        {
            this.info = info;
            this.connectionMode = connectionMode;
        }

        /// <summary>Opens the link to the phone and reads what it tells of itself.</summary>
        protected abstract bool OpenLink(DeviceInfo info);

        protected abstract void CloseLink();

        /// <summary>Whether the phone answers over its link.</summary>
        protected abstract bool IsLinkUp();

        public IDeviceInfo DeviceInfo { get { return info; } }
        public DeviceConnectionMode ConnectionMode { get { return connectionMode; } }
        public DeviceConnectionStatus Status { get { return status; } }
        public bool IsBlockingEvents { get; set; }

        public bool IsOnline
        {
            get { return !disposed && IsLinkUp(); }
        }

        public event EventHandler BeginConnected;
        public event EventHandler Connected;
        public event EventHandler DisConnected;

        private void Raise(EventHandler handler, EventArgs e)
        {
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Raises BeginConnected, then Connected and Loaded (NewDevice when the history does not hold
        /// the device yet), or DisConnected with an ErrorEventArgs when the link cannot be opened.
        /// </summary>
        public bool Connect()
        {
            if (disposed)
                return false;
            status = DeviceConnectionStatus.Connecting;
            Raise(BeginConnected, EventArgs.Empty);
            if (!OpenLink(info))
            {
                status = DeviceConnectionStatus.Disconnected;
                Raise(DisConnected, new ErrorEventArgs(new IOException("The link to the phone could not be opened.")));
                return false;
            }
            status = DeviceConnectionStatus.Connected;
            Raise(Connected, EventArgs.Empty);

            bool isNew = !USBDriverManager.IsDeviceExistsInHistory(this);
            info.OnLoaded(isNew ? SyncResult.NewDevice : SyncResult.Success, this);
            if (isNew && connectionMode == DeviceConnectionMode.USB)
            {
                DeviceBaseInfo b = info.BaseInfo;
                USBDriverManager.SaveDeviceHistory(info.Id, b.Manufacturer, b.Brand, b.Model, b.Alias, b.OSPlatform,
                    b.LargeIcon, b.SmallIcon, b.DisplayName);
            }
            return true;
        }

        /// <summary>
        /// Raises DisConnected, with an ErrorEventArgs when the link had already failed; false when the
        /// device was not connected.
        /// </summary>
        public bool DisConnect()
        {
            if (status == DeviceConnectionStatus.Disconnected)
                return false;
            bool linkUp = IsOnline;
            status = DeviceConnectionStatus.Disconnected;
            CloseLink();
            Raise(DisConnected, linkUp ? EventArgs.Empty : new ErrorEventArgs(new IOException("The link to the phone failed.")));
            return true;
        }

        public bool Eject()
        {
            return DisConnect();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}

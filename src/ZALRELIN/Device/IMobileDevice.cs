using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// A phone connected over USB or Wi-Fi, as the device manager tracks it.
    /// </summary>
    public interface IMobileDevice : IDisposable
    {
        IDeviceInfo DeviceInfo { get; }
        DeviceConnectionMode ConnectionMode { get; }
        DeviceConnectionStatus Status { get; }
        bool IsOnline { get; }
        bool IsBlockingEvents { get; }

        bool Connect();
        bool DisConnect();
        bool Eject();

        event EventHandler BeginConnected;
        event EventHandler Connected;
        event EventHandler DisConnected;
    }
}

using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// What is known about a connected phone: its identity, its model and its USB node.
    /// </summary>
    public interface IDeviceInfo
    {
        string Id { get; }
        string IMEI { get; }
        string PSN { get; }
        string Manufacturer { get; }
        string Model { get; }
        string LargeIcon { get; }
        MobilePlatformID OSPlatform { get; }
        string OSVersion { get; }
        bool IsUnknown { get; }
        DeviceDriverInstallState DriverInstallState { get; }
        DeviceConnectPrepareStatus ExpectInterfaceStatus { get; }
        IDeviceNodeInfo DeviceNode { get; }

        void LoadBaseInfo(DeviceBaseInfo info);

        event SyncCompletedHandler Loaded;
        event EventHandler Changed;
    }
}

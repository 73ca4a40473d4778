using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Mobile platforms as flags, so a filter can hold several. A device the driver database does
    /// not know is Unknow, which is None: the platform probes run for it.
    /// </summary>
    [Flags]
    public enum MobilePlatformID
    {
        None = 0,
        Unknow = None,
        Android = 0x01,
        ID_PLATFORM_ANDROID = Android,
        iOS = 0x02,
        Symbian = 0x04,
        Windows = 0x08,
        WindowsPhone = 0x10,
        BlackBerry = 0x20,
        MTK = 0x40,
        All = Android | iOS | Symbian | Windows | WindowsPhone | BlackBerry | MTK,
    }

    public enum DeviceNodeStatus
    {
        DeviceStarted,
        /// <summary>The node has its driver installed.</summary>
        DN_INSTALL = DeviceStarted,
        DeviceNoDriver,
        DevicePhantom,
        DevicePartialConfig,
        DevicePrivateProblem,
        DeviceLegacyDriver,
        DeviceMissingDriver,
    }

    public enum DeviceConnectionMode
    {
        Unknow,
        USB,
        WiFi,
    }

    public enum DeviceConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Updating,
    }

    public enum DeviceDriverInstallState
    {
        None,
        Installing,
        Installed,
    }

    /// <summary>
    /// What must still be prepared before a device can connect.
    /// </summary>
    [Flags]
    public enum DeviceConnectPrepareStatus
    {
        None = 0,
        DriverSetup = 0x01,
        AdbInterface = 0x02,
        MtpInterface = 0x04,
        All = DriverSetup | AdbInterface | MtpInterface,
    }

    [Flags]
    public enum DeviceCapacitabilities
    {
        None = 0,
    }

    public enum SyncResult
    {
        Success,
        NewDevice,
    }
}

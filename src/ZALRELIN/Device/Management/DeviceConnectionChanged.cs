/*
 * Delegate types for events raised when a device connection changes, when the device list changes,
 * and when an unsupported USB device is seen.
 */
#region Using directives


using ZALRELIN.Device.Connection;
using ZALRELIN.Device.MobileDevice;

#endregion

namespace ZALRELIN.Device.Management
{
    #region Delegates

    public delegate void DeviceConnectionChangedEventHandler( IDeviceConnection 
                                                                connection );

    public delegate void DeviceListChangedEventHandler( IMobileDevice 
                                                                connection );

    public delegate void UnsupportDeviceEventHandler(IUSBDeviceBaseInfo deviceInfo);

    #endregion

}

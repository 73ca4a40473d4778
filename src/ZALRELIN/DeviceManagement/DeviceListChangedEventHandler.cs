/*
 * Callback signature for list changes, passing the device that changed.
 */
using ZALRELIN.Device;

namespace ZALRELIN.DeviceManagement
{
    public delegate void DeviceListChangedEventHandler(IMobileDevice device);
}

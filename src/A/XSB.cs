/*
 * Delegate type for callbacks that receive a single RUQ device.
 */
namespace A
{
    public delegate void DeviceEventHandler(RUQ connection);
}

/*
 * Throwing cast from object to the DeviceInfoEventHandler delegate type.
 */
namespace A
{
    internal sealed class DeviceInfoEventHandlerCast
    {
        internal static DeviceInfoEventHandler Cast(object value)
        {
            return (DeviceInfoEventHandler)value;
        }
    }
}

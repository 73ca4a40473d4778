/*
 * Throwing cast from object to the DeviceEventHandler delegate type.
 */
using A;

namespace A
{
    internal sealed class DeviceEventHandlerCast
    {
        internal static DeviceEventHandler Cast(object value)
        {
            return (DeviceEventHandler)value;
        }
    }
}

/*
 * Throwing cast from object to RUQ; wrong types raise InvalidCastException.
 */
using ZALRELIN.Device;

namespace A
{
    internal sealed class DeviceCast
    {
        internal static RUQ Cast(object value)
        {
            return (RUQ)value;
        }
    }
}

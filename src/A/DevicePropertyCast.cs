/*
 * Throwing cast from object to SUQ; wrong types raise InvalidCastException.
 */
namespace A
{
    internal sealed class DevicePropertyCast
    {
        internal static SUQ Cast(object value)
        {
            return (SUQ)value;
        }
    }
}

/*
 * Throwing cast from object to DPB; wrong types raise InvalidCastException.
 */
namespace A
{
    internal sealed class DeviceInfoCast
    {
        internal static DPB Cast(object value)
        {
            return (DPB)value;
        }
    }
}

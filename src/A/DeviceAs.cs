/*
 * Soft cast to RUQ that yields null for other types.
 */
namespace A
{
    internal sealed class DeviceAs
    {
        internal static RUQ Cast(object value)
        {
            return value as RUQ;
        }
    }
}

/*
 * Soft cast to HUQ that yields null instead of throwing.
 */
namespace A
{
    internal sealed class DeviceDetailsAs
    {
        internal static HUQ Cast(object value)
        {
            return value as HUQ;
        }
    }
}

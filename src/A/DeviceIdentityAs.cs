/*
 * Soft cast to TOB that yields null for other types.
 */
namespace A
{
    internal sealed class DeviceIdentityAs
    {
        internal static TOB Cast(object value)
        {
            return value as TOB;
        }
    }
}

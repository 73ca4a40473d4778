/*
 * Soft cast to DPB that yields null instead of throwing.
 */
namespace A
{
    internal sealed class DeviceInfoAs
    {
        internal static DPB Cast(object value)
        {
            return value as DPB;
        }
    }
}

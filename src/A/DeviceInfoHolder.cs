/*
 * Static field holding a single DPB reference for shared access.
 */
namespace A
{
    internal sealed class DeviceInfoHolder
    {
        internal static DPB Value;
    }
}

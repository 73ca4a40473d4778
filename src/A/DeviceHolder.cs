/*
 * Static field holding a single RUQ reference for shared access.
 */
namespace A
{
    internal sealed class DeviceHolder
    {
        internal static RUQ Value;
    }
}

/*
 * Throwing cast from object to PON, used when building BlackBerry connections.
 */
namespace A
{
    internal sealed class BlackBerryDeviceCast
    {
        internal static PON Cast(object value)
        {
            return (PON)value;
        }
    }
}

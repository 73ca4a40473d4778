/*
 * Throwing cast from object to YMP, applied to device service lookups.
 */
namespace A
{
    internal sealed class ConnectionCast
    {
        internal static YMP Cast(object value)
        {
            return (YMP)value;
        }
    }
}

/*
 * Throwing cast from object to JOI, used for Symbian connections.
 */
namespace A
{
    internal sealed class SymbianDeviceCast
    {
        internal static JOI Cast(object value)
        {
            return (JOI)value;
        }
    }
}

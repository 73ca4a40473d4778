/*
 * Throwing cast from object to DDV, used for UDID connections.
 */
namespace A
{
    internal sealed class UdidDeviceCast
    {
        internal static DDV Cast(object value)
        {
            return (DDV)value;
        }
    }
}

/*
 * Throwing cast from object to HUQ, used for serial connections.
 */
namespace A
{
    internal sealed class DeviceDetailsCast
    {
        internal static HUQ Cast(object value)
        {
            return (HUQ)value;
        }
    }
}

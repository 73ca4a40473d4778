/*
 * Throwing cast to SyncCompletedHandler; a null input returns null, so combining delegates still
 * works.
 */
using ZALRELIN.Device;

namespace A
{
    internal sealed class SyncCompletedHandlerCast
    {
        internal static ZALRELIN.Device.SyncCompletedHandler Cast(object value)
        {
            return (ZALRELIN.Device.SyncCompletedHandler)value;
        }
    }
}

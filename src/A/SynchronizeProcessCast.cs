/*
 * Throwing cast from object to SynchronizeProcess; wrong types raise InvalidCastException.
 */
namespace A
{
    internal sealed class SynchronizeProcessCast
    {
        internal static SynchronizeProcess Cast(object value)
        {
            return (SynchronizeProcess)value;
        }
    }
}

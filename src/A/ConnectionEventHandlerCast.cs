/*
 * Throwing cast from object to the ConnectionEventHandler delegate type.
 */
namespace A
{
    internal sealed class ConnectionEventHandlerCast
    {
        internal static A.ConnectionEventHandler Cast(object value)
        {
            return (A.ConnectionEventHandler)value;
        }
    }
}

/*
 * Throwing cast from object to QOB; wrong types raise InvalidCastException.
 */
namespace A
{
    internal sealed class StateCast
    {
        internal static QOB Cast(object value)
        {
            return (QOB)value;
        }
    }
}

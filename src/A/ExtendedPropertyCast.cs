/*
 * Throwing cast from object to XUQ; wrong types raise InvalidCastException.
 */
namespace A
{
    internal sealed class ExtendedPropertyCast
    {
        internal static XUQ Cast(object value)
        {
            return (XUQ)value;
        }
    }
}

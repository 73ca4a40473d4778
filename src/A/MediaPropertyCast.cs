/*
 * Throwing cast from object to GOB; wrong types raise InvalidCastException.
 */
namespace A
{
    internal sealed class MediaPropertyCast
    {
        internal static GOB Cast(object value)
        {
            return (GOB)value;
        }
    }
}

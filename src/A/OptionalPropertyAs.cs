/*
 * Soft cast to ZUQ that yields null instead of throwing.
 */
namespace A
{
    internal sealed class OptionalPropertyAs
    {
        internal static ZUQ Cast(object value)
        {
            return value as ZUQ;
        }
    }
}

/*
 * Allocates a new object array of the requested length, all null.
 */
namespace A
{
    internal sealed class ObjectArrayFactory
    {
        internal static object[] Create(int length)
        {
            return new object[length];
        }
    }
}

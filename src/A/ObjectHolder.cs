/*
 * Static field holding a single object reference for shared access.
 */
namespace A
{
    internal sealed class ObjectHolder
    {
        internal static object Value;
    }
}

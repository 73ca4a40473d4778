/*
 * Static field holding a single QOB reference for shared access.
 */
namespace A
{
    internal sealed class StateHolder
    {
        internal static QOB Value;
    }
}

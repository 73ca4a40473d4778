/*
 * Static YMP field returned by lookups and factories when nothing applies.
 */
namespace A
{
    internal sealed class ConnectionHolder
    {
        internal static YMP Value;
    }
}

/*
 * Static byte-array field returned by ResourceDecoder.GetPublicKeyToken in some cases.
 */
namespace A
{
    internal sealed class ByteArrayHolder
    {
        internal static byte[] Value;
    }
}

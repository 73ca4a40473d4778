/*
 * Allocates a new zero-filled byte array of the requested length.
 */
namespace A
{
    internal sealed class ByteArrayFactory
    {
        internal static byte[] Create(int length)
        {
            return new byte[length];
        }
    }
}

/*
 * Returns a byte array's length converted to a native unsigned integer.
 */
using System;

namespace A
{
    internal sealed class ByteArrayLength
    {
        internal static nuint Get(byte[] array)
        {
            return (nuint)array.Length;
        }
    }
}

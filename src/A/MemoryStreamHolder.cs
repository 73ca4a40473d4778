/*
 * Static MemoryStream field that ResourceDecoder reads before assigning new buffers.
 */
using System.IO;

namespace A
{
    internal sealed class MemoryStreamHolder
    {
        internal static MemoryStream Value;
    }
}

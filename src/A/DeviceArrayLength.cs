/*
 * Returns the length of an RUQ array as a native unsigned integer.
 */
using System;
using ZALRELIN.Device;

namespace A
{
    internal sealed class DeviceArrayLength
    {
        internal static nuint Get(RUQ[] array)
        {
            return (nuint)array.Length;
        }
    }
}

/*
 * Returns the Type object for the WindowsPhoneVenderIds interop type.
 */
using System;
using ZALRELIN.Device.Interop;

namespace A
{
    internal sealed class WindowsPhoneVenderIdsType
    {
        internal static Type Get()
        {
            return typeof(WindowsPhoneVenderIds);
        }
    }
}

/*
 * Returns the Type object for the BlackBerryVenderIds interop type.
 */
using System;
using ZALRELIN.Device.Interop;

namespace A
{
    internal sealed class BlackBerryVenderIdsType
    {
        internal static Type Get()
        {
            return typeof(BlackBerryVenderIds);
        }
    }
}

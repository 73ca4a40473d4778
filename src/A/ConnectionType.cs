/*
 * Returns typeof(YMP), the key under which connections attach to devices as services.
 */
using System;

namespace A
{
    internal sealed class ConnectionType
    {
        internal static Type Get()
        {
            return typeof(YMP);
        }
    }
}

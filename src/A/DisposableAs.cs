/*
 * Soft cast to IDisposable that returns null when unsupported.
 */
using System;

namespace A
{
    internal sealed class DisposableAs
    {
        internal static IDisposable Cast(object value)
        {
            return value as IDisposable;
        }
    }
}

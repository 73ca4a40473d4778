/*
 * Returns the TimeSpan difference between two DateTime values, later minus earlier.
 */
using System;

namespace A
{
    internal sealed class DateDifference
    {
        internal static TimeSpan Subtract(DateTime later, DateTime earlier)
        {
            return later - earlier;
        }
    }
}

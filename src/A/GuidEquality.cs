/*
 * Compares two Guid values with the equality operator.
 */
using System;

namespace A
{
    internal sealed class GuidEquality
    {
        internal static bool AreEqual(Guid left, Guid right)
        {
            return left == right;
        }
    }
}

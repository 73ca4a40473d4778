/*
 * Compares two strings by value with the inequality operator; nulls allowed.
 */
namespace A
{
    internal sealed class StringInequality
    {
        internal static bool AreNotEqual(string left, string right)
        {
            return left != right;
        }
    }
}

/*
 * Soft cast to QRN that yields null for other types.
 */
namespace A
{
    internal sealed class NotificationArgsAs
    {
        internal static QRN Cast(object value)
        {
            return value as QRN;
        }
    }
}

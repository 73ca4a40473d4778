/*
 * Throwing cast from object to TB, used for telematics connections.
 */
namespace A
{
    internal sealed class TelematicsDeviceCast
    {
        internal static TB Cast(object value)
        {
            return (TB)value;
        }
    }
}

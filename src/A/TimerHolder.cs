/*
 * Static System.Timers.Timer field holding one shared timer reference.
 */
using System.Timers;

namespace A
{
    internal sealed class TimerHolder
    {
        internal static Timer Value;
    }
}

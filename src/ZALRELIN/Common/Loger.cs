/*
 * Writes the message, followed by the exception's text, to the trace listeners.
 */
using System;
using System.Diagnostics;

namespace ZALRELIN.Common
{
    public static class Loger
    {
        public static void Write(string text, Exception exception)
        {
            Trace.WriteLine(text + exception);
        }
    }
}

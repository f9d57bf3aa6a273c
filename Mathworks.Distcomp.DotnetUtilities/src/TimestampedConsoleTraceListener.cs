/*
 * Stamps each message given to WriteLine(string) with the local time, then writes it through the
 * console listener.
 */
using System.Diagnostics;
using System;

namespace Mathworks.Distcomp.DotnetUtilities
{
    public class TimestampedConsoleTraceListener : ConsoleTraceListener
    {
        public TimestampedConsoleTraceListener()
        {
        }
        
        public override void WriteLine(
            string message
            )
        {
            // For example, "ready" becomes "[time]: ready", with the time formatted by the current
            // culture.
            string timestampedMessage = String.Format("[{0}]: {1}", System.DateTime.Now, message);
            base.WriteLine(timestampedMessage);
        }
    }
}

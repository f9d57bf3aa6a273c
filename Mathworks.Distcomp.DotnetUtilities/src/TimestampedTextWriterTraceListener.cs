/*
 * Stamps each WriteLine(string) message with the local time before the base listener writes it to
 * the named file.
 */
using System.Diagnostics;
using System;

namespace Mathworks.Distcomp.DotnetUtilities
{
    public class TimestampedTextWriterTraceListener : TextWriterTraceListener
    {
        public TimestampedTextWriterTraceListener(string filename)
            : base(filename)
        {
        }

        public override void WriteLine(
            string message
            )
        {
            // Write(string) is not overridden, so its output stays unstamped.
            string timestampedMessage = String.Format("[{0}]: {1}", System.DateTime.Now, message);
            base.WriteLine(timestampedMessage);
        }
    }
}

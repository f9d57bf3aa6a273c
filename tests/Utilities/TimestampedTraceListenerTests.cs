using System.Text.RegularExpressions;
using Mathworks.Distcomp.DotnetUtilities;
using Xunit;

namespace SystemCare.Tests.Utilities;

public class TimestampedTraceListenerTests
{
    /// <summary>
    /// A stamped line is "[time]: message". The time is everything up to the first ']' and must
    /// parse as a DateTime.
    /// </summary>
    private static readonly Regex Stamped = new(@"^\[(?<time>[^\]]+)\]: (?<message>.*)$");

    private static void AssertStamped(string line, string message)
    {
        var match = Stamped.Match(line);
        Assert.True(match.Success, line);
        Assert.True(DateTime.TryParse(match.Groups["time"].Value, out _), line);
        Assert.Equal(message, match.Groups["message"].Value);
    }

    [Fact]
    public void Text_writer_listener_stamps_WriteLine_and_leaves_Write_as_given()
    {
        var path = Path.Combine(Path.GetTempPath(), $"trace-{Guid.NewGuid()}.log");
        try
        {
            // Disposed before the file is read, so everything written has reached it.
            using (var listener = new TimestampedTextWriterTraceListener(path))
            {
                listener.Write("plain ");
                listener.Write("text");
                listener.WriteLine("");
                listener.WriteLine("stamped message");
            }

            var lines = File.ReadAllLines(path);
            Assert.StartsWith("plain text[", lines[0]);
            AssertStamped(lines[1], "stamped message");
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Console_listener_stamps_WriteLine()
    {
        var original = Console.Out;
        var captured = new StringWriter();
        // Console.Out is process-wide, so the finally block puts the original back even if the
        // listener throws.
        Console.SetOut(captured);
        try
        {
            using var listener = new TimestampedConsoleTraceListener();
            listener.WriteLine("to the console");
            listener.Flush();
        }
        finally
        {
            Console.SetOut(original);
        }

        // Strips the trailing newline, which may be "\r\n", so the message group holds only the
        // text.
        AssertStamped(captured.ToString().TrimEnd('\r', '\n'), "to the console");
    }
}

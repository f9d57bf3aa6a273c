using System;
using System.Diagnostics;

/// <summary>
/// Writes to a dedicated Windows event log under a fixed source name; the source must exist before
/// any entry is written.
/// </summary>
public class Log
{
    private const string LOG_NAME = "SystemCareLauncher";
    private const string SOURCE = "System Care Launcher";

    public Log()
    {
        // Creating an event source needs administrative rights, so the first construction must run
        // elevated or it throws.
        if (!EventLog.SourceExists(SOURCE))
        {
            EventLog.CreateEventSource(SOURCE, LOG_NAME);
        }

    }

    /// <summary>
    /// Writes the entry.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <param name="entryType">Type of the entry.</param>
    public void WriteEntry(string input, EventLogEntryType entryType)
    {
        EventLog.WriteEntry(SOURCE, input, entryType);
    }

    /// <summary>
    /// Writes the entry.
    /// </summary>
    /// <param name="input">The input.</param>
    public void WriteEntry(string input)
    {
        WriteEntry(input, EventLogEntryType.Information);
    }

    /// <summary>
    /// Writes the entry.
    /// </summary>
    /// <param name="ex">The ex.</param>
    public void WriteEntry(Exception ex)
    {
        // Exceptions are logged as Error with the full stack trace from ToString.
        WriteEntry(ex.ToString(), EventLogEntryType.Error);
    }
}

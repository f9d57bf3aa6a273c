using System.Diagnostics;
using System.Text;

namespace SystemCare.Core.Helpers;

/// <summary>
/// Helper class for launching and managing processes.
/// </summary>
public static class ProcessHelper
{
    /// <summary>
    /// Runs a process asynchronously with output capture.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(
        string fileName,
        string arguments = "",
        int timeoutMs = 300000,
        CancellationToken cancellationToken = default)
    {
        // Each failure is returned as a result rather than thrown, and Duration is set on every
        // path, including a failed start.
        var result = new ProcessResult();
        var startTime = DateTime.Now;

        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            // Output is buffered in memory; a null Data marks the end of the stream and is
            // skipped.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    outputBuilder.AppendLine(e.Data);
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    errorBuilder.AppendLine(e.Data);
            };

            process.Start();
            // Reading must begin only after Start, and both streams are drained asynchronously so
            // a full pipe cannot block the child process.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The linked source fires on either the caller's token or the timeout, so one catch
            // handles both.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeoutMs);

            try
            {
                await process.WaitForExitAsync(cts.Token);
                result.ExitCode = process.ExitCode;
                result.Success = process.ExitCode == 0;
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole process tree; a process that already exited throws,
                // which is ignored.
                try { process.Kill(true); } catch { }
                result.Success = false;
                // The caller's token decides the flag: if it was not cancelled, the linked source
                // must have fired from the timeout.
                result.TimedOut = !cancellationToken.IsCancellationRequested;
                result.Cancelled = cancellationToken.IsCancellationRequested;
            }

            // Output is still collected after a kill, so partial text from a timed-out run is
            // kept.
            result.StandardOutput = outputBuilder.ToString();
            result.StandardError = errorBuilder.ToString();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        // Wall-clock time, so a clock change during the run skews it.
        result.Duration = DateTime.Now - startTime;
        return result;
    }

    /// <summary>
    /// Runs an uninstaller or command line program with a full command string.
    /// Properly parses quoted paths and arguments.
    /// </summary>
    public static async Task<ProcessResult> RunUninstallerAsync(
        string uninstallString,
        bool silent = false,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only input fails without starting anything.
        if (string.IsNullOrWhiteSpace(uninstallString))
        {
            return new ProcessResult { Success = false, ErrorMessage = "Uninstall string is empty" };
        }

        // Expand environment variables
        uninstallString = Environment.ExpandEnvironmentVariables(uninstallString);

        string fileName;
        string arguments;

        // Parse the command string properly
        if (uninstallString.StartsWith('"'))
        {
            // Quoted path
            var endQuote = uninstallString.IndexOf('"', 1);
            // An opening quote with no closing quote falls through to stripping the quotes and
            // passing no arguments.
            if (endQuote > 0)
            {
                fileName = uninstallString.Substring(1, endQuote - 1);
                arguments = uninstallString.Length > endQuote + 1 
                    ? uninstallString.Substring(endQuote + 1).Trim() 
                    : string.Empty;
            }
            else
            {
                fileName = uninstallString.Trim('"');
                arguments = string.Empty;
            }
        }
        else
        {
            // Unquoted path - find the first space that's after the executable
            var space = FindUnquotedPathEnd(uninstallString);
            if (space > 0)
            {
                fileName = uninstallString.Substring(0, space);
                arguments = uninstallString.Substring(space + 1).Trim();
            }
            else if (File.Exists(uninstallString))
            {
                fileName = uninstallString;
                arguments = string.Empty;
            }
            else
            {
                // Fall back to splitting at the first space
                var parts = uninstallString.Split(' ', 2);
                fileName = parts[0];
                arguments = parts.Length > 1 ? parts[1] : string.Empty;
            }
        }

        // Add silent switches if requested
        if (silent && !string.IsNullOrEmpty(arguments))
        {
            var lowerArgs = arguments.ToLowerInvariant();
            
            // MSI
            if (fileName.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                // This checks only for /quiet and /qn, so another quiet form such as /qb gets
                // /quiet added as well.
                if (!lowerArgs.Contains("/quiet") && !lowerArgs.Contains("/qn"))
                {
                    arguments += " /quiet /norestart";
                }
            }
        }

        // Run through shell to handle complex commands
        return await RunShellAsync(fileName, arguments, 300000, cancellationToken);
    }

    /// <summary>
    /// Runs a process through the shell (for commands that need shell parsing).
    /// </summary>
    public static async Task<ProcessResult> RunShellAsync(
        string fileName,
        string arguments = "",
        int timeoutMs = 300000,
        CancellationToken cancellationToken = default)
    {
        var result = new ProcessResult();
        var startTime = DateTime.Now;

        try
        {
            // With shell execute, output cannot be redirected, so StandardOutput and StandardError
            // stay empty.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true  // This allows proper shell parsing
                },
                EnableRaisingEvents = true
            };

            process.Start();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeoutMs);

            try
            {
                await process.WaitForExitAsync(cts.Token);
                result.ExitCode = process.ExitCode;
                // Note: exit code may not always indicate success for uninstallers
                result.Success = process.ExitCode == 0;
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                result.Success = false;
                result.TimedOut = !cancellationToken.IsCancellationRequested;
                result.Cancelled = cancellationToken.IsCancellationRequested;
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        result.Duration = DateTime.Now - startTime;
        return result;
    }

    /// <summary>
    /// Where the program path of an unquoted command line ends: the first space whose text before
    /// it names an existing file, as Windows reads an unquoted path with spaces such as
    /// "C:\Program Files\..."; 0 or -1 when there is none.
    /// </summary>
    public static int FindUnquotedPathEnd(string commandLine)
    {
        var space = commandLine.IndexOf(' ');
        while (space > 0 && !File.Exists(commandLine[..space]))
            space = commandLine.IndexOf(' ', space + 1);
        return space;
    }

    /// <summary>
    /// Checks if a process is running.
    /// </summary>
    public static bool IsProcessRunning(string processName)
    {
        // The name is matched without the .exe extension; the returned Process objects are not
        // disposed here.
        var processes = Process.GetProcessesByName(processName);
        return processes.Length > 0;
    }

    /// <summary>
    /// Kills all instances of a process.
    /// </summary>
    public static void KillProcess(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes)
        {
            try
            {
                process.Kill(true);
                // After Kill, the wait is at most five seconds per process; failures on one
                // instance do not stop the others.
                process.WaitForExit(5000);
            }
            catch { }
            finally
            {
                process.Dispose();
            }
        }
    }
}

/// <summary>
/// Result of a process execution.
/// </summary>
public class ProcessResult
{
    /// <summary>
    /// Success is true only when the process exited with code 0 within the timeout.
    /// </summary>
    public bool Success { get; set; }
    public int ExitCode { get; set; }
    public string StandardOutput { get; set; } = string.Empty;
    public string StandardError { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// TimedOut and Cancelled are never both true; both stay false when the start itself failed.
    /// </summary>
    public bool TimedOut { get; set; }
    public bool Cancelled { get; set; }
    public TimeSpan Duration { get; set; }
}

using System.Diagnostics;
using System.Security.Principal;

namespace SystemCare.Core.Helpers;

/// <summary>
/// Checks for and asks for administrator rights.
/// </summary>
public static class AdminHelper
{
    public static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts this program again elevated, with the same arguments; false when the start fails or
    /// the user declines the elevation prompt.
    /// </summary>
    public static bool RestartAsAdmin()
    {
        try
        {
            var executable = Environment.ProcessPath;
            if (string.IsNullOrEmpty(executable))
                return false;

            var startInfo = new ProcessStartInfo(executable) { UseShellExecute = true, Verb = "runas" };
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
                startInfo.ArgumentList.Add(argument);

            return Process.Start(startInfo) != null;
        }
        catch
        {
            return false;
        }
    }
}

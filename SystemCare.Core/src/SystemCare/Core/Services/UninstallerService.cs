/*
 * Lists the programs registered under three Uninstall registry keys, runs a program's own
 * uninstaller or removes its folder and entry by force, and passes leftover scans and removals to
 * the injected ILeftoverScanner. A program's Id is the full path of its Uninstall key, so each
 * uninstall call looks the program up again through FindProgram and ReadProgram instead of using a
 * cached list. The only shared state is the read-only key table and the logger. Listing and
 * force-uninstall run on the thread pool, and the listing checks for cancellation between registry
 * subkeys.
 */
using System.Globalization;
using Microsoft.Win32;
using Serilog;
using SystemCare.Core.Helpers;

namespace SystemCare.Core.Services;

/// <summary>
/// Lists installed programs from the Uninstall keys and removes them.
/// </summary>
public class UninstallerService : IUninstallerService
{
    private static readonly ILogger Logger = Log.ForContext<UninstallerService>();
    /// <summary>
    /// Used only by ScanForLeftoversAsync and RemoveLeftoversAsync.
    /// </summary>
    private readonly ILeftoverScanner _leftoverScanner;

    /// <summary>
    /// The 64-bit machine key, its 32-bit WOW6432Node twin, and the current user's key.
    /// </summary>
    private static readonly (string Path, bool Is64Bit)[] UninstallKeys =
    [
        (@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true),
        (@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", false),
        (@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", Environment.Is64BitOperatingSystem)
    ];

    public UninstallerService(ILeftoverScanner leftoverScanner)
    {
        _leftoverScanner = leftoverScanner;
    }

    /// <summary>
    /// Walks the keys in table order and reads every subkey through ReadProgram. Records are not
    /// merged across keys, so a program registered under two of the keys yields two records with
    /// different Ids. Passing the token to Task.Run only stops a task that has not started yet;
    /// once it is running, cancellation is picked up by the per-subkey check.
    /// </summary>
    public Task<IEnumerable<InstalledProgramInfo>> GetInstalledProgramsAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IEnumerable<InstalledProgramInfo>>(() =>
        {
            var programs = new List<InstalledProgramInfo>();

            foreach (var (uninstallPath, is64Bit) in UninstallKeys)
            {
                foreach (var subKeyName in RegistryHelper.EnumerateSubKeys(uninstallPath))
                {
                    // Checked before each subkey read, so a cancel takes effect between entries
                    // and the returned task ends cancelled rather than returning a partial list.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The joined path becomes both the record's Id and its RegistryKeyPath.
                    var program = ReadProgram(uninstallPath + "\\" + subKeyName, is64Bit);
                    // Entries without a display name are not shown as programs.
                    if (program != null && !string.IsNullOrWhiteSpace(program.Name))
                        programs.Add(program);
                }
            }

            // Sorts by name ignoring case under the current culture, and ToList materializes the
            // result so callers get a finished list rather than a lazy query.
            return programs.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }, cancellationToken);
    }

    public async Task<UninstallResult> UninstallProgramAsync(string programId, bool silent = false, CancellationToken cancellationToken = default)
    {
        // Null when the id lies under none of the three keys or when the key can no longer be
        // opened or read.
        var program = FindProgram(programId);
        if (program == null)
            return new UninstallResult { Success = false, ErrorMessage = "Program not found" };

        // The quiet string is taken only when silent is set and it is not blank. If it is blank,
        // UninstallString runs, but silent is still passed on to RunUninstallerAsync.
        var command = silent && !string.IsNullOrWhiteSpace(program.QuietUninstallString)
            ? program.QuietUninstallString
            : program.UninstallString;

        if (string.IsNullOrWhiteSpace(command))
            return new UninstallResult { Success = false, ErrorMessage = "The program has no uninstall command" };

        Logger.Information("Uninstalling {Name}: {Command}", program.Name, command);
        var result = await ProcessHelper.RunUninstallerAsync(command, silent, cancellationToken);

        // ErrorMessage is null on success. On failure the helper's own message comes first, then a
        // timeout, then a cancellation, and otherwise the exit code. For example, exit code 1 with
        // no message and no timeout or cancel gives "The uninstaller exited with code 1".
        return new UninstallResult
        {
            Success = result.Success,
            ExitCode = result.ExitCode,
            Duration = result.Duration,
            ErrorMessage = result.Success ? null
                : result.ErrorMessage ?? (result.TimedOut ? "The uninstaller timed out"
                : result.Cancelled ? "The uninstall was cancelled"
                : $"The uninstaller exited with code {result.ExitCode}")
        };
    }

    /// <summary>
    /// Removes the program's folder and its Uninstall entry without running its uninstaller.
    /// </summary>
    public Task<UninstallResult> ForceUninstallProgramAsync(string programId, CancellationToken cancellationToken = default)
    {
        // Success depends only on removing the registry key. A folder that cannot be deleted is
        // only logged, so a run that leaves files behind can still report success.
        return Task.Run(() =>
        {
            // Taken before the lookup, so Duration also covers the registry read and both
            // deletions.
            var startTime = DateTime.Now;
            var program = FindProgram(programId);
            if (program == null)
                return new UninstallResult { Success = false, ErrorMessage = "Program not found" };

            // A blank InstallLocation skips folder deletion entirely rather than being treated as
            // a path.
            if (!string.IsNullOrWhiteSpace(program.InstallLocation) && !FileSystemHelper.SafeDeleteDirectory(program.InstallLocation, recursive: true))
                Logger.Warning("Could not delete install folder of {Name}: {Path}", program.Name, program.InstallLocation);

            // RegistryKeyPath equals the program's Id, so this deletes the same key that
            // FindProgram just read.
            var removed = RegistryHelper.SafeDeleteKey(program.RegistryKeyPath);
            Logger.Information("Force uninstalled {Name}: entry removed = {Removed}", program.Name, removed);

            return new UninstallResult
            {
                Success = removed,
                ErrorMessage = removed ? null : "The program's registry entry could not be removed",
                Duration = DateTime.Now - startTime
            };
        }, cancellationToken);
    }

    public async Task<IEnumerable<LeftoverInfo>> ScanForLeftoversAsync(string programName, string installLocation, CancellationToken cancellationToken = default)
    {
        // Only ProgramName and InstallLocation are set on the options.
        var result = await _leftoverScanner.ScanAsync(
            new LeftoverScanOptions { ProgramName = programName, InstallLocation = installLocation },
            cancellationToken: cancellationToken);
        return result.Leftovers;
    }

    public async Task<bool> RemoveLeftoversAsync(IEnumerable<LeftoverInfo> leftovers, CancellationToken cancellationToken = default)
    {
        var result = await _leftoverScanner.CleanAsync(leftovers, cancellationToken);
        // Only the Success flag of the scanner's clean result is passed back.
        return result.Success;
    }

    /// <summary>
    /// A program's id is the full path of its Uninstall key.
    /// </summary>
    private static InstalledProgramInfo? FindProgram(string programId)
    {
        // The table path is matched together with a trailing backslash, so an id must lie below
        // one of the three keys; a sibling key whose name only begins with "Uninstall" does not
        // match. No table path is a prefix of another, so the match does not depend on order. When
        // nothing matches, FirstOrDefault returns the default tuple, whose Path is null. programId
        // must not be null.
        var match = UninstallKeys.FirstOrDefault(k => programId.StartsWith(k.Path + "\\", StringComparison.OrdinalIgnoreCase));
        // For example, an id under the WOW6432Node key matches the second entry and is read with
        // Is64Bit false.
        return match.Path == null ? null : ReadProgram(programId, match.Is64Bit);
    }

    /// <summary>
    /// Returns null when the key cannot be opened or any read throws, so one unreadable entry is
    /// skipped without stopping the listing.
    /// </summary>
    private static InstalledProgramInfo? ReadProgram(string keyPath, bool is64Bit)
    {
        try
        {
            using var key = RegistryHelper.OpenKey(keyPath);
            if (key == null)
                return null;

            // A missing value gives an empty string, and any other value type is turned into text
            // with ToString before trimming.
            string Text(string name) => key.GetValue(name)?.ToString()?.Trim() ?? string.Empty;

            // EstimatedSize counts only when the value is stored as an integer (a DWORD). The
            // 1024L makes the multiplication long, so 2048 gives 2,097,152 bytes and large sizes
            // do not overflow int. A value of any other type, or a missing one, gives 0.
            return new InstalledProgramInfo
            {
                Id = keyPath,
                Name = Text("DisplayName"),
                Publisher = Text("Publisher"),
                Version = Text("DisplayVersion"),
                InstallDate = DateTime.TryParseExact(Text("InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
                // EstimatedSize is stored in kilobytes.
                EstimatedSize = key.GetValue("EstimatedSize") is int kilobytes ? kilobytes * 1024L : 0,
                InstallLocation = Text("InstallLocation").Trim('"'),
                UninstallString = Text("UninstallString"),
                QuietUninstallString = Text("QuietUninstallString"),
                ModifyPath = Text("ModifyPath"),
                IconPath = Text("DisplayIcon"),
                RegistryKeyPath = keyPath,
                IsSystemComponent = key.GetValue("SystemComponent") is int systemComponent && systemComponent == 1,
                Is64Bit = is64Bit
            };
        }
        catch (Exception ex)
        {
            // Logged at Debug level only, so an unreadable entry is skipped without a warning.
            Logger.Debug(ex, "Error reading uninstall entry: {Path}", keyPath);
            return null;
        }
    }
}

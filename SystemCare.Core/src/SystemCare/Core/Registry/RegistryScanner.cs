/*
 * Scans one category on a thread-pool task: each key path is opened through RegistryHelper and
 * handed to ScanKey, which chooses a check by the category's ScanType. A check reads either the
 * key's own values or its direct subkeys through ForEachSubKey. Candidate paths come from
 * ReferencedPath or ExtractPath, and an issue is added only when IsMissing holds. Progress reports
 * carry registry key paths. Cancellation propagates to the caller, while any other error is logged
 * at debug level and skips the rest of that key or subkey.
 */
using Microsoft.Win32;
using Serilog;
using SystemCare.Core.Helpers;
using SystemCare.Core.Services;

namespace SystemCare.Core.Registry;

/// <summary>
/// Finds the entries of a category's keys that point at files or folders that no longer exist.
/// Only fully qualified paths are judged; a relative name or a bare program name is left alone.
/// </summary>
public class RegistryScanner
{
    private static readonly ILogger Logger = Log.ForContext<RegistryScanner>();

    /// <summary>
    /// The MUI cache stores "path.FriendlyAppName" and "path.ApplicationCompany" as value names.
    /// </summary>
    private static readonly string[] MuiCacheSuffixes = [".FriendlyAppName", ".ApplicationCompany"];

    public Task<List<RegistryIssueInfo>> ScanCategoryAsync(
        RegistryScanCategory category,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // With the token passed here, a token that is already cancelled stops the task before it
        // starts, and the task ends cancelled.
        return Task.Run(() =>
        {
            var issues = new List<RegistryIssueInfo>();

            foreach (var keyPath in category.KeyPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(keyPath);

                try
                {
                    // A path with an unknown hive or a missing key opens as null and is passed
                    // over without a log entry.
                    using var key = RegistryHelper.OpenKey(keyPath);
                    if (key != null)
                        ScanKey(category, keyPath, key, issues, progress, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the task ends cancelled instead of returning a partial list.
                    throw;
                }
                catch (Exception ex)
                {
                    // An unreadable key is skipped; the rest of the category is still scanned.
                    Logger.Debug(ex, "Error scanning registry key: {Path}", keyPath);
                }
            }

            return issues;
        }, cancellationToken);
    }

    private static void ScanKey(
        RegistryScanCategory category,
        string keyPath,
        RegistryKey key,
        List<RegistryIssueInfo> issues,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Builds each issue from the category's IssueCategory and Severity; a null value is stored
        // as an empty string.
        void Add(string path, string valueName, string? currentValue, string description) => issues.Add(new RegistryIssueInfo
        {
            Category = category.IssueCategory,
            KeyPath = path,
            ValueName = valueName,
            CurrentValue = currentValue ?? string.Empty,
            Description = description,
            Severity = category.Severity
        });

        switch (category.ScanType)
        {
            case RegistryScanType.FileReference:
                foreach (var name in key.GetValueNames())
                {
                    // GetValue expands REG_EXPAND_SZ data. Binary data becomes a type name, which
                    // is not a fully qualified path, so it is never reported.
                    var data = key.GetValue(name)?.ToString();
                    var path = ReferencedPath(name, data);
                    if (IsMissing(path))
                        Add(keyPath, name, data, $"{category.Name}: missing file {path}");
                }

                // Keys such as App Paths hold one subkey per program, with the path as its default value.
                ForEachSubKey(keyPath, key, progress, ct, (subPath, subKey) =>
                {
                    var data = subKey.GetValue(string.Empty)?.ToString();
                    var path = ExtractPath(data);
                    if (IsMissing(path))
                        Add(subPath, "(Default)", data, $"{category.Name}: missing file {path}");
                });
                break;

            case RegistryScanType.FolderReference:
            case RegistryScanType.InstallerEntry:
                foreach (var name in key.GetValueNames())
                {
                    var data = key.GetValue(name)?.ToString();
                    // Installer folder values are named by the folder path itself. When the name
                    // is not a fully qualified path, the expanded data is used instead.
                    var folder = Path.IsPathFullyQualified(name) ? name : Environment.ExpandEnvironmentVariables(data ?? string.Empty);
                    if (IsMissing(folder))
                        Add(keyPath, name, data, $"{category.Name}: missing folder {folder}");
                }
                break;

            case RegistryScanType.UninstallEntry:
                ForEachSubKey(keyPath, key, progress, ct, (subPath, subKey) =>
                {
                    // An entry without InstallLocation yields an empty string, which IsMissing
                    // rejects, so entries that never recorded a folder are not reported.
                    var location = Environment.ExpandEnvironmentVariables(subKey.GetValue("InstallLocation")?.ToString() ?? string.Empty).Trim('"');
                    var name = subKey.GetValue("DisplayName")?.ToString() ?? KeyName(subPath);
                    if (IsMissing(location))
                        Add(subPath, string.Empty, location, $"{name}: install folder {location} no longer exists");
                });
                break;

            case RegistryScanType.FileExtension:
                foreach (var extension in key.GetSubKeyNames().Where(n => n.StartsWith('.')))
                {
                    ct.ThrowIfCancellationRequested();
                    using var subKey = key.OpenSubKey(extension);
                    // For ".txt" with default value "txtfile", the scan looks for
                    // HKEY_CURRENT_USER\SOFTWARE\Classes\txtfile and the HKLM equivalent. An
                    // extension with an empty default value is not reported.
                    var progId = subKey?.GetValue(string.Empty)?.ToString();
                    // Windows merges the user's and the machine's classes, so the program type may stand in either.
                    if (!string.IsNullOrWhiteSpace(progId) && !category.KeyPaths.Any(p => RegistryHelper.KeyExists(p + "\\" + progId)))
                        Add(keyPath + "\\" + extension, "(Default)", progId, $"File type {extension} points to missing program type {progId}");
                }
                break;

            case RegistryScanType.ComObject:
                ForEachSubKey(keyPath, key, progress, ct, (subPath, subKey) =>
                {
                    // InprocServer32 is checked first; when that subkey is absent its path comes
                    // out empty, is not counted as missing, and the loop moves on to
                    // LocalServer32.
                    foreach (var serverName in new[] { "InprocServer32", "LocalServer32" })
                    {
                        using var server = subKey.OpenSubKey(serverName);
                        var data = server?.GetValue(string.Empty)?.ToString();
                        var path = ExtractPath(data);
                        if (IsMissing(path))
                        {
                            Add(subPath, "(Default)", data, $"COM object {KeyName(subPath)}: missing server {path}");
                            // Stops after the first missing server, so each CLSID produces at most
                            // one issue.
                            break;
                        }
                    }
                });
                break;

            case RegistryScanType.FontReference:
                var fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                foreach (var name in key.GetValueNames())
                {
                    var file = key.GetValue(name)?.ToString() ?? string.Empty;
                    // Font data is usually a bare file name, so "arial.ttf" is checked as
                    // arial.ttf inside the Fonts folder.
                    var path = Path.IsPathFullyQualified(file) ? file : Path.Combine(fontsFolder, file);
                    if (file.Length > 0 && IsMissing(path))
                        Add(keyPath, name, file, $"Font {name}: missing file {path}");
                }
                break;

            case RegistryScanType.ServiceEntry:
                var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                ForEachSubKey(keyPath, key, progress, ct, (subPath, subKey) =>
                {
                    var imagePath = subKey.GetValue("ImagePath")?.ToString();
                    // The prefix "\SystemRoot\" is 12 characters long, so
                    // "\SystemRoot\System32\drivers\x.sys" becomes System32\drivers\x.sys under
                    // the Windows folder. A relative image path is never fully qualified and is
                    // therefore not reported.
                    if (imagePath != null && imagePath.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                        imagePath = Path.Combine(windowsFolder, imagePath[12..]);
                    var path = ExtractPath(imagePath);
                    if (IsMissing(path))
                        Add(subPath, string.Empty, imagePath, $"Service {KeyName(subPath)}: missing program {path}");
                });
                break;
        }
    }

    /// <summary>
    /// Visits only direct subkeys, not deeper levels. The cancellation check sits outside the try,
    /// so it escapes; any error inside one subkey is logged and the next subkey is still checked.
    /// </summary>
    private static void ForEachSubKey(
        string keyPath,
        RegistryKey key,
        IProgress<string>? progress,
        CancellationToken ct,
        Action<string, RegistryKey> check)
    {
        foreach (var name in key.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();
            var subPath = keyPath + "\\" + name;
            progress?.Report(subPath);

            try
            {
                using var subKey = key.OpenSubKey(name);
                if (subKey != null)
                    check(subPath, subKey);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Error scanning registry key: {Path}", subPath);
            }
        }
    }

    /// <summary>
    /// The path a value refers to: the value name itself where it is a path (shared DLLs, MUI
    /// cache), a file inside the folder named by the data (help files), or the program of the
    /// command in the data (startup entries).
    /// </summary>
    private static string ReferencedPath(string name, string? data)
    {
        // Strips a MUI suffix, so "C:\Tools\app.exe.FriendlyAppName" is checked as
        // C:\Tools\app.exe.
        var suffix = MuiCacheSuffixes.FirstOrDefault(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
        var namePath = suffix == null ? name : name[..^suffix.Length];
        if (Path.IsPathFullyQualified(namePath))
            return namePath;

        var expanded = Environment.ExpandEnvironmentVariables(data ?? string.Empty).Trim();
        // Help entries name a file and hold its folder, so "x.chm" with data "C:\Help" is checked
        // as C:\Help\x.chm. If that folder itself is gone, ExtractPath below returns C:\Help, and
        // the folder is reported instead.
        if (Path.HasExtension(name) && Directory.Exists(expanded))
            return Path.Combine(expanded, name);

        return ExtractPath(data);
    }

    /// <summary>
    /// The program of a command line: the quoted part, else the text up to ".exe", else the text
    /// before an icon index such as ",0".
    /// </summary>
    private static string ExtractPath(string? command)
    {
        // Expands environment variables here as well, because data taken from REG_SZ values or
        // from service image paths may still contain them.
        var text = Environment.ExpandEnvironmentVariables(command ?? string.Empty).Trim();
        if (text.StartsWith('"'))
        {
            var endQuote = text.IndexOf('"', 1);
            // "\"C:\Program Files\App\app.exe\" /min" yields C:\Program Files\App\app.exe. Without
            // a closing quote, the text is returned with the quotes trimmed.
            return endQuote > 0 ? text[1..endQuote] : text.Trim('"');
        }

        // Text that already names an existing file or folder is returned whole, so spaces and
        // commas inside it are not cut off.
        if (File.Exists(text) || Directory.Exists(text))
            return text;

        // "C:\App\app.exe /min" is cut after the first ".exe" to give C:\App\app.exe.
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0)
            return text[..(exe + 4)];

        // "C:\x\lib.dll,0" yields C:\x\lib.dll. Text without a comma comes back whole, arguments
        // included.
        return text.Split(',')[0].Trim();
    }

    /// <summary>
    /// Text after the last backslash; a path without one is returned whole.
    /// </summary>
    private static string KeyName(string keyPath) => keyPath[(keyPath.LastIndexOf('\\') + 1)..];

    private static bool IsMissing(string path)
    {
        // Empty or relative paths are never counted as missing, and an existing folder counts as
        // present just as a file does.
        return !string.IsNullOrWhiteSpace(path) &&
               Path.IsPathFullyQualified(path) &&
               !File.Exists(path) &&
               !Directory.Exists(path);
    }
}

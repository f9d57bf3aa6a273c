/*
 * Finds what a program left behind by matching name variants of it against folder names in common
 * install, data and temp folders, and against subkey names under the common software registry
 * roots, then deletes chosen findings. ScanAsync turns the program name into search terms with
 * GenerateSearchTerms and RemoveCommonWords. It then runs the file system scan and the registry
 * scan in that order, and both scans test names through MatchesSearchTerms. CleanAsync takes the
 * LeftoverInfo entries, scanned or not, and dispatches each one on its Type to a file, folder,
 * registry key or registry value delete.
 */
using Serilog;
using SystemCare.Core.Helpers;
using SystemCare.Core.Registry;

namespace SystemCare.Core.Services;

public class UninstallResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int ExitCode { get; set; }
    public TimeSpan Duration { get; set; }
}

public class LeftoverScanner : ILeftoverScanner
{
    private static readonly ILogger Logger = Log.ForContext<LeftoverScanner>();

    // Common paths to check for leftovers
    private static readonly string[] CommonLeftoverPaths =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
    ];

    // Registry paths to check for leftovers
    private static readonly string[] CommonRegistryPaths =
    [
        @"HKEY_CURRENT_USER\SOFTWARE",
        @"HKEY_LOCAL_MACHINE\SOFTWARE",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node"
    ];

    /// <summary>
    /// Success starts true and only an exception turns it false; an empty scan is still a success.
    /// Progress reports carry only the location name, never counts.
    /// </summary>
    public async Task<LeftoverScanResult> ScanAsync(
        LeftoverScanOptions options,
        IProgress<LeftoverScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Wall-clock start; Duration is set after the catch, so failed scans report their elapsed
        // time too.
        var startTime = DateTime.Now;
        var result = new LeftoverScanResult { Success = true };

        try
        {
            // A null ProgramName throws here, and the catch below turns that into a failed result
            // rather than an exception.
            var programName = options.ProgramName.Trim();
            var searchTerms = GenerateSearchTerms(programName);

            Logger.Information("Scanning for leftovers: {Program}", programName);

            if (options.ScanFileSystem)
            {
                progress?.Report(new LeftoverScanProgress
                {
                    CurrentLocation = "File System"
                });

                var fileLeftovers = await ScanFileSystemAsync(searchTerms, options.InstallLocation, options.Publisher, cancellationToken);
                result.Leftovers.AddRange(fileLeftovers);
                // Only folder entries carry a Size; registry entries leave it at its default, so
                // TotalSize counts file-system bytes only.
                result.TotalSize += fileLeftovers.Sum(l => l.Size);
            }

            if (options.ScanRegistry)
            {
                progress?.Report(new LeftoverScanProgress
                {
                    CurrentLocation = "Registry"
                });

                var regLeftovers = await ScanRegistryAsync(searchTerms, options.Publisher, cancellationToken);
                result.Leftovers.AddRange(regLeftovers);
            }

            Logger.Information("Found {Count} leftovers totaling {Size} bytes",
                result.Leftovers.Count, result.TotalSize);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error scanning for leftovers");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        result.Duration = DateTime.Now - startTime;
        return result;
    }

    public Task<LeftoverCleanResult> CleanAsync(
        IEnumerable<LeftoverInfo> leftovers,
        CancellationToken cancellationToken = default)
    {
        // The sequence is materialized on the caller's thread, so a lazy query runs once, up
        // front, and later changes to the source do not reach the background loop.
        var snapshot = leftovers.ToList();
        return Task.Run(() =>
        {
            var result = new LeftoverCleanResult { Success = true };

            foreach (var leftover in snapshot)
            {
                // Cancellation throws out of the task, so the counts gathered so far are not
                // returned.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    bool deleted = false;

                    switch (leftover.Type)
                    {
                        case LeftoverItemType.File:
                            // A false return counts as a failure just like an exception does.
                            deleted = FileSystemHelper.SafeDeleteFile(leftover.Path);
                            break;

                        case LeftoverItemType.Folder:
                            deleted = FileSystemHelper.SafeDeleteDirectory(leftover.Path, recursive: true);
                            break;

                        case LeftoverItemType.RegistryKey:
                            deleted = RegistryHelper.SafeDeleteKey(leftover.Path);
                            break;

                        case LeftoverItemType.RegistryValue:
                            // A value path has the form key::valueName, for example
                            // HKEY_CURRENT_USER\SOFTWARE\Foo::Bar splits into the key and Bar. Any
                            // other piece count leaves deleted false and the item is recorded as
                            // failed; a Type matching no case fails the same way.
                            var parts = leftover.Path.Split(["::"], StringSplitOptions.None);
                            if (parts.Length == 2)
                            {
                                deleted = RegistryHelper.SafeDeleteValue(parts[0], parts[1]);
                            }
                            break;
                    }

                    if (deleted)
                    {
                        result.ItemsCleaned++;
                        // Registry entries add their default Size, so only deleted folders and
                        // files grow SpaceRecovered.
                        result.SpaceRecovered += leftover.Size;
                    }
                    else
                    {
                        result.ItemsFailed++;
                        result.FailedItems.Add(leftover.Path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Failed to clean leftover: {Path}", leftover.Path);
                    result.ItemsFailed++;
                    result.FailedItems.Add(leftover.Path);
                }
            }

            // Success is recomputed from the failure count, so one failed item marks the whole run
            // unsuccessful.
            result.Success = result.ItemsFailed == 0;
            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Example: "Foo Software Inc" adds itself and its lowercase form, "Foo" with common words
    /// removed, and "FooSoftwareInc" with spaces dropped. Distinct ignores case, so the lowercase
    /// copy folds into the original and three terms remain. An empty name produces an empty list,
    /// which makes every name test fail.
    /// </summary>
    private List<string> GenerateSearchTerms(string programName)
    {
        var terms = new List<string>();

        // Add program name variations; an empty name would match every folder and key, so it adds
        // no term.
        if (programName.Length > 0)
        {
            terms.Add(programName);
            terms.Add(programName.ToLowerInvariant());
        }

        // Remove common words and keep key terms
        var cleanName = RemoveCommonWords(programName);
        if (!string.IsNullOrWhiteSpace(cleanName))
            terms.Add(cleanName);

        // Add abbreviated versions
        var abbreviation = programName.Replace(" ", "");
        // A name without spaces gives the same string back, so no extra term is added.
        if (abbreviation != programName)
            terms.Add(abbreviation);

        return terms.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Words are split on spaces and compared in lowercase, so "Inc" and "INC." are dropped but
    /// "Inc," is kept. A name made only of such words returns an empty string, which the caller
    /// skips.
    /// </summary>
    private string RemoveCommonWords(string name)
    {
        var common = new[] { "software", "inc", "inc.", "llc", "corp", "corporation", "ltd", "limited" };
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var filtered = words.Where(w => !common.Contains(w.ToLowerInvariant())).ToArray();
        return string.Join(" ", filtered);
    }

    /// <summary>
    /// Folders are collected in three passes: the given install location, then matches under the
    /// common roots (and, with a publisher, under each root's publisher subfolder), then matches in
    /// the temp folders. Each match's size is computed during the scan.
    /// </summary>
    private Task<List<LeftoverInfo>> ScanFileSystemAsync(
        List<string> searchTerms,
        string? installLocation,
        string? publisher,
        CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var leftovers = new List<LeftoverInfo>();

            // Check install location if specified
            if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
            {
                leftovers.Add(new LeftoverInfo
                {
                    Type = LeftoverItemType.Folder,
                    Path = installLocation,
                    Description = "Install location folder",
                    Size = FileSystemHelper.GetDirectorySize(installLocation)
                });
            }

            // Scan common locations. A publisher's folder is shared by its programs, so it is not
            // matched itself; the program's folders inside it are.
            foreach (var basePath in string.IsNullOrWhiteSpace(publisher) ? CommonLeftoverPaths
                         : CommonLeftoverPaths.Concat(CommonLeftoverPaths.Select(p => Path.Combine(p, publisher.Trim()))))
            {
                // Cancellation is checked once per root, not per subfolder.
                ct.ThrowIfCancellationRequested();

                if (!Directory.Exists(basePath))
                    continue;

                try
                {
                    foreach (var dir in Directory.EnumerateDirectories(basePath))
                    {
                        var dirName = Path.GetFileName(dir);

                        if (MatchesSearchTerms(dirName, searchTerms))
                        {
                            // Skip if already in list
                            if (leftovers.Any(l => l.Path.Equals(dir, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            leftovers.Add(new LeftoverInfo
                            {
                                Type = LeftoverItemType.Folder,
                                Path = dir,
                                Description = "Found in " + Path.GetFileName(basePath),
                                Size = FileSystemHelper.GetDirectorySize(dir)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable root is logged and skipped, and the remaining roots are still
                    // scanned.
                    Logger.Debug(ex, "Error scanning directory: {Path}", basePath);
                }
            }

            // Check temp folders
            var tempPaths = new[]
            {
                Path.GetTempPath(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")
            };

            foreach (var tempPath in tempPaths)
            {
                ct.ThrowIfCancellationRequested();

                if (!Directory.Exists(tempPath))
                    continue;

                try
                {
                    foreach (var item in Directory.EnumerateDirectories(tempPath))
                    {
                        var name = Path.GetFileName(item);
                        if (MatchesSearchTerms(name, searchTerms))
                        {
                            if (leftovers.Any(l => l.Path.Equals(item, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            leftovers.Add(new LeftoverInfo
                            {
                                Type = LeftoverItemType.Folder,
                                Path = item,
                                Description = "Temporary folder",
                                Size = FileSystemHelper.GetDirectorySize(item)
                            });
                        }
                    }
                }
                catch { }
            }

            return leftovers;
        }, ct);
    }

    /// <summary>
    /// Only subkey names are matched, never value names, and entries get no size. Example: subkey
    /// "Foo" under HKEY_LOCAL_MACHINE\SOFTWARE becomes HKEY_LOCAL_MACHINE\SOFTWARE\Foo.
    /// </summary>
    private Task<List<LeftoverInfo>> ScanRegistryAsync(
        List<string> searchTerms,
        string? publisher,
        CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var leftovers = new List<LeftoverInfo>();

            // As with folders, the program's keys are looked for inside the publisher's key.
            foreach (var regPath in string.IsNullOrWhiteSpace(publisher) ? CommonRegistryPaths
                         : CommonRegistryPaths.Concat(CommonRegistryPaths.Select(p => p + "\\" + publisher.Trim())))
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    foreach (var subKeyName in RegistryHelper.EnumerateSubKeys(regPath))
                    {
                        if (MatchesSearchTerms(subKeyName, searchTerms))
                        {
                            var fullPath = regPath + "\\" + subKeyName;

                            // Skip protected keys
                            if (RegistryHelper.IsKeyProtected(fullPath))
                                continue;

                            leftovers.Add(new LeftoverInfo
                            {
                                Type = LeftoverItemType.RegistryKey,
                                Path = fullPath,
                                Description = "Registry key"
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A root or publisher key that fails to enumerate is logged and skipped.
                    Logger.Debug(ex, "Error scanning registry: {Path}", regPath);
                }
            }

            return leftovers;
        }, ct);
    }

    /// <summary>
    /// A case-insensitive substring test against each term; "Foo" matches "FooBar Tools" and also
    /// "Food". Blank text, or an empty term list, never matches.
    /// </summary>
    private bool MatchesSearchTerms(string text, List<string> searchTerms)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (var term in searchTerms)
        {
            if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

/*
 * Scans and cleans registry issues grouped into categories. ScanAsync picks categories through
 * GetEnabledCategories from the option flags, runs one RegistryScanner over them in turn and
 * collects the issues while reporting progress. CleanAsync first asks the injected backup service
 * to back up the issues' key paths, then deletes each named value or whole key, counting successes
 * and failures. Both methods put errors and cancellation into the returned result instead of
 * throwing, except when the issues sequence itself fails to enumerate.
 */
using System.Diagnostics;
using Serilog;
using SystemCare.Core.Helpers;
using SystemCare.Core.Registry;

namespace SystemCare.Core.Services;

/// <summary>
/// Registry cleaner implementation
/// </summary>
public class RegistryCleanerService : IRegistryCleanerService
{
    /// <summary>
    /// One static logger is shared by all instances and tagged with this class as its source
    /// context.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<RegistryCleanerService>();
    /// <summary>
    /// Used only by CleanAsync, before any registry entry is deleted.
    /// </summary>
    private readonly IBackupService _backupService;

    public RegistryCleanerService(IBackupService backupService)
    {
        _backupService = backupService;
    }

    public IEnumerable<RegistryCategoryInfo> GetCategories()
    {
        // The Select is deferred, so each enumeration of the returned sequence reads AllCategories
        // again and builds new info objects.
        return RegistryCategories.AllCategories.Select(c => new RegistryCategoryInfo
        {
            Category = MapCategory(c.Id),
            Name = c.Name,
            Description = c.Description,
            IsEnabled = c.IsEnabled
        });
    }

    public async Task<RegistryScanResult> ScanAsync(
        RegistryScanOptions options,
        IProgress<RegistryScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Local wall-clock time; Duration is set from it on success, failure and cancellation
        // alike.
        var startTime = DateTime.Now;
        var result = new RegistryScanResult { Success = true };

        try
        {
            // One scanner instance serves every enabled category in the loop below.
            var scanner = new RegistryScanner();
            // Categories are filtered by option flags before scanning, so the total used for
            // progress counts only enabled ones.
            var enabledCategories = GetEnabledCategories(options);
            var totalCategories = enabledCategories.Count;
            var completedCategories = 0;
            var totalIssues = 0;

            Logger.Information("Starting registry scan with {Count} categories", totalCategories);

            foreach (var category in enabledCategories)
            {
                // Throwing here jumps to the cancellation handler, which keeps the issues from
                // categories already finished in result.Issues.
                cancellationToken.ThrowIfCancellationRequested();

                // Reported before the category runs, so CompletedCategories counts finished ones;
                // with five enabled categories, the third reports CompletedCategories 2 and
                // TotalCategories 5.
                progress?.Report(new RegistryScanProgress
                {
                    CurrentCategory = category.Name,
                    TotalCategories = totalCategories,
                    CompletedCategories = completedCategories,
                    IssuesFound = totalIssues
                });

                // Per-key reports reuse the counts captured at this point, so they show the
                // category's issues only after it finishes.
                var progressHandler = new Progress<string>(key =>
                {
                    progress?.Report(new RegistryScanProgress
                    {
                        CurrentCategory = category.Name,
                        CurrentKey = key,
                        TotalCategories = totalCategories,
                        CompletedCategories = completedCategories,
                        IssuesFound = totalIssues
                    });
                });

                // Categories are awaited one after another, never in parallel, so issues keep
                // category order.
                var issues = await scanner.ScanCategoryAsync(category, progressHandler, cancellationToken);
                result.Issues.AddRange(issues);
                totalIssues += issues.Count;
                completedCategories++;
            }

            // This holds the number of categories completed, not the number of keys.
            result.TotalKeysScanned = completedCategories;
            Logger.Information("Registry scan complete. Found {Count} issues", result.Issues.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation differs from other failures only in its fixed message; both leave
            // Success false.
            Logger.Information("Registry scan cancelled");
            result.Success = false;
            result.ErrorMessage = "Scan was cancelled";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error during registry scan");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        result.Duration = DateTime.Now - startTime;
        return result;
    }

    public async Task<RegistryCleanResult> CleanAsync(
        IEnumerable<RegistryIssueInfo> issues,
        CancellationToken cancellationToken = default)
    {
        var result = new RegistryCleanResult { Success = true };
        // Enumerated once, outside the try, so an exception raised by the caller's sequence
        // reaches the caller instead of the result.
        var issueList = issues.ToList();

        // An empty issue list returns success at once without creating a backup.
        if (issueList.Count == 0)
            return result;

        try
        {
            // Create backup first
            var backupPaths = issueList.Select(i => i.KeyPath).Distinct().ToList();
            // The default string comparer makes Distinct case-sensitive, so paths differing only
            // in case are both passed. The backup name uses the local time formatted
            // yyyyMMdd_HHmmss, and a cancellation or exception here reaches the outer catch before
            // anything is deleted.
            var backupResult = await _backupService.CreateRegistryBackupAsync(
                backupPaths,
                $"Registry Clean {DateTime.Now:yyyyMMdd_HHmmss}",
                cancellationToken);

            // A failed backup is only logged; cleaning still proceeds without one and BackupPath
            // stays unset.
            if (backupResult.Success)
            {
                result.BackupPath = backupResult.BackupPath;
                Logger.Information("Created backup: {Path}", backupResult.BackupPath);
            }
            else
            {
                Logger.Warning("Failed to create backup: {Error}", backupResult.ErrorMessage);
            }

            // Clean issues
            foreach (var issue in issueList)
            {
                // A cancellation throws into the outer catch, which sets Success false with the
                // exception message while the counts so far stay in the result.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    bool cleaned = false;

                    // A named value is deleted on its own; an empty name or "(Default)" deletes
                    // the whole key.
                    if (!string.IsNullOrEmpty(issue.ValueName) && issue.ValueName != "(Default)")
                    {
                        // The key path and value name are passed separately here, unlike the
                        // "keyPath::valueName" form used for leftover values.
                        cleaned = RegistryHelper.SafeDeleteValue(issue.KeyPath, issue.ValueName);
                    }
                    else
                    {
                        cleaned = RegistryHelper.SafeDeleteKey(issue.KeyPath);
                    }

                    if (cleaned)
                    {
                        result.IssuesCleaned++;
                        Logger.Debug("Cleaned: {Path}", issue.KeyPath);
                    }
                    else
                    {
                        result.IssuesFailed++;
                        // The key path is recorded even when only a value failed, so one key can
                        // appear several times in FailedItems.
                        result.FailedItems.Add(issue.KeyPath);
                        Logger.Warning("Failed to clean: {Path}", issue.KeyPath);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one issue is counted as a failure and the loop goes on
                    // with the next.
                    result.IssuesFailed++;
                    result.FailedItems.Add(issue.KeyPath);
                    Logger.Warning(ex, "Error cleaning: {Path}", issue.KeyPath);
                }
            }

            // One failed issue marks the whole clean unsuccessful, though the others remain
            // deleted.
            result.Success = result.IssuesFailed == 0;
            Logger.Information("Registry clean complete. Cleaned: {Cleaned}, Failed: {Failed}",
                result.IssuesCleaned, result.IssuesFailed);
        }
        catch (Exception ex)
        {
            // This also catches backup errors and cancellation. Success becomes false, and
            // IssuesCleaned still counts the deletions made before the error.
            Logger.Error(ex, "Error during registry clean");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    private List<RegistryScanCategory> GetEnabledCategories(RegistryScanOptions options)
    {
        // The result keeps the order of RegistryCategories.AllCategories.
        var categories = new List<RegistryScanCategory>();

        foreach (var category in RegistryCategories.AllCategories)
        {
            // "services" shares the startup-entry option, and any unlisted category id is always
            // enabled.
            var isEnabled = category.Id switch
            {
                "startup" => options.ScanInvalidStartupEntries,
                "uninstall" => options.ScanObsoleteSoftware,
                "appPaths" => options.ScanInvalidAppPaths,
                "sharedDlls" => options.ScanInvalidSharedDlls,
                "fileExtensions" => options.ScanInvalidFileAssociations,
                "comObjects" => options.ScanInvalidComEntries,
                "fonts" => options.ScanInvalidFonts,
                "muiCache" => options.ScanOrphanedMuiCache,
                "helpFiles" => options.ScanObsoleteHelpFiles,
                "installer" => options.ScanInvalidInstallers,
                "services" => options.ScanInvalidStartupEntries,
                _ => true
            };

            // With every flag false, only ids missing from the switch remain, so the scan can
            // still run categories.
            if (isEnabled)
            {
                categories.Add(category);
            }
        }

        return categories;
    }

    /// <summary>
    /// The ids here repeat those in GetEnabledCategories. An id added to only one method is always
    /// enabled or is shown as InvalidFileReference.
    /// </summary>
    private RegistryIssueCategoryType MapCategory(string categoryId)
    {
        // "services" maps to the startup-entry type; unknown ids fall back to
        // InvalidFileReference.
        return categoryId switch
        {
            "startup" => RegistryIssueCategoryType.InvalidStartupEntry,
            "uninstall" => RegistryIssueCategoryType.ObsoleteSoftware,
            "appPaths" => RegistryIssueCategoryType.InvalidAppPath,
            "sharedDlls" => RegistryIssueCategoryType.InvalidSharedDll,
            "fileExtensions" => RegistryIssueCategoryType.InvalidFileAssociation,
            "comObjects" => RegistryIssueCategoryType.InvalidComEntry,
            "fonts" => RegistryIssueCategoryType.InvalidFont,
            "muiCache" => RegistryIssueCategoryType.OrphanedMuiCache,
            "helpFiles" => RegistryIssueCategoryType.ObsoleteHelpFile,
            "installer" => RegistryIssueCategoryType.InvalidInstaller,
            "services" => RegistryIssueCategoryType.InvalidStartupEntry,
            _ => RegistryIssueCategoryType.InvalidFileReference
        };
    }
}

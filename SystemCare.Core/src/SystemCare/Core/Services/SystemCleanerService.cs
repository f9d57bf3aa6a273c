/*
 * Finds reclaimable disk data and deletes the items the caller picks. The data comes from Windows
 * temp, log, update, thumbnail and crash-dump folders, the recycle bin, and Chrome, Edge, Firefox
 * and Office profile folders. ScanAsync runs the scanners chosen by CleanerScanOptions one after
 * another, and each returns CleanerItems holding a path, a byte size and a file count. CleanAsync
 * takes items back and acts on each one's ItemType: it deletes a file, empties a folder, or hands
 * a special item to the shell or ipconfig. FolderFilePatterns keeps sizing and deleting in step,
 * since GetFolderStatsAsync and CleanFolderContentsAsync both list files through EnumerateFiles
 * with the same pattern.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;

namespace SystemCare.Core.Services;

/// <summary>
/// Service for cleaning system files, caches, and temporary files
/// </summary>
public class SystemCleanerService : ISystemCleanerService
{
    /// <summary>
    /// A single static logger shared by every instance, tagged with this class as its source
    /// context.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<SystemCleanerService>();
    
    /// <summary>
    /// Unicode marshalling sends the optional root path as a wide string; EmptyRecycleBin passes a
    /// null root, which the shell treats as all drives.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);
    
    /// <summary>
    /// OR-ing the three bits gives 7.
    /// </summary>
    private const uint SHERB_FLAGS = 0x00000001 | 0x00000002 | 0x00000004; // No confirm, no progress, no sound

    // The files that the Folder items of these categories size, and that cleaning them deletes.
    private static readonly Dictionary<CleanerCategoryType, string> FolderFilePatterns = new()
    {
        [CleanerCategoryType.WindowsLogs] = "*.log;*.txt;*.etl",
        [CleanerCategoryType.ThumbnailCache] = "thumbcache_*.db",
        [CleanerCategoryType.MemoryDumps] = "*.dmp"
    };

    /// <summary>
    /// Builds a fresh list on each call, so callers may change the returned objects freely.
    /// ScanAsync picks its work from CleanerScanOptions flags, not from these Ids or IsEnabled
    /// values. The Windows group is typed WindowsTemp and the Applications group is typed Office,
    /// even though their subcategories cover more than that.
    /// </summary>
    public IEnumerable<CleanerCategory> GetCategories()
    {
        return new List<CleanerCategory>
        {
            new()
            {
                Type = CleanerCategoryType.WindowsTemp,
                Name = "Windows",
                Description = "Windows system temporary files and caches",
                Icon = "MicrosoftWindows",
                SubCategories = new List<CleanerSubCategory>
                {
                    new() { Id = "temp", Name = "Temporary Files", Description = "Windows temp folder", IsEnabled = true },
                    new() { Id = "recycle", Name = "Recycle Bin", Description = "Deleted files in recycle bin", IsEnabled = true },
                    new() { Id = "recent", Name = "Recent Documents", Description = "Recently opened documents list", IsEnabled = true, IsRisky = true },
                    new() { Id = "logs", Name = "Windows Logs", Description = "Windows log files", IsEnabled = true },
                    new() { Id = "update", Name = "Windows Update", Description = "Windows Update cache files", IsEnabled = true },
                    new() { Id = "thumbs", Name = "Thumbnail Cache", Description = "Explorer thumbnail cache", IsEnabled = true },
                    new() { Id = "dumps", Name = "Memory Dumps", Description = "System crash dump files", IsEnabled = true },
                    new() { Id = "dns", Name = "DNS Cache", Description = "DNS resolver cache", IsEnabled = true },
                    new() { Id = "prefetch", Name = "Prefetch Data", Description = "Windows prefetch files", IsEnabled = false, IsRisky = true }
                }
            },
            new()
            {
                Type = CleanerCategoryType.ChromeCache,
                Name = "Google Chrome",
                Description = "Chrome browser data",
                Icon = "GoogleChrome",
                SubCategories = new List<CleanerSubCategory>
                {
                    new() { Id = "chrome_cache", Name = "Cache", Description = "Cached web content", IsEnabled = true },
                    new() { Id = "chrome_cookies", Name = "Cookies", Description = "Website cookies", IsEnabled = false, IsRisky = true },
                    new() { Id = "chrome_history", Name = "History", Description = "Browsing history", IsEnabled = false, IsRisky = true },
                    new() { Id = "chrome_downloads", Name = "Download History", Description = "Download history list", IsEnabled = false },
                    new() { Id = "chrome_sessions", Name = "Session Data", Description = "Saved sessions", IsEnabled = false, IsRisky = true }
                }
            },
            new()
            {
                Type = CleanerCategoryType.EdgeCache,
                Name = "Microsoft Edge",
                Description = "Edge browser data",
                Icon = "MicrosoftEdge",
                SubCategories = new List<CleanerSubCategory>
                {
                    new() { Id = "edge_cache", Name = "Cache", Description = "Cached web content", IsEnabled = true },
                    new() { Id = "edge_cookies", Name = "Cookies", Description = "Website cookies", IsEnabled = false, IsRisky = true },
                    new() { Id = "edge_history", Name = "History", Description = "Browsing history", IsEnabled = false, IsRisky = true }
                }
            },
            new()
            {
                Type = CleanerCategoryType.FirefoxCache,
                Name = "Mozilla Firefox",
                Description = "Firefox browser data",
                Icon = "Firefox",
                SubCategories = new List<CleanerSubCategory>
                {
                    new() { Id = "firefox_cache", Name = "Cache", Description = "Cached web content", IsEnabled = true },
                    new() { Id = "firefox_cookies", Name = "Cookies", Description = "Website cookies", IsEnabled = false, IsRisky = true },
                    new() { Id = "firefox_history", Name = "History", Description = "Browsing history", IsEnabled = false, IsRisky = true }
                }
            },
            new()
            {
                Type = CleanerCategoryType.Office,
                Name = "Applications",
                Description = "Third-party application data",
                Icon = "Apps",
                SubCategories = new List<CleanerSubCategory>
                {
                    new() { Id = "adobe", Name = "Adobe Reader", Description = "Adobe Reader cache", IsEnabled = true },
                    new() { Id = "office", Name = "Microsoft Office", Description = "Office recent files and cache", IsEnabled = true },
                    new() { Id = "winrar", Name = "WinRAR", Description = "Recent archives list", IsEnabled = true },
                    new() { Id = "7zip", Name = "7-Zip", Description = "Recent archives list", IsEnabled = true }
                }
            }
        };
    }

    public async Task<CleanerScanResult> ScanAsync(CleanerScanOptions options, IProgress<CleanerScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Wall-clock start; Duration is taken from it after the try, so it is set whether the scan
        // completes, fails or is cancelled.
        var startTime = DateTime.Now;
        var result = new CleanerScanResult { Success = true };

        try
        {
            // The scanners are stored as delegates and nothing starts until the loop, which awaits
            // them one at a time in the order they were added here.
            var scanTasks = new List<(string Name, Func<CancellationToken, Task<List<CleanerItem>>> Task)>();

            // Build scan tasks based on options
            if (options.ScanTempFiles) scanTasks.Add(("Temporary Files", ct => ScanTempFilesAsync(ct)));
            if (options.ScanRecycleBin) scanTasks.Add(("Recycle Bin", ct => ScanRecycleBinAsync(ct)));
            if (options.ScanWindowsLogs) scanTasks.Add(("Windows Logs", ct => ScanWindowsLogsAsync(ct)));
            if (options.ScanWindowsUpdateCache) scanTasks.Add(("Windows Update", ct => ScanWindowsUpdateCacheAsync(ct)));
            if (options.ScanThumbnailCache) scanTasks.Add(("Thumbnail Cache", ct => ScanThumbnailCacheAsync(ct)));
            if (options.ScanMemoryDumps) scanTasks.Add(("Memory Dumps", ct => ScanMemoryDumpsAsync(ct)));
            // The browser scanners get the options as well, because they check the cache, cookie
            // and history flags themselves. For example, Chrome with ScanBrowserCache off can
            // still return its cookie file.
            if (options.ScanChrome) scanTasks.Add(("Google Chrome", ct => ScanChromeAsync(options, ct)));
            if (options.ScanEdge) scanTasks.Add(("Microsoft Edge", ct => ScanEdgeAsync(options, ct)));
            if (options.ScanFirefox) scanTasks.Add(("Mozilla Firefox", ct => ScanFirefoxAsync(options, ct)));
            if (options.ScanOffice) scanTasks.Add(("Microsoft Office", ct => ScanOfficeAsync(ct)));

            var totalTasks = scanTasks.Count;
            var completedTasks = 0;
            long totalSize = 0;
            int totalFiles = 0;

            foreach (var (name, task) in scanTasks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Progress goes out before each category, with the totals so far. With three
                // categories the reports show 0, 1 and 2 completed, and no report is sent after
                // the last one.
                progress?.Report(new CleanerScanProgress
                {
                    CurrentCategory = name,
                    TotalCategories = totalTasks,
                    CompletedCategories = completedTasks,
                    SizeFound = totalSize,
                    FilesFound = totalFiles
                });

                // A cancellation raised inside a category is an OperationCanceledException. The
                // general catch below lets it through, so it ends the scan as cancelled, even in
                // the last category.
                try
                {
                    // Items are appended in category order, so result.Items follows the order of
                    // scanTasks.
                    var items = await task(cancellationToken);
                    result.Items.AddRange(items);
                    totalSize += items.Sum(i => i.Size);
                    totalFiles += items.Sum(i => i.FileCount);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failing category is logged and skipped: it adds nothing to Items or the
                    // totals, and the loop goes on to the next category.
                    Logger.Warning(ex, "Error scanning {Category}", name);
                }

                // This counts a category as completed whether it succeeded or failed.
                completedTasks++;
            }

            // The totals are set only on normal completion. After a cancellation, Items keeps the
            // categories that had finished, but these two fields are left unset.
            result.TotalSize = totalSize;
            result.TotalFiles = totalFiles;
            Logger.Information("Cleaner scan complete: {Files} files, {Size} bytes", totalFiles, totalSize);
        }
        catch (OperationCanceledException)
        {
            result.Success = false;
            result.ErrorMessage = "Scan was cancelled";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error during cleaner scan");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        result.Duration = DateTime.Now - startTime;
        return result;
    }

    /// <summary>
    /// Works through the items one by one, in the given order. An item counts as cleaned only when
    /// its handler returns true; a false result and a thrown exception both count as failed.
    /// </summary>
    public async Task<CleanerCleanResult> CleanAsync(IEnumerable<CleanerItem> items, IProgress<CleanerCleanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = new CleanerCleanResult { Success = true };
        // The input is enumerated once, so the progress total is known and a lazy sequence is not
        // run twice.
        var itemsList = items.ToList();
        var totalItems = itemsList.Count;
        var completedItems = 0;

        foreach (var item in itemsList)
        {
            // This check sits outside the per-item try, so cancellation leaves CleanAsync as an
            // OperationCanceledException and no result is returned. Whatever was deleted before
            // that point stays deleted.
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(new CleanerCleanProgress
            {
                CurrentItem = item.Description,
                TotalItems = totalItems,
                CompletedItems = completedItems,
                SpaceRecovered = result.SpaceRecovered
            });

            try
            {
                var success = false;

                // An ItemType with no case here leaves success false, so the item is counted as
                // failed.
                switch (item.ItemType)
                {
                    case CleanerItemType.File:
                        success = SystemCare.Core.Helpers.FileSystemHelper.SafeDeleteFile(item.Path);
                        break;
                    case CleanerItemType.Folder:
                        // GetValueOrDefault gives null for any category missing from
                        // FolderFilePatterns. Temp, Update, browser-cache and Office folders are
                        // therefore emptied of every file, while Logs, Thumbnail and Dump folders
                        // lose only the files that match their pattern.
                        success = await CleanFolderContentsAsync(item.Path, cancellationToken, FolderFilePatterns.GetValueOrDefault(item.Category));
                        break;
                    case CleanerItemType.Special:
                        success = await CleanSpecialItemAsync(item, cancellationToken);
                        break;
                }

                if (success)
                {
                    result.ItemsCleaned++;
                    // SpaceRecovered adds the size measured at scan time, not what was actually
                    // removed. A folder sized at 500 bytes adds 500, even if files changed in
                    // between.
                    result.SpaceRecovered += item.Size;
                }
                else
                {
                    result.ItemsFailed++;
                    result.FailedItems.Add(item.Path);
                }
            }
            catch (Exception ex)
            {
                // This includes a TaskCanceledException from an awaited Task.Run: the item is
                // counted as failed, and the check at the top of the next iteration then ends the
                // loop.
                Logger.Warning(ex, "Failed to clean: {Path}", item.Path);
                result.ItemsFailed++;
                result.FailedItems.Add(item.Path);
            }

            completedItems++;
        }

        // An empty item list gives Success true. Three items with one failure give ItemsCleaned 2,
        // ItemsFailed 1 and Success false.
        result.Success = result.ItemsFailed == 0;
        return result;
    }

    #region Scan Methods

    private async Task<List<CleanerItem>> ScanTempFilesAsync(CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        // GetTempPath ends with a separator. Trimming it makes Path.GetFileName return "Temp"
        // instead of an empty string, and lets Distinct match it against the
        // LocalApplicationData\Temp entry when both name the same folder.
        var tempPaths = new[]
        {
            Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Temp",
            @"C:\Windows\Temp"
        };

        // Distinct uses exact ordinal string equality, so the same folder written with a different
        // case or form would be scanned twice.
        foreach (var tempPath in tempPaths.Where(Directory.Exists).Distinct())
        {
            ct.ThrowIfCancellationRequested();
            var (size, count) = await GetFolderStatsAsync(tempPath, ct);
            // Folders whose files total zero bytes are left out, even if they hold empty files.
            if (size > 0)
            {
                items.Add(new CleanerItem
                {
                    Category = CleanerCategoryType.WindowsTemp,
                    Path = tempPath,
                    Description = $"Temporary Files ({Path.GetFileName(tempPath)})",
                    Size = size,
                    FileCount = count,
                    ItemType = CleanerItemType.Folder
                });
            }
        }

        return items;
    }

    private Task<List<CleanerItem>> ScanRecycleBinAsync(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var items = new List<CleanerItem>();
            try
            {
                // Sum the files in each fixed drive's recycle bin folder
                long totalSize = 0;
                int totalCount = 0;

                // Only drives that are ready and of type Fixed are examined; removable and network
                // drives add nothing to the totals.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    var recyclePath = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
                    if (Directory.Exists(recyclePath))
                    {
                        // A failure while listing one drive's bin stops that drive's count at that
                        // point, but the bytes already added to the totals are kept.
                        try
                        {
                            // Only files inside subfolders of $Recycle.Bin are counted; files
                            // sitting directly in its root are not.
                            foreach (var subDir in Directory.EnumerateDirectories(recyclePath))
                            {
                                foreach (var file in Directory.EnumerateFiles(subDir, "*", SearchOption.AllDirectories))
                                {
                                    try
                                    {
                                        var fi = new FileInfo(file);
                                        totalSize += fi.Length;
                                        totalCount++;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }

                if (totalSize > 0)
                {
                    // "RecycleBin" is only a marker path. CleanSpecialItemAsync chooses its action
                    // from Category and empties the bins of every drive in one call.
                    items.Add(new CleanerItem
                    {
                        Category = CleanerCategoryType.RecycleBin,
                        Path = "RecycleBin",
                        Description = "Recycle Bin",
                        Size = totalSize,
                        FileCount = totalCount,
                        ItemType = CleanerItemType.Special
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Error scanning recycle bin");
            }

            return items;
        }, ct);
    }

    private async Task<List<CleanerItem>> ScanWindowsLogsAsync(CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        var logPaths = new[]
        {
            @"C:\Windows\Logs",
            @"C:\Windows\Panther",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps")
        };

        // CrashDumps appears here and in ScanMemoryDumpsAsync, but with different patterns the two
        // scans size different sets of files: log/text/trace files here, and *.dmp files there.
        foreach (var logPath in logPaths.Where(Directory.Exists))
        {
            ct.ThrowIfCancellationRequested();
            var (size, count) = await GetFolderStatsAsync(logPath, ct, FolderFilePatterns[CleanerCategoryType.WindowsLogs]);
            if (size > 0)
            {
                items.Add(new CleanerItem
                {
                    Category = CleanerCategoryType.WindowsLogs,
                    Path = logPath,
                    Description = $"Log Files ({Path.GetFileName(logPath)})",
                    Size = size,
                    FileCount = count,
                    ItemType = CleanerItemType.Folder
                });
            }
        }

        return items;
    }

    private async Task<List<CleanerItem>> ScanWindowsUpdateCacheAsync(CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        // No pattern is used, so every file in the tree is sized here and deleted later.
        var updatePath = @"C:\Windows\SoftwareDistribution\Download";

        if (Directory.Exists(updatePath))
        {
            var (size, count) = await GetFolderStatsAsync(updatePath, ct);
            if (size > 0)
            {
                items.Add(new CleanerItem
                {
                    Category = CleanerCategoryType.WindowsUpdate,
                    Path = updatePath,
                    Description = "Windows Update Cache",
                    Size = size,
                    FileCount = count,
                    ItemType = CleanerItemType.Folder
                });
            }
        }

        return items;
    }

    private async Task<List<CleanerItem>> ScanThumbnailCacheAsync(CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        var thumbCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Explorer");

        if (Directory.Exists(thumbCachePath))
        {
            // Only thumbcache_*.db files are sized, and cleaning the Folder item deletes only
            // those.
            var (size, count) = await GetFolderStatsAsync(thumbCachePath, ct, FolderFilePatterns[CleanerCategoryType.ThumbnailCache]);
            if (size > 0)
            {
                items.Add(new CleanerItem
                {
                    Category = CleanerCategoryType.ThumbnailCache,
                    Path = thumbCachePath,
                    Description = "Thumbnail Cache",
                    Size = size,
                    FileCount = count,
                    ItemType = CleanerItemType.Folder
                });
            }
        }

        return items;
    }

    private async Task<List<CleanerItem>> ScanMemoryDumpsAsync(CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        var dumpPaths = new[]
        {
            @"C:\Windows\Minidump",
            @"C:\Windows\MEMORY.DMP",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps")
        };

        // File.Exists is false for folders. MEMORY.DMP therefore becomes a File item that is
        // deleted whole, while Minidump and CrashDumps go to the folder branch.
        foreach (var path in dumpPaths)
        {
            ct.ThrowIfCancellationRequested();
            
            if (File.Exists(path))
            {
                var fi = new FileInfo(path);
                items.Add(new CleanerItem
                {
                    Category = CleanerCategoryType.MemoryDumps,
                    Path = path,
                    Description = "Memory Dump File",
                    Size = fi.Length,
                    FileCount = 1,
                    ItemType = CleanerItemType.File
                });
            }
            else if (Directory.Exists(path))
            {
                // Only *.dmp files are sized, and cleaning the Folder item deletes only those.
                var (size, count) = await GetFolderStatsAsync(path, ct, FolderFilePatterns[CleanerCategoryType.MemoryDumps]);
                if (size > 0)
                {
                    items.Add(new CleanerItem
                    {
                        Category = CleanerCategoryType.MemoryDumps,
                        Path = path,
                        Description = $"Crash Dumps ({Path.GetFileName(path)})",
                        Size = size,
                        FileCount = count,
                        ItemType = CleanerItemType.Folder
                    });
                }
            }
        }

        return items;
    }

    private async Task<List<CleanerItem>> ScanChromeAsync(CleanerScanOptions options, CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        var chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");

        if (!Directory.Exists(chromePath)) return items;

        if (options.ScanBrowserCache)
        {
            // Only the Default profile is looked at. GetFileName of "Default\Cache" gives "Cache",
            // so the description reads "Chrome Cache".
            var cacheFolders = new[] { Path.Combine("Default", "Cache"), Path.Combine("Default", "Code Cache"), Path.Combine("Default", "GPUCache") };
            foreach (var cache in cacheFolders)
            {
                var fullPath = Path.Combine(chromePath, cache);
                if (Directory.Exists(fullPath))
                {
                    var (size, count) = await GetFolderStatsAsync(fullPath, ct);
                    if (size > 0)
                    {
                        items.Add(new CleanerItem
                        {
                            Category = CleanerCategoryType.ChromeCache,
                            Path = fullPath,
                            Description = $"Chrome {Path.GetFileName(cache)}",
                            Size = size,
                            FileCount = count,
                            ItemType = CleanerItemType.Folder
                        });
                    }
                }
            }
        }

        // For cookies, Network\Cookies is tried before the older top-level Cookies file, and only
        // the first one found is reported.
        items.AddRange(ScanBrowserDataFiles(options, Path.Combine(chromePath, "Default"), "Chrome",
            (CleanerCategoryType.ChromeCookies, [Path.Combine("Network", "Cookies"), "Cookies"]), (CleanerCategoryType.ChromeHistory, ["History"])));

        return items;
    }

    private async Task<List<CleanerItem>> ScanEdgeAsync(CleanerScanOptions options, CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        var edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "User Data");

        if (!Directory.Exists(edgePath)) return items;

        if (options.ScanBrowserCache)
        {
            // Edge uses two cache folders in its Default profile; there is no GPUCache entry here.
            var cacheFolders = new[] { Path.Combine("Default", "Cache"), Path.Combine("Default", "Code Cache") };
            foreach (var cache in cacheFolders)
            {
                var fullPath = Path.Combine(edgePath, cache);
                if (Directory.Exists(fullPath))
                {
                    var (size, count) = await GetFolderStatsAsync(fullPath, ct);
                    if (size > 0)
                    {
                        items.Add(new CleanerItem
                        {
                            Category = CleanerCategoryType.EdgeCache,
                            Path = fullPath,
                            Description = $"Edge {Path.GetFileName(cache)}",
                            Size = size,
                            FileCount = count,
                            ItemType = CleanerItemType.Folder
                        });
                    }
                }
            }
        }

        items.AddRange(ScanBrowserDataFiles(options, Path.Combine(edgePath, "Default"), "Edge",
            (CleanerCategoryType.EdgeCookies, [Path.Combine("Network", "Cookies"), "Cookies"]), (CleanerCategoryType.EdgeHistory, ["History"])));

        return items;
    }

    private async Task<List<CleanerItem>> ScanFirefoxAsync(CleanerScanOptions options, CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        var firefoxPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mozilla", "Firefox", "Profiles");

        // Cookies and history live in the roaming profile folders, unlike the cache.
        var roamingProfilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
        // Cookies and history are collected from the roaming profiles before the local folder is
        // checked, so they are returned even when the local Profiles folder is missing.
        var roamingProfiles = Directory.Exists(roamingProfilesPath) ? Directory.GetDirectories(roamingProfilesPath) : [];
        items.AddRange(roamingProfiles.SelectMany(profile => ScanBrowserDataFiles(options, profile, $"Firefox ({Path.GetFileName(profile)})",
            (CleanerCategoryType.FirefoxCookies, ["cookies.sqlite"]), (CleanerCategoryType.FirefoxHistory, ["places.sqlite"]))));

        if (!Directory.Exists(firefoxPath)) return items;

        if (options.ScanBrowserCache)
        {
            // Each local profile folder gives its own cache item, named after the profile folder.
            foreach (var profile in Directory.GetDirectories(firefoxPath))
            {
                var cachePath = Path.Combine(profile, "cache2");
                if (Directory.Exists(cachePath))
                {
                    var (size, count) = await GetFolderStatsAsync(cachePath, ct);
                    if (size > 0)
                    {
                        items.Add(new CleanerItem
                        {
                            Category = CleanerCategoryType.FirefoxCache,
                            Path = cachePath,
                            Description = $"Firefox Cache ({Path.GetFileName(profile)})",
                            Size = size,
                            FileCount = count,
                            ItemType = CleanerItemType.Folder
                        });
                    }
                }
            }
        }

        return items;
    }

    private async Task<List<CleanerItem>> ScanOfficeAsync(CancellationToken ct)
    {
        var items = new List<CleanerItem>();
        // Both Office folders are Folder items with no pattern, so cleaning deletes every file in
        // them.
        var officePaths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Office", "Recent"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Office", "16.0", "OfficeFileCache")
        };

        foreach (var path in officePaths.Where(Directory.Exists))
        {
            ct.ThrowIfCancellationRequested();
            var (size, count) = await GetFolderStatsAsync(path, ct);
            if (size > 0)
            {
                items.Add(new CleanerItem
                {
                    Category = CleanerCategoryType.Office,
                    Path = path,
                    Description = $"Office Cache ({Path.GetFileName(path)})",
                    Size = size,
                    FileCount = count,
                    ItemType = CleanerItemType.Folder
                });
            }
        }

        return items;
    }

    /// <summary>
    /// A browser profile's cookie and history databases, each one file, when the options ask for
    /// them; the first name that exists is taken.
    /// </summary>
    private static IEnumerable<CleanerItem> ScanBrowserDataFiles(CleanerScanOptions options, string profilePath, string browser,
        (CleanerCategoryType Category, string[] Files) cookies, (CleanerCategoryType Category, string[] Files) history)
    {
        // Builds a list of only the kinds the options request; with both flags off the method
        // yields nothing.
        var wanted = new List<(CleanerCategoryType Category, string Name, string[] Files)>();
        if (options.ScanBrowserCookies) wanted.Add((cookies.Category, "Cookies", cookies.Files));
        if (options.ScanBrowserHistory) wanted.Add((history.Category, "History", history.Files));

        foreach (var (category, name, files) in wanted)
        {
            // Candidates are checked in array order. With ["Network\Cookies", "Cookies"] and both
            // files present, only Network\Cookies is returned.
            var path = files.Select(f => Path.Combine(profilePath, f)).FirstOrDefault(File.Exists);
            if (path != null)
            {
                // This is an iterator, so the file checks run only when the caller enumerates it,
                // in this file inside AddRange or SelectMany.
                yield return new CleanerItem
                {
                    Category = category,
                    Path = path,
                    Description = $"{browser} {name}",
                    Size = new FileInfo(path).Length,
                    FileCount = 1,
                    ItemType = CleanerItemType.File
                };
            }
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Files that cannot be read are skipped and folders that cannot be listed end the count early,
    /// so errors give a lower size rather than an exception. Cancellation is checked per file and
    /// is not swallowed, because ThrowIfCancellationRequested sits outside the inner catch and the
    /// outer catch lets an OperationCanceledException through.
    /// </summary>
    private Task<(long Size, int Count)> GetFolderStatsAsync(string path, CancellationToken ct, string? pattern = null)
    {
        // Passing ct to Task.Run means a token cancelled before the work starts gives a cancelled
        // task, and the caller's await throws.
        return Task.Run(() =>
        {
            long size = 0;
            int count = 0;

            try
            {
                // The listing is lazy, so a folder that cannot be listed throws here, inside the
                // outer try. A folder that disappeared after the caller's Exists check therefore
                // gives (0, 0), and the caller drops it.
                foreach (var file in EnumerateFiles(path, pattern))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var fi = new FileInfo(file);
                        size += fi.Length;
                        count++;
                    }
                    catch { }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            return (size, count);
        }, ct);
    }

    /// <summary>
    /// The files in the whole tree below path; with a pattern, each of its ';'-separated parts is
    /// searched separately. Sizing and cleaning a folder both take their files from here.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string path, string? pattern)
    {
        // "*.log;*.txt;*.etl" becomes three recursive searches whose results are joined in that
        // order. A null pattern lists every file.
        return pattern == null
            ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            : pattern.Split(';').SelectMany(p => Directory.EnumerateFiles(path, p, SearchOption.AllDirectories));
    }

    /// <summary>
    /// A missing folder counts as success, since there is nothing to remove. Files are deleted
    /// first, across the whole tree; with a pattern, only the files that match it. Then only direct subfolders that are left empty are removed,
    /// so a subfolder that still holds an empty nested folder remains.
    /// </summary>
    private async Task<bool> CleanFolderContentsAsync(string path, CancellationToken ct, string? pattern = null)
    {
        if (!Directory.Exists(path)) return true;

        bool success = true;
        // success is captured by the lambda and written from the worker thread. It is read only
        // after the await, once the work has finished.
        await Task.Run(() =>
        {
            try
            {
                // Delete files
                foreach (var file in EnumerateFiles(path, pattern))
                {
                    ct.ThrowIfCancellationRequested();
                    // A file that cannot be deleted marks the folder as failed, but the loop goes
                    // on with the rest.
                    try { File.Delete(file); }
                    catch { success = false; }
                }

                // Delete empty directories
                foreach (var dir in Directory.EnumerateDirectories(path).Reverse())
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                            Directory.Delete(dir);
                    }
                    catch { }
                }
            }
            catch
            {
                // A listing failure or cancellation during the file loop lands here. The remaining
                // files and the folder-removal step are skipped, and the item is reported as
                // failed.
                success = false;
            }
        }, ct);

        return success;
    }

    private Task<bool> CleanSpecialItemAsync(CleanerItem item, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // Only RecycleBin and DnsCache have actions here; any other Special category returns
            // false and is counted as failed.
            switch (item.Category)
            {
                case CleanerCategoryType.RecycleBin:
                    return EmptyRecycleBin();
                case CleanerCategoryType.DnsCache:
                    return FlushDnsCache();
                default:
                    return false;
            }
        }, ct);
    }

    private bool EmptyRecycleBin()
    {
        try
        {
            // The null root empties the bins on all drives, not just the ones the scan sized.
            int result = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_FLAGS);
            return result == 0 || result == 1; // S_OK or S_FALSE
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "SHEmptyRecycleBin failed");
            return false;
        }
    }

    private bool FlushDnsCache()
    {
        try
        {
            // No shell and no window: ipconfig runs hidden as a child process.
            var startInfo = new ProcessStartInfo
            {
                FileName = "ipconfig",
                Arguments = "/flushdns",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            // Waits at most 10 seconds; a null process skips the wait.
            process?.WaitForExit(10000);
            // If ipconfig is still running, reading ExitCode throws, and the catch returns false.
            // A null process compares null with 0, which is false.
            return process?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    #endregion
}

/*
 * Runs SystemCleanerService's scan and clean against files written into the real user folders:
 * temp, crash dumps, thumbnail cache, browser caches and Office. Each test plants GUID-named files
 * and then checks that the scan reports the expected folder or file under the expected category.
 * The clean step works only from the items a scan returned. Because other files may already sit in
 * those folders, sizes are checked as lower bounds, and items are matched by path.
 */
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Cleaner;

public class SystemCleanerServiceTests
{
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// The trailing separator is trimmed so that Temp compares equal to the item paths the scan
    /// reports.
    /// </summary>
    private static readonly string Temp = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
    private static readonly string ChromeCache = Path.Combine(Local, "Google", "Chrome", "User Data", "Default", "Cache");

    [Fact]
    public async Task Scan_finds_each_category_in_the_user_folders_and_clean_deletes_what_was_found()
    {
        var id = Guid.NewGuid().ToString("N");
        var firefoxProfile = Path.Combine(Local, "Mozilla", "Firefox", "Profiles", id);
        // Maps each folder the scan should report to a file planted in it. The sizes run from 100
        // to 900 bytes. The Edge and Firefox files sit one folder deeper ("js", "entries"), so the
        // reported item is the cache folder itself, with the file nested inside.
        var files = new Dictionary<string, string>
        {
            [Temp] = TestFiles.Write(Temp, $"{id}.tmp", 100),
            [Path.Combine(Local, "CrashDumps")] = TestFiles.Write(Path.Combine(Local, "CrashDumps"), $"{id}.dmp", 300),
            [Path.Combine(Local, "Microsoft", "Windows", "Explorer")] = TestFiles.Write(Path.Combine(Local, "Microsoft", "Windows", "Explorer"), $"thumbcache_{id}.db", 400),
            [ChromeCache] = TestFiles.Write(ChromeCache, id, 500),
            [Path.Combine(Local, "Microsoft", "Edge", "User Data", "Default", "Code Cache")] = TestFiles.Write(Path.Combine(Local, "Microsoft", "Edge", "User Data", "Default", "Code Cache", "js"), id, 600),
            [Path.Combine(firefoxProfile, "cache2")] = TestFiles.Write(Path.Combine(firefoxProfile, "cache2", "entries"), id, 700),
            [Path.Combine(Roaming, "Microsoft", "Office", "Recent")] = TestFiles.Write(Path.Combine(Roaming, "Microsoft", "Office", "Recent"), $"{id}.lnk", 800),
            [Path.Combine(Local, "Microsoft", "Office", "16.0", "OfficeFileCache")] = TestFiles.Write(Path.Combine(Local, "Microsoft", "Office", "16.0", "OfficeFileCache"), id, 900),
        };
        var log = TestFiles.Write(Path.Combine(Local, "CrashDumps"), $"{id}.log", 200);
        var service = new SystemCleanerService();
        var progress = new List<CleanerScanProgress>();

        // Each progress report is appended to the list as it is made, so the list keeps the order
        // in which categories were scanned.
        var scan = await service.ScanAsync(new CleanerScanOptions(), new SyncProgress<CleanerScanProgress>(progress.Add));

        Assert.True(scan.Success, scan.ErrorMessage);
        foreach (var (folder, file) in files)
        {
            var item = Assert.Single(scan.Items, i => i.Path == folder && i.Category != CleanerCategoryType.WindowsLogs);
            // The lower bound is the planted file's length. The upper bound is open, since the
            // real folder may hold other files too.
            Assert.InRange(item.Size, new FileInfo(file).Length, long.MaxValue);
            Assert.InRange(item.FileCount, 1, int.MaxValue);
        }
        Assert.Contains(scan.Items, i => i.Category == CleanerCategoryType.WindowsLogs && i.Path == Path.GetDirectoryName(log));
        Assert.Equal(scan.Items.Sum(i => i.Size), scan.TotalSize);
        // One progress report per category, all ten, in this fixed order, including categories for
        // which nothing was planted.
        Assert.Equal(["Temporary Files", "Recycle Bin", "Windows Logs", "Windows Update", "Thumbnail Cache", "Memory Dumps",
            "Google Chrome", "Microsoft Edge", "Mozilla Firefox", "Microsoft Office"], progress.Select(p => p.CurrentCategory));

        var clean = await service.CleanAsync(scan.Items);

        Assert.True(clean.Success, string.Join(", ", clean.FailedItems));
        Assert.Equal(scan.Items.Count, clean.ItemsCleaned);
        // The bytes recovered must equal the scanned total exactly, so every item is removed in
        // full.
        Assert.Equal(scan.TotalSize, clean.SpaceRecovered);
        Assert.All(files.Values.Append(log), f => Assert.False(File.Exists(f), f));
    }

    [Fact]
    public async Task Cleaning_the_logs_and_thumbnail_cache_deletes_only_the_files_that_were_sized()
    {
        var id = Guid.NewGuid().ToString("N");
        var explorer = Path.Combine(Local, "Microsoft", "Windows", "Explorer");
        var crashDumps = Path.Combine(Local, "CrashDumps");
        // A thumbcache_*.db file and a .log file are the kinds the scan sizes in these two
        // folders. The iconcache_*.db and .ini files beside them must survive the clean.
        var sized = new[] { TestFiles.Write(explorer, $"thumbcache_{id}.db", 10), TestFiles.Write(crashDumps, $"{id}.log", 20) };
        var others = new[] { TestFiles.Write(explorer, $"iconcache_{id}.db", 30), TestFiles.Write(crashDumps, $"{id}.ini", 40) };
        var service = new SystemCleanerService();

        var scan = await service.ScanAsync(new CleanerScanOptions());
        // Only the thumbnail and log items are cleaned, so deletion must follow the sized file
        // patterns, not wipe the whole folders.
        var clean = await service.CleanAsync(scan.Items.Where(i => i.Category is CleanerCategoryType.ThumbnailCache or CleanerCategoryType.WindowsLogs));

        Assert.True(clean.Success, string.Join(", ", clean.FailedItems));
        Assert.All(sized, f => Assert.False(File.Exists(f), f));
        Assert.All(others, f => Assert.True(File.Exists(f), f));
    }

    [Theory]
    [InlineData(nameof(CleanerScanOptions.ScanTempFiles), true)]
    [InlineData(nameof(CleanerScanOptions.ScanChrome), false)]
    [InlineData(nameof(CleanerScanOptions.ScanBrowserCache), false)]
    public async Task An_option_that_is_off_skips_its_category(string option, bool skipsTemp)
    {
        // Both a temp file and a Chrome cache file are planted, so each case can show one category
        // missing and the other present.
        TestFiles.Write(Temp, $"{Guid.NewGuid():N}.tmp", 10);
        TestFiles.Write(ChromeCache, Guid.NewGuid().ToString("N"), 10);
        var options = new CleanerScanOptions();
        // Reflection sets the named bool option to false; every other option keeps its default.
        typeof(CleanerScanOptions).GetProperty(option)!.SetValue(options, false);

        var scan = await new SystemCleanerService().ScanAsync(options);

        // With skipsTemp true (ScanTempFiles off), the Temp item is missing and the Chrome cache
        // is still found. Turning off ScanChrome or ScanBrowserCache does the reverse.
        Assert.Equal(!skipsTemp, scan.Items.Any(i => i.Path == Temp));
        Assert.Equal(skipsTemp, scan.Items.Any(i => i.Path == ChromeCache));
    }

    [Fact]
    public async Task Cookies_and_history_are_found_only_when_asked()
    {
        var chrome = Path.Combine(Local, "Google", "Chrome", "User Data", "Default");
        var firefox = Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles", Guid.NewGuid().ToString("N"));
        var files = new[]
        {
            TestFiles.Write(Path.Combine(chrome, "Network"), "Cookies", 11), TestFiles.Write(chrome, "History", 12),
            TestFiles.Write(firefox, "cookies.sqlite", 13), TestFiles.Write(firefox, "places.sqlite", 14)
        };
        var service = new SystemCleanerService();

        var plain = await service.ScanAsync(new CleanerScanOptions());
        var asked = await service.ScanAsync(new CleanerScanOptions { ScanBrowserCookies = true, ScanBrowserHistory = true });

        Assert.DoesNotContain(plain.Items, i => files.Contains(i.Path));
        // With both flags on, each file comes back as a File item whose path is the file itself
        // and whose size is that file's length.
        Assert.All(files, f => Assert.Contains(asked.Items, i => i.Path == f && i.ItemType == CleanerItemType.File && i.Size == new FileInfo(f).Length));
        Assert.Equal([CleanerCategoryType.ChromeCookies, CleanerCategoryType.ChromeHistory, CleanerCategoryType.FirefoxCookies, CleanerCategoryType.FirefoxHistory],
            files.Select(f => asked.Items.Single(i => i.Path == f).Category));
    }

    [Fact]
    public async Task An_item_the_cleaner_cannot_delete_is_counted_and_listed_as_failed()
    {
        // A real 50-byte file that the cleaner can delete.
        var file = TestFiles.Write(TestEnvironment.NewFolder("cleaner"), "junk.tmp", 50);
        var items = new[]
        {
            new CleanerItem { Path = file, Size = 50, ItemType = CleanerItemType.File },
            // Neither a registry key item nor a special item of a category without a clean action
            // has a way to be removed.
            new CleanerItem { Path = @"HKCU\Software\Junk", Size = 7, ItemType = CleanerItemType.RegistryKey },
            new CleanerItem { Path = "FontCache", Category = CleanerCategoryType.FontCache, Size = 9, ItemType = CleanerItemType.Special },
        };

        // Items are given directly, without a scan, so the clean step is tested on its own.
        var clean = await new SystemCleanerService().CleanAsync(items);

        Assert.False(clean.Success);
        Assert.Equal(1, clean.ItemsCleaned);
        Assert.Equal(50, clean.SpaceRecovered);
        Assert.Equal(2, clean.ItemsFailed);
        // Failed items are listed by path, in the order they were given; only the 50-byte file
        // counts as cleaned.
        Assert.Equal([@"HKCU\Software\Junk", "FontCache"], clean.FailedItems);
        Assert.False(File.Exists(file));
    }
}

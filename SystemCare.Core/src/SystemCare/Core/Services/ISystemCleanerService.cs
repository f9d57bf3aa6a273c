/*
 * Declares a two-step cleaner: ScanAsync finds CleanerItem results from CleanerScanOptions, and
 * CleanAsync removes the CleanerItem values it is given. Both steps accept optional progress
 * reporting and a cancellation token, and GetCategories lists what can be cleaned.
 */
namespace SystemCare.Core.Services;

/// <summary>
/// Interface for system cleaner operations.
/// </summary>
public interface ISystemCleanerService
{
    Task<CleanerScanResult> ScanAsync(CleanerScanOptions options, IProgress<CleanerScanProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<CleanerCleanResult> CleanAsync(IEnumerable<CleanerItem> items, IProgress<CleanerCleanProgress>? progress = null, CancellationToken cancellationToken = default);
    IEnumerable<CleanerCategory> GetCategories();
}

/// <summary>
/// Cleaner category types.
/// </summary>
public enum CleanerCategoryType
{
    // System
    WindowsTemp,
    RecycleBin,
    RecentDocuments,
    WindowsLogs,
    WindowsUpdate,
    ThumbnailCache,
    MemoryDumps,
    DnsCache,
    FontCache,
    
    // Browsers
    ChromeCache,
    /// <summary>
    /// Each listed browser has its own cache, cookies and history member, so supporting another
    /// browser means adding three values.
    /// </summary>
    ChromeCookies,
    ChromeHistory,
    FirefoxCache,
    FirefoxCookies,
    FirefoxHistory,
    EdgeCache,
    EdgeCookies,
    EdgeHistory,
    IECache,
    IECookies,
    IEHistory,
    
    // Applications
    AdobeReader,
    Office,
    WinRAR,
    SevenZip
}

/// <summary>
/// Cleaner item type.
/// </summary>
public enum CleanerItemType
{
    File,
    Folder,
    RegistryKey,
    Special
}

/*
 * Plain settable data classes for a cleaner: a set of per-category scan switches, the result of a
 * scan and of a clean, and progress snapshots for each. The scan result lists the items it found
 * and their totals. The clean result counts successes and failures and records the paths that
 * failed. Each progress class computes its percentage from a completed count and a total count.
 */
using System.Text.Json;
using Serilog;
using SystemCare.Core.Helpers;

namespace SystemCare.Core.Services;

/// <summary>
/// Options for scanning for cleaning
/// </summary>
public class CleanerScanOptions
{
    public bool ScanTempFiles { get; set; } = true;
    public bool ScanRecycleBin { get; set; } = true;
    public bool ScanRecentDocuments { get; set; } = true;
    /// <summary>
    /// Unlike most switches here, this one has no initializer, so it starts false and must be
    /// turned on explicitly; the font cache, cookie, history, download history and session switches
    /// below work the same way.
    /// </summary>
    public bool ScanClipboard { get; set; }
    public bool ScanWindowsLogs { get; set; } = true;
    public bool ScanWindowsUpdateCache { get; set; } = true;
    public bool ScanThumbnailCache { get; set; } = true;
    public bool ScanFontCache { get; set; }
    public bool ScanMemoryDumps { get; set; } = true;
    public bool ScanDnsCache { get; set; } = true;
    public bool ScanChrome { get; set; } = true;
    public bool ScanFirefox { get; set; } = true;
    public bool ScanEdge { get; set; } = true;
    public bool ScanInternetExplorer { get; set; } = true;
    public bool ScanBrowserCache { get; set; } = true;
    public bool ScanBrowserCookies { get; set; }
    public bool ScanBrowserHistory { get; set; }
    public bool ScanBrowserDownloadHistory { get; set; }
    public bool ScanBrowserSessions { get; set; }
    public bool ScanAdobeReader { get; set; } = true;
    public bool ScanOffice { get; set; } = true;
    public bool ScanWinRAR { get; set; } = true;
    public bool Scan7Zip { get; set; } = true;
}

/// <summary>
/// Result of scanning for cleaning
/// </summary>
public class CleanerScanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long TotalSize { get; set; }
    public int TotalFiles { get; set; }
    public TimeSpan Duration { get; set; }
    public List<CleanerItem> Items { get; set; } = [];
}

/// <summary>
/// Result of cleaning operation
/// </summary>
public class CleanerCleanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int ItemsCleaned { get; set; }
    public int ItemsFailed { get; set; }
    public long SpaceRecovered { get; set; }
    public List<string> FailedItems { get; set; } = [];
}

/// <summary>
/// Progress for cleaner scan
/// </summary>
public class CleanerScanProgress
{
    public string CurrentCategory { get; set; } = string.Empty;
    public string CurrentPath { get; set; } = string.Empty;
    public int TotalCategories { get; set; }
    public int CompletedCategories { get; set; }
    public long SizeFound { get; set; }
    public int FilesFound { get; set; }
    /// <summary>
    /// Completed categories as a share of the total; for example, 3 of 4 gives 3 / 4 * 100 = 75. A
    /// total of zero yields 0 instead of NaN.
    /// </summary>
    public double ProgressPercentage => TotalCategories > 0 ? (double)CompletedCategories / TotalCategories * 100 : 0;
}

/// <summary>
/// Progress for cleaner cleaning
/// </summary>
public class CleanerCleanProgress
{
    public string CurrentItem { get; set; } = string.Empty;
    public int TotalItems { get; set; }
    public int CompletedItems { get; set; }
    public long SpaceRecovered { get; set; }
    /// <summary>
    /// Same formula as the scan progress but over items; for example, 1 of 8 gives 12.5. A total of
    /// zero yields 0.
    /// </summary>
    public double ProgressPercentage => TotalItems > 0 ? (double)CompletedItems / TotalItems * 100 : 0;
}

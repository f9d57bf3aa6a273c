/*
 * Option, result and progress records for a registry scan and clean: the options hold one switch
 * per issue category, and progress derives its percentage from category counts.
 */
namespace SystemCare.Core.Services;

// ==================== RESULT CLASSES ====================

public class RegistryScanOptions
{
    /// <summary>
    /// All thirteen category switches default to true, so a new options object requests every
    /// category.
    /// </summary>
    public bool ScanInvalidFileReferences { get; set; } = true;
    public bool ScanInvalidFolderReferences { get; set; } = true;
    public bool ScanObsoleteSoftware { get; set; } = true;
    public bool ScanInvalidComEntries { get; set; } = true;
    public bool ScanInvalidFileAssociations { get; set; } = true;
    public bool ScanBrokenShortcuts { get; set; } = true;
    public bool ScanOrphanedMuiCache { get; set; } = true;
    public bool ScanInvalidFonts { get; set; } = true;
    public bool ScanInvalidStartupEntries { get; set; } = true;
    public bool ScanObsoleteHelpFiles { get; set; } = true;
    public bool ScanInvalidInstallers { get; set; } = true;
    public bool ScanInvalidSharedDlls { get; set; } = true;
    public bool ScanInvalidAppPaths { get; set; } = true;
}

public class RegistryScanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TotalKeysScanned { get; set; }
    public TimeSpan Duration { get; set; }
    public List<RegistryIssueInfo> Issues { get; set; } = new List<RegistryIssueInfo>();
}

public class RegistryCleanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int IssuesCleaned { get; set; }
    public int IssuesFailed { get; set; }
    public string? BackupPath { get; set; }
    /// <summary>
    /// Starts empty, so items can be appended without a null check.
    /// </summary>
    public List<string> FailedItems { get; set; } = new List<string>();
}

public class RegistryScanProgress
{
    public int TotalCategories { get; set; }
    public int CompletedCategories { get; set; }
    public int IssuesFound { get; set; }
    /// <summary>
    /// A zero or negative TotalCategories yields 0 instead of dividing by zero; otherwise, for
    /// example, 3 of 13 completed categories gives about 23.1.
    /// </summary>
    public double ProgressPercentage => TotalCategories <= 0 ? 0 : (double)CompletedCategories / TotalCategories * 100;
    public string CurrentCategory { get; set; } = string.Empty;
    public string CurrentKey { get; set; } = string.Empty;
}

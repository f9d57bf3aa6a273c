/*
 * Option, result and progress records for a leftover scan and cleanup keyed on a program name,
 * install location and publisher.
 */
namespace SystemCare.Core.Services;

// ==================== RESULT CLASSES ====================

public class LeftoverScanOptions
{
    public string? InstallLocation { get; set; }
    public string? Publisher { get; set; }
    public bool DeepScan { get; set; }
    public string ProgramName { get; set; } = string.Empty;
    /// <summary>
    /// The four area switches default to on and DeepScan to off, so a new options object scans
    /// every area without the deep mode.
    /// </summary>
    public bool ScanFileSystem { get; set; } = true;
    public bool ScanRegistry { get; set; } = true;
    public bool ScanScheduledTasks { get; set; } = true;
    public bool ScanServices { get; set; } = true;
}

public class LeftoverScanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long TotalSize { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Starts empty, so a result with nothing found has an empty list rather than null.
    /// </summary>
    public List<LeftoverInfo> Leftovers { get; set; } = new List<LeftoverInfo>();
}

public class LeftoverCleanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int ItemsCleaned { get; set; }
    public int ItemsFailed { get; set; }
    public long SpaceRecovered { get; set; }
    public string? BackupPath { get; set; }
    public List<string> FailedItems { get; set; } = new List<string>();
}

public class LeftoverScanProgress
{
    public int ItemsFound { get; set; }
    public long SizeFound { get; set; }
    /// <summary>
    /// A plain settable value here, unlike the computed percentage in RegistryScanProgress.
    /// </summary>
    public double ProgressPercentage { get; set; }
    public string CurrentLocation { get; set; } = string.Empty;
    public string CurrentItem { get; set; } = string.Empty;
}

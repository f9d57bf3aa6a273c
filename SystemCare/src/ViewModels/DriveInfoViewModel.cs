namespace SystemCare.ViewModels;

/// <summary>
/// A drive as the Drive Wiper lists it; sizes are in bytes.
/// </summary>
public class DriveInfoViewModel
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public long FreeSpace { get; set; }
    public long UsedSpace { get; set; }
    public double UsedPercentage { get; set; }
    public string FileSystem { get; set; } = string.Empty;

    /// <summary>
    /// Free space in GB (1024^3 bytes) with at most two decimals, e.g. "12.5 GB".
    /// </summary>
    public string FormattedFree => $"{FreeSpace / (1024.0 * 1024 * 1024):0.##} GB";
}

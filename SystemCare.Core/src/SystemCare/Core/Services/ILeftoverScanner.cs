namespace SystemCare.Core.Services;

/// <summary>
/// Interface for leftover scanner operations.
/// </summary>
public interface ILeftoverScanner
{
    /// <summary>
    /// Scanning only reports leftovers; removal is the separate CleanAsync step.
    /// </summary>
    Task<LeftoverScanResult> ScanAsync(
        LeftoverScanOptions options,
        IProgress<LeftoverScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<LeftoverCleanResult> CleanAsync(
        IEnumerable<LeftoverInfo> leftovers,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Leftover item type.
/// </summary>
public enum LeftoverItemType
{
    File,
    Folder,
    RegistryKey,
    /// <summary>
    /// RegistryValue is separate from RegistryKey so one value can be removed without deleting its
    /// whole key.
    /// </summary>
    RegistryValue,
    ScheduledTask,
    Service
}

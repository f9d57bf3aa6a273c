using System.Security.Cryptography;

namespace SystemCare.Core.Services;

/// <summary>
/// Interface for duplicate file finder operations.
/// </summary>
public interface IDuplicateFinderService
{
    /// <summary>
    /// Scans for duplicate files.
    /// </summary>
    Task<DuplicateScanResult> ScanAsync(
        DuplicateScanOptions options,
        IProgress<DuplicateScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes duplicate files.
    /// </summary>
    Task<DuplicateCleanResult> DeleteDuplicatesAsync(
        IEnumerable<DuplicateFile> filesToDelete,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Duplicate matching methods.
/// </summary>
public enum DuplicateMatchMethod
{
    /// <summary>
    /// Hash reads the file contents; SizeOnly can pair unrelated files of equal length.
    /// </summary>
    Hash,           // Compare content hash (most accurate)
    SizeOnly,       // Same size (fastest, may have false positives)
    /// <summary>
    /// SizeAndName still does not compare contents, so same-named, same-size files may differ.
    /// </summary>
    SizeAndName     // Same size and name
}

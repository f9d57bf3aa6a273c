namespace SystemCare.Core.Services;

/// <summary>
/// Interface for registry cleaner operations.
/// </summary>
public interface IRegistryCleanerService
{
    /// <summary>
    /// Scans the registry for invalid entries.
    /// </summary>
    Task<RegistryScanResult> ScanAsync(
        RegistryScanOptions options,
        IProgress<RegistryScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the specified registry issues.
    /// </summary>
    Task<RegistryCleanResult> CleanAsync(
        IEnumerable<RegistryIssueInfo> issues,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the available scan categories.
    /// </summary>
    IEnumerable<RegistryCategoryInfo> GetCategories();
}

/// <summary>
/// Registry issue severity level.
/// </summary>
public enum RegistryIssueSeverityLevel
{
    /// <summary>
    /// Listed in ascending order, so comparing the underlying values ranks severity.
    /// </summary>
    Low,
    Medium,
    High
}

/// <summary>
/// Registry issue category type.
/// </summary>
public enum RegistryIssueCategoryType
{
    /// <summary>
    /// Each category marks a registry entry that points at something missing or obsolete.
    /// </summary>
    InvalidFileReference,
    InvalidFolderReference,
    ObsoleteSoftware,
    InvalidComEntry,
    InvalidFileAssociation,
    BrokenShortcut,
    OrphanedMuiCache,
    InvalidFont,
    InvalidStartupEntry,
    ObsoleteHelpFile,
    InvalidInstaller,
    InvalidSharedDll,
    InvalidAppPath
}

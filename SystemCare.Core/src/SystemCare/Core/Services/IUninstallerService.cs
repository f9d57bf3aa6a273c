namespace SystemCare.Core.Services;

/// <summary>
/// Interface for uninstaller operations.
/// </summary>
public interface IUninstallerService
{
    /// <summary>
    /// Gets all installed programs.
    /// </summary>
    Task<IEnumerable<InstalledProgramInfo>> GetInstalledProgramsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Uninstalls a program.
    /// </summary>
    Task<UninstallResult> UninstallProgramAsync(string programId, bool silent = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Forces uninstallation of a program (removes registry entry anyway).
    /// </summary>
    Task<UninstallResult> ForceUninstallProgramAsync(string programId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Scans for leftover files after uninstallation.
    /// </summary>
    Task<IEnumerable<LeftoverInfo>> ScanForLeftoversAsync(string programName, string installLocation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes leftover files.
    /// </summary>
    Task<bool> RemoveLeftoversAsync(IEnumerable<LeftoverInfo> leftovers, CancellationToken cancellationToken = default);
}

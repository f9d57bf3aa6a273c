/*
 * Declares two wipe operations: overwriting a drive's free space as described by WipeOptions, and
 * securely deleting listed files with a chosen WipeMethod. Both accept optional WipeProgress
 * reporting and a cancellation token.
 */
using System.Security.Cryptography;

namespace SystemCare.Core.Services;

/// <summary>
/// Interface for drive wiper operations.
/// </summary>
public interface IDriveWiperService
{
    Task<WipeResult> WipeFreeSpaceAsync(
        WipeOptions options,
        IProgress<WipeProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<WipeResult> SecureDeleteFilesAsync(
        IEnumerable<string> filePaths,
        WipeMethod method,
        IProgress<WipeProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Wipe method enumeration.
/// </summary>
public enum WipeMethod
{
    Simple,
    DoD3Pass,
    DoD7Pass,
    Gutmann
}

/*
 * Declares the backup contract: registry keys or files are backed up into a BackupResult, and
 * saved backups are then listed, validated, restored or deleted. Every asynchronous member takes
 * an optional cancellation token. Two enums describe a backup's kind and its state.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using SystemCare.Core.Helpers;

namespace SystemCare.Core.Services;

/// <summary>
/// Enhanced interface for backup and restore operations.
/// </summary>
public interface IBackupService
{
    Task<BackupResult> CreateRegistryBackupAsync(IEnumerable<string> keyPaths, string? backupName = null, CancellationToken cancellationToken = default);
    Task<BackupResult> CreateFileBackupAsync(IEnumerable<string> filePaths, string? backupName = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The same backupId string identifies a backup for restore, validation and deletion.
    /// </summary>
    Task<RestoreResult> RestoreBackupAsync(string backupId, CancellationToken cancellationToken = default);
    Task<IEnumerable<BackupInfo>> GetBackupsAsync(CancellationToken cancellationToken = default);
    Task<bool> DeleteBackupAsync(string backupId, CancellationToken cancellationToken = default);
    Task<bool> ValidateBackupAsync(string backupId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike every other member here.
    /// </summary>
    string GetBackupDirectory();
}

/// <summary>
/// Backup type enumeration.
/// </summary>
public enum BackupTypeInfo
{
    Registry,
    Files,
    Mixed,
    SystemRestore
}

/// <summary>
/// Backup status enumeration.
/// </summary>
public enum BackupStatusInfo
{
    Valid,
    Restored,
    Corrupted,
    Expired
}

/*
 * Backs up registry keys and files or folders into GUID-named subfolders of a per-user local
 * application data folder, and keeps a JSON index of the backups there. Each create method copies
 * its items, counts the ones that succeed, and removes the subfolder if none did; otherwise it
 * appends a record through SaveBackupInfoAsync. Restore, delete and validate find records through
 * GetBackupsAsync, which drops records whose folder is gone. Every write to the index reads the
 * whole file, changes the list in memory, and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SystemCare.Core.Helpers;
using SystemCare.Core.Registry;

namespace SystemCare.Core.Services;

public class BackupService : IBackupService
{
    private static readonly ILogger Logger = Serilog.Log.ForContext<BackupService>();
    /// <summary>
    /// Root of every backup subfolder and of the index file. It is fixed in the constructor and
    /// never changes afterwards.
    /// </summary>
    private readonly string _backupDirectory;
    private const string BackupIndexFile = "backup_index.json";

    public BackupService()
    {
        _backupDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SystemCare", "Backups");
        
        // An exception from creating the folder is not caught here, so it propagates out of the
        // constructor.
        if (!Directory.Exists(_backupDirectory))
        {
            Directory.CreateDirectory(_backupDirectory);
        }
    }

    public string GetBackupDirectory()
    {
        return _backupDirectory;
    }

    public async Task<BackupResult> CreateRegistryBackupAsync(
        IEnumerable<string> keyPaths,
        string? backupName = null,
        CancellationToken cancellationToken = default)
    {
        // Success starts true and is set to false on each failure path below, so callers must
        // check it rather than the lack of an exception.
        var result = new BackupResult { Success = true };

        try
        {
            // The GUID is both the record id and the subfolder name, so two backups never share a
            // folder even when their names match.
            var backupId = Guid.NewGuid().ToString();
            // The default name uses local time only to the minute, so two backups made in the same
            // minute get the same name but different ids.
            var name = backupName ?? $"Registry Backup {DateTime.Now:yyyy-MM-dd HH:mm}";
            var backupFolder = Path.Combine(_backupDirectory, backupId);
            Directory.CreateDirectory(backupFolder);

            // Distinct uses ordinary string equality, so paths differing only in letter case are
            // both kept and exported twice.
            var keyList = keyPaths.Distinct().ToList();
            var itemsBackedUp = 0;

            foreach (var keyPath in keyList)
            {
                // Cancellation throws here and is caught below. The result then reports failure
                // with the exception message.
                cancellationToken.ThrowIfCancellationRequested();

                // Keys that do not exist are skipped without counting as failures and without
                // advancing the file-name prefix.
                if (!RegistryHelper.KeyExists(keyPath))
                    continue;

                // Create safe filename from key path
                var safeName = MakeSafeFileName(keyPath);
                // The count in front keeps keys whose cut names agree in files of their own.
                var backupFile = Path.Combine(backupFolder, $"{itemsBackedUp}_{safeName}.reg");

                if (RegistryHelper.ExportKey(keyPath, backupFile))
                {
                    itemsBackedUp++;
                }
            }

            // If nothing was exported, the empty subfolder is deleted and no index record is
            // written.
            if (itemsBackedUp == 0)
            {
                Directory.Delete(backupFolder, true);
                result.Success = false;
                result.ErrorMessage = "No registry keys could be backed up";
                return result;
            }

            // Calculate total size
            var totalSize = 0L;
            // Only the top-level files are summed, because every export above writes a flat .reg
            // file into backupFolder.
            foreach (var file in Directory.GetFiles(backupFolder))
            {
                totalSize += new FileInfo(file).Length;
            }

            // SourceOperation is set to this fixed label whatever the caller passed.
            var backupInfo = new BackupInfo
            {
                Id = backupId,
                Name = name,
                Description = $"Registry backup of {itemsBackedUp} keys",
                Type = BackupTypeInfo.Registry,
                CreatedAt = DateTime.Now,
                FilePath = backupFolder,
                Size = totalSize,
                Status = BackupStatusInfo.Valid,
                ItemCount = itemsBackedUp,
                SourceOperation = "Registry Clean"
            };

            // Save backup info to index
            await SaveBackupInfoAsync(backupInfo, cancellationToken);

            // The result is filled only after the index save succeeds. If that save throws, the
            // catch reports failure even though the backup folder already exists.
            result.BackupId = backupId;
            result.BackupPath = backupFolder;
            result.ItemsBackedUp = itemsBackedUp;
            result.TotalSize = totalSize;

            Logger.Information("Created registry backup: {Id} with {Count} items", backupId, itemsBackedUp);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error creating registry backup");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    public async Task<BackupResult> CreateFileBackupAsync(
        IEnumerable<string> filePaths,
        string? backupName = null,
        CancellationToken cancellationToken = default)
    {
        var result = new BackupResult { Success = true };

        try
        {
            var backupId = Guid.NewGuid().ToString();
            var name = backupName ?? $"File Backup {DateTime.Now:yyyy-MM-dd HH:mm}";
            var backupFolder = Path.Combine(_backupDirectory, backupId);
            Directory.CreateDirectory(backupFolder);

            // Files and folders share one list and one counter, so their prefixes run 0, 1, 2
            // across both kinds.
            var pathList = filePaths.Distinct().ToList();
            var itemsBackedUp = 0;
            var totalSize = 0L;

            foreach (var path in pathList)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(path))
                {
                    var fileName = Path.GetFileName(path);
                    // The count prefix keeps same-named files apart. For example, C:\a\log.txt and
                    // C:\b\log.txt become 0_log.txt and 1_log.txt.
                    var destPath = Path.Combine(backupFolder, $"{itemsBackedUp}_{fileName}");

                    if (FileSystemHelper.SafeCopyFile(path, destPath))
                    {
                        itemsBackedUp++;
                        // Size is measured on the copy, not on the source.
                        totalSize += new FileInfo(destPath).Length;
                    }
                }
                else if (Directory.Exists(path))
                {
                    // For a path ending in a separator, GetFileName returns an empty string, so
                    // the copy lands in a folder named only by the count, such as 0_.
                    var dirName = Path.GetFileName(path);
                    var destDir = Path.Combine(backupFolder, $"{itemsBackedUp}_{dirName}");

                    // A tree that fails to copy is not counted, so the next item reuses the same
                    // prefix.
                    if (CopyDirectory(path, destDir))
                    {
                        itemsBackedUp++;
                        totalSize += FileSystemHelper.GetDirectorySize(destDir);
                    }
                }
            }

            if (itemsBackedUp == 0)
            {
                Directory.Delete(backupFolder, true);
                result.Success = false;
                result.ErrorMessage = "No files could be backed up";
                return result;
            }

            // The index record keeps only the backup folder, not the source paths, which is why
            // file restore below cannot run.
            var backupInfo = new BackupInfo
            {
                Id = backupId,
                Name = name,
                Description = $"File backup of {itemsBackedUp} items",
                Type = BackupTypeInfo.Files,
                CreatedAt = DateTime.Now,
                FilePath = backupFolder,
                Size = totalSize,
                Status = BackupStatusInfo.Valid,
                ItemCount = itemsBackedUp,
                SourceOperation = "Leftover Clean"
            };

            await SaveBackupInfoAsync(backupInfo, cancellationToken);

            result.BackupId = backupId;
            result.BackupPath = backupFolder;
            result.ItemsBackedUp = itemsBackedUp;
            result.TotalSize = totalSize;

            Logger.Information("Created file backup: {Id} with {Count} items", backupId, itemsBackedUp);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error creating file backup");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    public async Task<RestoreResult> RestoreBackupAsync(
        string backupId,
        CancellationToken cancellationToken = default)
    {
        var result = new RestoreResult { Success = true };

        try
        {
            // The lookup goes through the filtered list, so a record whose folder was deleted
            // reports "Backup not found". The check below only catches a folder removed after this
            // read.
            var backups = await GetBackupsAsync(cancellationToken);
            var backup = backups.FirstOrDefault(b => b.Id == backupId);

            if (backup == null)
            {
                result.Success = false;
                result.ErrorMessage = "Backup not found";
                return result;
            }

            if (!Directory.Exists(backup.FilePath))
            {
                result.Success = false;
                result.ErrorMessage = "Backup files not found";
                return result;
            }

            // Each .reg file is imported in the order Directory.GetFiles returns them; the numeric
            // prefixes do not force any order.
            if (backup.Type == BackupTypeInfo.Registry)
            {
                // Restore registry backups
                foreach (var regFile in Directory.GetFiles(backup.FilePath, "*.reg"))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A failed import is recorded, but Success stays true even if every import
                    // fails.
                    if (RegistryHelper.ImportKey(regFile))
                    {
                        result.ItemsRestored++;
                    }
                    else
                    {
                        result.ItemsFailed++;
                        result.FailedItems.Add(regFile);
                    }
                }
            }
            else
            {
                // For file backups, we need the original paths
                result.Success = false;
                // This returns before the status update, so a file backup's record is left
                // unchanged.
                result.ErrorMessage = "File restore requires original path information";
                return result;
            }

            // Update backup status
            backup.Status = BackupStatusInfo.Restored;
            // The record is replaced by id, which moves it to the end of the index list.
            await UpdateBackupInfoAsync(backup, cancellationToken);

            Logger.Information("Restored backup: {Id}, Items: {Count}", backupId, result.ItemsRestored);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error restoring backup: {Id}", backupId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    public async Task<IEnumerable<BackupInfo>> GetBackupsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // This path must match the one used in ReadBackupIndexAsync and SaveBackupIndexAsync.
            var indexPath = Path.Combine(_backupDirectory, BackupIndexFile);
            if (!File.Exists(indexPath))
                return Enumerable.Empty<BackupInfo>();

            var json = await File.ReadAllTextAsync(indexPath, cancellationToken);
            // A file holding the JSON literal null deserializes to null and becomes an empty list.
            // Records whose folder no longer exists are then dropped from the returned list, but
            // not from the file.
            var backups = JsonSerializer.Deserialize<List<BackupInfo>>(json) ?? new List<BackupInfo>();

            // Filter out backups that no longer exist
            return backups.Where(b => Directory.Exists(b.FilePath)).ToList();
        }
        catch (Exception ex)
        {
            // Every error, including malformed JSON and cancellation, yields an empty list, so
            // callers cannot tell an unreadable index from an index with no backups.
            Logger.Error(ex, "Error reading backup index");
            return Enumerable.Empty<BackupInfo>();
        }
    }

    public async Task<bool> DeleteBackupAsync(string backupId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The list is already filtered, so saving it below also removes records of vanished
            // folders from the file.
            var backups = (await GetBackupsAsync(cancellationToken)).ToList();
            var backup = backups.FirstOrDefault(b => b.Id == backupId);

            if (backup == null)
                return false;

            // Delete backup files
            if (Directory.Exists(backup.FilePath))
            {
                // The recursive delete removes the whole backup tree before the record goes, so a
                // failure here leaves the record in place.
                Directory.Delete(backup.FilePath, true);
            }

            // Remove from index
            backups.Remove(backup);
            await SaveBackupIndexAsync(backups, cancellationToken);

            Logger.Information("Deleted backup: {Id}", backupId);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error deleting backup: {Id}", backupId);
            return false;
        }
    }

    /// <summary>
    /// Validation passes if any file exists anywhere under the folder; file contents and the item
    /// count are not checked.
    /// </summary>
    public async Task<bool> ValidateBackupAsync(string backupId, CancellationToken cancellationToken = default)
    {
        try
        {
            var backups = await GetBackupsAsync(cancellationToken);
            var backup = backups.FirstOrDefault(b => b.Id == backupId);

            if (backup == null || !Directory.Exists(backup.FilePath))
                return false;

            // Check if backup files exist and are accessible
            var files = Directory.GetFiles(backup.FilePath, "*", SearchOption.AllDirectories);
            return files.Length > 0;
        }
        catch
        {
            // Any exception, including cancellation, is reported as an invalid backup.
            return false;
        }
    }

    // Helper methods
    private async Task SaveBackupInfoAsync(BackupInfo backup, CancellationToken cancellationToken)
    {
        // I/O errors from the read propagate, so the existing index is not overwritten with a list
        // holding only the new record.
        var backups = await ReadBackupIndexAsync(cancellationToken);
        backups.Add(backup);
        await SaveBackupIndexAsync(backups, cancellationToken);
    }

    private async Task UpdateBackupInfoAsync(BackupInfo backup, CancellationToken cancellationToken)
    {
        // Matching is by Id; if no record matches, the given backup is simply added.
        var backups = await ReadBackupIndexAsync(cancellationToken);
        var existing = backups.FirstOrDefault(b => b.Id == backup.Id);
        if (existing != null)
        {
            backups.Remove(existing);
        }
        backups.Add(backup);
        await SaveBackupIndexAsync(backups, cancellationToken);
    }

    // Unlike GetBackupsAsync, an index that cannot be read throws here, and a malformed one is
    // moved aside, so the save that follows does not replace the records of all earlier backups
    // with the new list.
    private async Task<List<BackupInfo>> ReadBackupIndexAsync(CancellationToken cancellationToken)
    {
        var indexPath = Path.Combine(_backupDirectory, BackupIndexFile);
        if (!File.Exists(indexPath))
            return new List<BackupInfo>();

        var json = await File.ReadAllTextAsync(indexPath, cancellationToken);
        try
        {
            var backups = JsonSerializer.Deserialize<List<BackupInfo>>(json) ?? new List<BackupInfo>();
            // Records without a folder are left out here, so the next save removes them from the
            // file for good.
            return backups.Where(b => Directory.Exists(b.FilePath)).ToList();
        }
        catch (JsonException)
        {
            // The bad index is renamed with a seconds-precision timestamp. A second bad index in
            // the same second targets an existing name, and File.Move then throws.
            File.Move(indexPath, $"{indexPath}.{DateTime.Now:yyyyMMdd_HHmmss}.bad");
            return new List<BackupInfo>();
        }
    }

    private async Task SaveBackupIndexAsync(List<BackupInfo> backups, CancellationToken cancellationToken)
    {
        var indexPath = Path.Combine(_backupDirectory, BackupIndexFile);
        // The whole list is serialized, and the write below replaces the entire file rather than
        // appending.
        var json = JsonSerializer.Serialize(backups, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(indexPath, json, cancellationToken);
    }

    private string MakeSafeFileName(string input)
    {
        // On Windows the invalid characters include the backslash. For example,
        // HKEY_CURRENT_USER\Software\X becomes HKEY_CURRENT_USER_Software_X, and the result is cut
        // to 100 characters.
        var invalidChars = Path.GetInvalidFileNameChars();
        var safeName = new string(input.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        // Limit length
        return safeName.Length > 100 ? safeName.Substring(0, 100) : safeName;
    }

    /// <summary>
    /// Files at each level are copied before their subfolders are recursed into. Any exception
    /// makes the whole copy return false, and files already copied stay in destDir.
    /// </summary>
    private bool CopyDirectory(string sourceDir, string destDir)
    {
        try
        {
            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var fileName = Path.GetFileName(file);
                var destFile = Path.Combine(destDir, fileName);
                // Overwrite is on, so copying into an existing destination replaces files of the
                // same name.
                File.Copy(file, destFile, true);
            }

            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                var dirName = Path.GetFileName(subDir);
                var destSubDir = Path.Combine(destDir, dirName);
                // A subfolder that fails to copy fails the whole tree.
                if (!CopyDirectory(subDir, destSubDir))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}

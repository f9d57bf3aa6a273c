/*
 * Finds files under a set of search roots that match by size, by size and name, or by MD5 content,
 * and deletes chosen copies. ScanAsync first gets filtered files from CollectFilesAsync and keeps
 * only files whose byte length is shared. It then refines those groups by name or by digests from
 * ComputeFileHashAsync, according to MatchMethod. CreateDuplicateGroup turns each surviving set
 * into a DuplicateGroup with the oldest-created file flagged as original. DeleteDuplicatesAsync
 * shares no state with the scan and removes whatever DuplicateFile entries it is given.
 */
using Serilog;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SystemCare.Core.Services;

// ==================== DUPLICATE FINDER SERVICE ====================

public class DuplicateFinderService : IDuplicateFinderService
{
    /// <summary>
    /// One Serilog logger tagged with this class as its source context, shared by all instances.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<DuplicateFinderService>();

    public async Task<DuplicateScanResult> ScanAsync(
        DuplicateScanOptions options,
        IProgress<DuplicateScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.Now;
        var result = new DuplicateScanResult { Success = true };

        try
        {
            progress?.Report(new DuplicateScanProgress { CurrentPhase = "Collecting files..." });

            // Phase 1: Collect all files
            var allFiles = await CollectFilesAsync(options, progress, cancellationToken);
            result.TotalFilesScanned = allFiles.Count;

            // Success is still true on this path; only ErrorMessage says why no groups were built.
            if (allFiles.Count == 0)
            {
                result.ErrorMessage = "No files found matching the criteria";
                return result;
            }

            progress?.Report(new DuplicateScanProgress { CurrentPhase = "Grouping by size..." });

            // Phase 2: Group by size (quick filter)
            var sizeGroups = allFiles
                .GroupBy(f => f.Size)
                .Where(g => g.Count() > 1)
                .ToList();

            // Phase 3: Compare files based on method
            var duplicateGroups = new List<DuplicateGroup>();
            // Advanced only in the full-hash branch; the size and name modes never touch it.
            var processedFiles = 0;
            // Denominator for the hash-phase percentage: every file sharing its size with at least
            // one other. Example: size groups of 2, 3 and 5 files give 10, so after the fourth
            // hashed file progress reads 40.
            var totalPotentialDuplicates = sizeGroups.Sum(g => g.Count());

            foreach (var sizeGroup in sizeGroups)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var filesInGroup = sizeGroup.ToList();

                // SizeOnly keeps a same-size group whole, SizeAndName splits it by
                // case-insensitive file name, and any other MatchMethod value hashes every file.
                if (options.MatchMethod == DuplicateMatchMethod.SizeOnly)
                {
                    // Size only - all files in group are duplicates
                    if (filesInGroup.Count > 1)
                    {
                        var group = CreateDuplicateGroup(filesInGroup, $"size-{filesInGroup[0].Size}");
                        duplicateGroups.Add(group);
                    }
                }
                else if (options.MatchMethod == DuplicateMatchMethod.SizeAndName)
                {
                    // Size and name - group by file name
                    var nameGroups = filesInGroup.GroupBy(f => f.FileName.ToLowerInvariant());
                    // Only names shared by two or more files in this size group form a group; the
                    // key uses the first file's original-case name.
                    foreach (var nameGroup in nameGroups.Where(g => g.Count() > 1))
                    {
                        var files = nameGroup.ToList();
                        var group = CreateDuplicateGroup(files, $"name-{files[0].Size}-{files[0].FileName}");
                        duplicateGroups.Add(group);
                    }
                }
                else
                {
                    // Full hash comparison
                    var hashGroups = new Dictionary<string, List<DuplicateFile>>();

                    foreach (var file in filesInGroup)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        processedFiles++;
                        // DuplicatesFound counts files in groups already finished, originals
                        // included, so it ignores matches within the size group being hashed.
                        progress?.Report(new DuplicateScanProgress
                        {
                            CurrentPhase = "Computing file hashes...",
                            CurrentPath = file.FullPath,
                            FilesScanned = processedFiles,
                            DuplicatesFound = duplicateGroups.Sum(g => g.FileCount),
                            ProgressPercentage = (double)processedFiles / totalPotentialDuplicates * 100
                        });

                        // A file that could not be read comes back as an empty string and joins no
                        // hash group, so it is never reported as a duplicate.
                        var hash = await ComputeFileHashAsync(file.FullPath, cancellationToken);
                        if (!string.IsNullOrEmpty(hash))
                        {
                            if (!hashGroups.ContainsKey(hash))
                                hashGroups[hash] = new List<DuplicateFile>();
                            hashGroups[hash].Add(file);
                        }
                    }

                    // Within one size group, only digests held by two or more files become a
                    // group, keyed by the uppercase hex digest.
                    foreach (var hashGroup in hashGroups.Where(g => g.Value.Count > 1))
                    {
                        var group = CreateDuplicateGroup(hashGroup.Value, hashGroup.Key);
                        duplicateGroups.Add(group);
                    }
                }
            }

            // Largest reclaimable space comes first.
            result.DuplicateGroups = duplicateGroups.OrderByDescending(g => g.WastedSpace).ToList();
            // Counts every file, originals included: a group of three files adds 3 here, while
            // WastedSpace adds only two file sizes.
            result.DuplicateFilesFound = duplicateGroups.Sum(g => g.FileCount);
            result.WastedSpace = duplicateGroups.Sum(g => g.WastedSpace);

            Logger.Information("Duplicate scan complete: {Duplicates} duplicates found, {Space} bytes wasted",
                result.DuplicateFilesFound, result.WastedSpace);
        }
        catch (OperationCanceledException)
        {
            // Cancellation in any phase ends here; DuplicateGroups stays empty even if some groups
            // had been found.
            result.Success = false;
            result.ErrorMessage = "Scan was cancelled";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error during duplicate scan");
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        result.Duration = DateTime.Now - startTime;
        return result;
    }

    /// <summary>
    /// Deletes each file in turn on a pool thread. A path that no longer exists is skipped and
    /// counted as neither deleted nor failed; a delete error is logged and recorded while the loop
    /// goes on. SpaceRecovered adds the stored Size, not a fresh read from disk. Cancellation
    /// throws out of the await, so the caller gets an exception rather than partial counts.
    /// </summary>
    public async Task<DuplicateCleanResult> DeleteDuplicatesAsync(
        IEnumerable<DuplicateFile> filesToDelete,
        CancellationToken cancellationToken = default)
    {
        // Copied before the background work starts, so a lazy sequence is enumerated once, on the
        // calling thread.
        var snapshot = filesToDelete.ToList();
        var result = new DuplicateCleanResult { Success = true };

        await Task.Run(() =>
        {
            foreach (var file in snapshot)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    if (File.Exists(file.FullPath))
                    {
                        File.Delete(file.FullPath);
                        result.FilesDeleted++;
                        result.SpaceRecovered += file.Size;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Failed to delete: {Path}", file.FullPath);
                    result.FilesFailed++;
                    result.FailedFiles.Add(file.FullPath);
                }
            }

            result.Success = result.FilesFailed == 0;
        }, cancellationToken);

        return result;
    }

    /// <summary>
    /// Walks each existing search root recursively on a pool thread and returns files that pass the
    /// folder, size and extension filters. Missing roots are skipped silently; an enumeration error
    /// on a root is logged and the next root is tried, while the filter lets cancellation escape.
    /// </summary>
    private async Task<List<DuplicateFile>> CollectFilesAsync(
        DuplicateScanOptions options,
        IProgress<DuplicateScanProgress>? progress,
        CancellationToken ct)
    {
        var files = new List<DuplicateFile>();
        var scanned = 0;

        await Task.Run(() =>
        {
            foreach (var searchPath in options.SearchPaths)
            {
                if (!Directory.Exists(searchPath)) continue;

                try
                {
                    // Setting AttributesToSkip replaces the library default of hidden plus system,
                    // so 0 really enumerates hidden files; System is added back below unless
                    // requested.
                    var enumOptions = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = options.IncludeHiddenFiles ? 0 : FileAttributes.Hidden
                    };

                    if (!options.IncludeSystemFiles)
                        enumOptions.AttributesToSkip |= FileAttributes.System;

                    foreach (var file in Directory.EnumerateFiles(searchPath, "*", enumOptions))
                    {
                        ct.ThrowIfCancellationRequested();

                        // Any failure in these checks, such as a file vanishing before its length
                        // is read, silently drops that one file. Folder exclusions must match a
                        // whole path segment, ignoring case: with "$Recycle.Bin" excluded,
                        // C:\$Recycle.Bin\x.txt is skipped.
                        try
                        {
                            // Check exclusions
                            if (options.ExcludeFolders.Any(ef => file.Contains(Path.DirectorySeparatorChar + ef + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            // Size limits are inclusive: with MinFileSize 1024 a 1023-byte file is
                            // dropped and a 1024-byte file kept.
                            var fileInfo = new FileInfo(file);

                            // Check size limits
                            if (fileInfo.Length < options.MinFileSize || fileInfo.Length > options.MaxFileSize)
                                continue;

                            // Check extensions
                            var ext = fileInfo.Extension.ToLowerInvariant();
                            // Extensions keep their leading dot, so entries must look like ".jpg";
                            // an empty include list admits all, and exclusions still apply after
                            // it.
                            if (options.IncludeExtensions.Count > 0 && !options.IncludeExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                                continue;
                            if (options.ExcludeExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                                continue;

                            files.Add(new DuplicateFile
                            {
                                FullPath = file,
                                FileName = fileInfo.Name,
                                FolderPath = fileInfo.DirectoryName ?? string.Empty,
                                Size = fileInfo.Length,
                                ModifiedDate = fileInfo.LastWriteTime,
                                CreatedDate = fileInfo.CreationTime
                            });

                            // scanned counts only accepted files, so a report goes out after every
                            // 1000th file that passed the filters.
                            if (++scanned % 1000 == 0)
                            {
                                progress?.Report(new DuplicateScanProgress
                                {
                                    CurrentPhase = "Collecting files...",
                                    CurrentPath = file,
                                    FilesScanned = scanned
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warning(ex, "Error scanning path: {Path}", searchPath);
                }
            }
        }, ct);

        return files;
    }

    /// <summary>
    /// Returns the MD5 of the whole file as uppercase hex, or an empty string if opening or reading
    /// fails while no cancellation is requested; once the token is cancelled, the exception
    /// propagates to ScanAsync. The stream is opened with FileShare.Read and async I/O.
    /// </summary>
    private async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            using var md5 = MD5.Create();

            // Files over 10 MB are hashed 1 MB at a time from start to end, so two large files
            // that differ anywhere, even only in the middle, get different hashes.
            if (stream.Length > 10 * 1024 * 1024)
            {
                // Both branches digest the full contents, so equal files get equal hashes
                // whichever side of 10 MB they fall on; this one only caps each read at 1 MB.
                var buffer = new byte[1024 * 1024];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    md5.TransformBlock(buffer, 0, bytesRead, null, 0);
                // An empty final block completes the digest so md5.Hash becomes available.
                md5.TransformFinalBlock(buffer, 0, 0);
                return Convert.ToHexString(md5.Hash ?? Array.Empty<byte>());
            }
            else
            {
                var hash = await md5.ComputeHashAsync(stream, ct);
                return Convert.ToHexString(hash);
            }
        }
        catch when (!ct.IsCancellationRequested)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Orders files by creation time, marks the oldest IsOriginal and every later one IsSelected,
    /// changing the passed DuplicateFile objects in place. Equal times keep input order because
    /// OrderBy is stable. FileSize comes from the first file, which matches the rest since callers
    /// pass one size group.
    /// </summary>
    private DuplicateGroup CreateDuplicateGroup(List<DuplicateFile> files, string hash)
    {
        var sorted = files.OrderBy(f => f.CreatedDate).ToList();
        sorted[0].IsOriginal = true;

        foreach (var file in sorted.Skip(1))
            file.IsSelected = true;

        return new DuplicateGroup
        {
            Hash = hash,
            FileSize = files[0].Size,
            Files = sorted
        };
    }
}

// ==================== RESULT CLASSES ====================

public class DuplicateScanOptions
{
    public bool IncludeHiddenFiles { get; set; }
    public bool IncludeSystemFiles { get; set; }
    /// <summary>
    /// Any value other than SizeOnly or SizeAndName selects full MD5 comparison.
    /// </summary>
    public DuplicateMatchMethod MatchMethod { get; set; }
    public List<string> SearchPaths { get; set; } = new List<string>();
    /// <summary>
    /// By default files under 1 KB are skipped, and MaxFileSize at long.MaxValue sets no upper
    /// bound.
    /// </summary>
    public long MinFileSize { get; set; } = 1024;
    public long MaxFileSize { get; set; } = long.MaxValue;
    public List<string> IncludeExtensions { get; set; } = new List<string>();
    public List<string> ExcludeExtensions { get; set; } = new List<string>();
    /// <summary>
    /// Entries are folder names matched as whole path segments anywhere in a path, not full paths.
    /// </summary>
    public List<string> ExcludeFolders { get; set; } = new List<string> { "$Recycle.Bin", "System Volume Information" };
}

public class DuplicateScanResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TotalFilesScanned { get; set; }
    public int DuplicateFilesFound { get; set; }
    public long WastedSpace { get; set; }
    public TimeSpan Duration { get; set; }
    public List<DuplicateGroup> DuplicateGroups { get; set; } = new List<DuplicateGroup>();
}

public class DuplicateGroup
{
    public long FileSize { get; set; }
    public int FileCount => Files.Count;
    /// <summary>
    /// Bytes freed by keeping one copy: three 500-byte files give 500 × 2 = 1000.
    /// </summary>
    public long WastedSpace => FileSize * (FileCount - 1);
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// An MD5 hex digest only in hash mode; the other modes store keys like "size-4096".
    /// </summary>
    public string Hash { get; set; } = string.Empty;
    public List<DuplicateFile> Files { get; set; } = new List<DuplicateFile>();
}

public class DuplicateScanProgress
{
    public int FilesScanned { get; set; }
    public int DuplicatesFound { get; set; }
    public double ProgressPercentage { get; set; }
    public string CurrentPath { get; set; } = string.Empty;
    public string CurrentPhase { get; set; } = string.Empty;
}

/*
 * Walks a directory tree on a worker thread and builds a tree of FolderNode objects with sizes and
 * file counts. While walking, it tallies per-extension totals and collects files over 10 MB.
 * AnalyzeAsync owns the shared state: an extension dictionary, a large-file list and three
 * counters passed by ref into the recursive ScanFolder, so every level of recursion adds to the
 * same totals. After the scan it sets percentages against the grand total, keeps the 15 largest
 * extension groups and the 100 largest files, and turns failure or cancellation into an
 * unsuccessful result instead of throwing. GetDrives separately lists the machine's drives.
 */
using System.IO;
using Serilog;

namespace SystemCare.Core.Services;

/// <summary>
/// Implementation of disk analyzer service.
/// </summary>
public class DiskAnalyzerService : IDiskAnalyzerService
{
    private static readonly ILogger Logger = Log.ForContext<DiskAnalyzerService>();
    
    /// <summary>
    /// Maps an extension, dot included, to a category name and a color string. Lookups ignore case,
    /// so .JPG and .jpg hit the same entry; GetExtensionInfo answers Other for anything absent.
    /// </summary>
    private static readonly Dictionary<string, (string Description, string Color)> ExtensionInfo =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { ".exe", ("Applications", "#E91E63") },
            { ".dll", ("System Files", "#9C27B0") },
            { ".sys", ("System Files", "#9C27B0") },
            { ".jpg", ("Images", "#4CAF50") },
            { ".jpeg", ("Images", "#4CAF50") },
            { ".png", ("Images", "#4CAF50") },
            { ".gif", ("Images", "#4CAF50") },
            { ".bmp", ("Images", "#4CAF50") },
            { ".mp4", ("Videos", "#2196F3") },
            { ".avi", ("Videos", "#2196F3") },
            { ".mkv", ("Videos", "#2196F3") },
            { ".mov", ("Videos", "#2196F3") },
            { ".wmv", ("Videos", "#2196F3") },
            { ".mp3", ("Audio", "#FF9800") },
            { ".wav", ("Audio", "#FF9800") },
            { ".flac", ("Audio", "#FF9800") },
            { ".aac", ("Audio", "#FF9800") },
            { ".doc", ("Documents", "#795548") },
            { ".docx", ("Documents", "#795548") },
            { ".pdf", ("Documents", "#795548") },
            { ".xls", ("Documents", "#795548") },
            { ".xlsx", ("Documents", "#795548") },
            { ".ppt", ("Documents", "#795548") },
            { ".pptx", ("Documents", "#795548") },
            { ".txt", ("Documents", "#795548") },
            { ".zip", ("Archives", "#607D8B") },
            { ".rar", ("Archives", "#607D8B") },
            { ".7z", ("Archives", "#607D8B") },
            { ".tar", ("Archives", "#607D8B") },
            { ".gz", ("Archives", "#607D8B") },
            { ".iso", ("Disk Images", "#00BCD4") },
            { ".log", ("Logs", "#9E9E9E") },
            { ".tmp", ("Temporary", "#F44336") },
            { ".bak", ("Backups", "#FFEB3B") }
        };
    
    /// <summary>
    /// Gets all available drives.
    /// </summary>
    public IEnumerable<DriveInfoModel> GetDrives()
    {
        // One model per drive; a drive whose properties throw is logged and left out, so one bad
        // drive does not fail the whole list.
        var drives = new List<DriveInfoModel>();
        
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Label, sizes and format are read only when IsReady is true; a drive that is not
                // ready gets its name as label, zero sizes and an empty file system.
                drives.Add(new DriveInfoModel
                {
                    Name = drive.Name,
                    Label = drive.IsReady ? (drive.VolumeLabel ?? drive.Name) : drive.Name,
                    RootPath = drive.RootDirectory.FullName,
                    DriveType = drive.DriveType,
                    TotalSize = drive.IsReady ? drive.TotalSize : 0,
                    FreeSpace = drive.IsReady ? drive.TotalFreeSpace : 0,
                    FileSystem = drive.IsReady ? drive.DriveFormat : string.Empty,
                    IsReady = drive.IsReady
                });
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Error reading drive info: {Drive}", drive.Name);
            }
        }
        
        return drives;
    }
    
    /// <summary>
    /// Analyzes disk usage for a path.
    /// </summary>
    public async Task<DiskAnalysisResult> AnalyzeAsync(
        string path,
        IProgress<DiskAnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Duration is measured from this point in every outcome, including cancellation and
        // errors.
        var startTime = DateTime.Now;
        var result = new DiskAnalysisResult
        {
            Success = true,
            RootPath = path
        };
        
        // Filled by ScanFolder; each value holds the total bytes and the file count for one
        // lowercased extension.
        var fileTypes = new Dictionary<string, (long size, int count)>(StringComparer.OrdinalIgnoreCase);
        // ScanFolder appends files over 10 MB here and trims the list as it grows; the final order
        // comes only from the sort further down.
        var largestFiles = new List<LargeFile>();
        
        try
        {
            // These counters are locals so the lambda can capture them and hand them to ScanFolder
            // by ref; once the awaited task finishes, they hold the scan totals.
            var foldersScanned = 0;
            var filesScanned = 0;
            var totalSize = 0L;
            
            // The whole recursive scan is synchronous, so it runs on the thread pool to keep the
            // caller free. The token passed to Task.Run only stops the task from starting;
            // cancellation during the scan comes from ScanFolder's own checks.
            result.RootNode = await Task.Run(() => ScanFolder(
                path, 
                path,
                fileTypes, 
                largestFiles,
                ref foldersScanned, 
                ref filesScanned, 
                ref totalSize,
                progress, 
                cancellationToken), cancellationToken);
            
            // Calculate percentages
            if (totalSize > 0)
            {
                // A total of zero, as in an empty tree, skips this step, which avoids dividing by
                // zero.
                CalculatePercentages(result.RootNode, totalSize);
            }
            
            // Create file type groups
            result.FileTypeGroups = fileTypes
                .OrderByDescending(kv => kv.Value.size)
                .Take(15)
                .Select(kv => {
                    // The key is the lowercased extension or "(no extension)", and the latter
                    // always falls to Other.
                    var (description, color) = GetExtensionInfo(kv.Key);
                    // Percentage is a share of all scanned bytes: 300 MB of .mp4 in a 1,200 MB
                    // scan gives 25. Groups past the top 15 are dropped, so the listed percentages
                    // need not add up to 100.
                    return new FileTypeGroup
                    {
                        Extension = kv.Key,
                        Description = description,
                        TotalSize = kv.Value.size,
                        FileCount = kv.Value.count,
                        Percentage = totalSize > 0 ? (double)kv.Value.size / totalSize * 100 : 0,
                        Color = color
                    };
                })
                .ToList();
            
            // Get largest files (top 100)
            result.LargestFiles = largestFiles
                .OrderByDescending(f => f.Size)
                .Take(100)
                .ToList();
            
            // The totals are assigned only on success; a cancelled or failed scan never reaches
            // these lines.
            result.TotalSize = totalSize;
            result.TotalFiles = filesScanned;
            result.TotalFolders = foldersScanned;
            
            Logger.Information("Disk analysis complete: {Files} files, {Folders} folders, {Size} bytes",
                filesScanned, foldersScanned, totalSize);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a result with Success false rather than being rethrown;
            // RootNode is not assigned because the await threw first.
            result.Success = false;
            result.ErrorMessage = "Analysis was cancelled";
        }
        catch (Exception ex)
        {
            // Any other exception is logged and reported through ErrorMessage, so callers get a
            // result rather than an exception.
            Logger.Error(ex, "Error analyzing disk: {Path}", path);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        
        result.Duration = DateTime.Now - startTime;
        return result;
    }
    
    /// <summary>
    /// Builds the node for one folder: its own files first, then each subfolder through recursion.
    /// Each child's size and counts are added into this node, and every file also updates the
    /// shared counters and collections. An error on a single file or subfolder is swallowed so the
    /// rest of the tree is still scanned.
    /// </summary>
    private FolderNode ScanFolder(
        string path,
        string rootPath,
        Dictionary<string, (long size, int count)> fileTypes,
        List<LargeFile> largestFiles,
        ref int foldersScanned,
        ref int filesScanned,
        ref long totalSize,
        IProgress<DiskAnalysisProgress>? progress,
        CancellationToken ct)
    {
        // Cancellation throws out of the whole recursion: the catches below let
        // OperationCanceledException pass, so AnalyzeAsync reports the analysis as cancelled.
        ct.ThrowIfCancellationRequested();
        
        // Size, FileCount and FolderCount start at zero and are accumulated below.
        var node = new FolderNode
        {
            Name = Path.GetFileName(path) ?? path,
            FullPath = path
        };
        
        // If enumerating this folder throws, an access error is ignored silently and other errors
        // are logged at debug level. Either way, the node is returned with whatever was gathered
        // before the failure.
        try
        {
            // Scan files in this folder
            foreach (var file in Directory.EnumerateFiles(path))
            {
                // This check sits outside the per-file catch, so it ends the scan.
                ct.ThrowIfCancellationRequested();
                
                try
                {
                    // FileInfo.Length throws for a file that has vanished or cannot be read; the
                    // empty catch skips just that file.
                    var fileInfo = new FileInfo(file);
                    var fileSize = fileInfo.Length;
                    
                    // Each file's bytes go both into this node and into the run-wide totalSize.
                    // Parents pick up the bytes later by adding the child's Size.
                    node.Size += fileSize;
                    node.FileCount++;
                    filesScanned++;
                    totalSize += fileSize;
                    
                    // Track file types
                    var extension = fileInfo.Extension.ToLowerInvariant();
                    // FileInfo.Extension takes only the last dot segment, so archive.tar.gz counts
                    // as .gz; a name like README gets the key "(no extension)".
                    if (string.IsNullOrEmpty(extension))
                        extension = "(no extension)";
                    
                    // Value tuples are stored by value, so the entry has to be read and reassigned
                    // rather than changed in place.
                    if (fileTypes.ContainsKey(extension))
                    {
                        var (size, count) = fileTypes[extension];
                        fileTypes[extension] = (size + fileSize, count + 1);
                    }
                    else
                    {
                        fileTypes[extension] = (fileSize, 1);
                    }
                    
                    // Track large files (> 10MB)
                    if (fileSize > 10 * 1024 * 1024)
                    {
                        // The scan runs recursively on a single thread, and this lock covers only
                        // the large-file list.
                        lock (largestFiles)
                        {
                            largestFiles.Add(new LargeFile
                            {
                                Name = fileInfo.Name,
                                FullPath = file,
                                Size = fileSize,
                                Extension = extension,
                                ModifiedDate = fileInfo.LastWriteTime
                            });
                            
                            // Trim to the top 150 large files once more than 200 are held
                            if (largestFiles.Count > 200)
                            {
                                // Past 200 entries, the list is cut to its 150 largest files,
                                // which bounds memory. Any file dropped here is smaller than 150
                                // kept ones, so it could never reach the final top 100.
                                var top = largestFiles.OrderByDescending(f => f.Size).Take(150).ToList();
                                largestFiles.Clear();
                                largestFiles.AddRange(top);
                            }
                        }
                    }
                }
                catch
                {
                    // Skip inaccessible files
                }
            }
            
            // Scan subfolders
            foreach (var subFolder in Directory.EnumerateDirectories(path))
            {
                // Like the file loop, this throw ends the scan.
                ct.ThrowIfCancellationRequested();
                
                // A failure in a child folder is swallowed only while no cancellation is
                // requested; after that, the exception propagates up to AnalyzeAsync.
                try
                {
                    // Skip system folders
                    var dirName = Path.GetFileName(subFolder);
                    // Names starting with $ and System Volume Information are skipped entirely, so
                    // their contents count nowhere.
                    if (dirName.StartsWith("$") || dirName == "System Volume Information")
                        continue;
                    
                    var childNode = ScanFolder(
                        subFolder, 
                        rootPath,
                        fileTypes, 
                        largestFiles,
                        ref foldersScanned, 
                        ref filesScanned, 
                        ref totalSize,
                        progress, 
                        ct);
                    
                    node.Children.Add(childNode);
                    node.Size += childNode.Size;
                    node.FileCount += childNode.FileCount;
                    // FolderCount covers all descendants: a child that itself holds two subfolders
                    // adds 3 (itself plus two).
                    node.FolderCount += childNode.FolderCount + 1;
                    // Only child folders that returned are counted here, so the root folder itself
                    // never enters foldersScanned.
                    foldersScanned++;
                    
                    // Report progress every 100 folders
                    if (foldersScanned % 100 == 0)
                    {
                        // Fires whenever the running count hits a multiple of 100, such as 100 or
                        // 200; a tree with fewer folders reports no progress at all.
                        progress?.Report(new DiskAnalysisProgress
                        {
                            CurrentPath = subFolder,
                            FoldersScanned = foldersScanned,
                            FilesScanned = filesScanned,
                            SizeScanned = totalSize
                        });
                    }
                }
                catch when (!ct.IsCancellationRequested)
                {
                    // Skip inaccessible folders
                }
            }
            
            // Sort children by size descending
            node.Children = node.Children.OrderByDescending(c => c.Size).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            // Skip inaccessible folders
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged at debug level only, and the partly filled node is still returned to the
            // parent.
            Logger.Debug(ex, "Error scanning folder: {Path}", path);
        }
        
        return node;
    }
    
    private void CalculatePercentages(FolderNode node, long totalSize)
    {
        // Every percentage is taken against the whole scan's total, not the parent's size: a 50 MB
        // folder in a 200 MB scan gets 25 at any depth.
        node.Percentage = totalSize > 0 ? (double)node.Size / totalSize * 100 : 0;
        
        foreach (var child in node.Children)
        {
            child.Percentage = totalSize > 0 ? (double)child.Size / totalSize * 100 : 0;
            CalculatePercentages(child, totalSize);
        }
    }
    
    private (string Description, string Color) GetExtensionInfo(string extension)
    {
        // Unknown extensions, including "(no extension)", get the Other category and a fixed gray
        // color string.
        if (ExtensionInfo.TryGetValue(extension, out var info))
            return info;
        return ("Other", "#9E9E9E");
    }
}

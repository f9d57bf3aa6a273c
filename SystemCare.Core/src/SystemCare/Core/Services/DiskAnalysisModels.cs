/*
 * Result and running-progress records for a disk usage scan: totals, elapsed time, a folder tree,
 * file type groups and the largest files.
 */
namespace SystemCare.Core.Services;

// ==================== RESULT CLASSES ====================

public class DiskAnalysisResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long TotalSize { get; set; }
    public int TotalFiles { get; set; }
    public int TotalFolders { get; set; }
    public TimeSpan Duration { get; set; }
    public string RootPath { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty node rather than null, so the tree can be read before anything fills it.
    /// </summary>
    public FolderNode RootNode { get; set; } = new FolderNode();
    public List<FileTypeGroup> FileTypeGroups { get; set; } = new List<FileTypeGroup>();
    public List<LargeFile> LargestFiles { get; set; } = new List<LargeFile>();
}

public class DiskAnalysisProgress
{
    public int FoldersScanned { get; set; }
    public int FilesScanned { get; set; }
    public long SizeScanned { get; set; }
    public string CurrentPath { get; set; } = string.Empty;
}

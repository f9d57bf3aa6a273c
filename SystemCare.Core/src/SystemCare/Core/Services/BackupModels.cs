/*
 * Plain result records for backup and restore runs: each has a success flag and optional error
 * text, plus counts, and a backup also has an identifier, path and total size.
 */
namespace SystemCare.Core.Services;

// ==================== RESULT CLASSES ====================

public class BackupResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? BackupId { get; set; }
    public string? BackupPath { get; set; }
    public int ItemsBackedUp { get; set; }
    public long TotalSize { get; set; }
}

public class RestoreResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int ItemsRestored { get; set; }
    public int ItemsFailed { get; set; }
    public List<string> FailedItems { get; set; } = new List<string>();
}

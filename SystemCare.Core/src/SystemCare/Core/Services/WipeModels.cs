/*
 * Options and result records for a wipe run: method and drive path in, then bytes wiped, files
 * deleted and elapsed time out.
 */
namespace SystemCare.Core.Services;

// ==================== RESULT CLASSES ====================

public class WipeOptions
{
    public WipeMethod Method { get; set; }
    public string DrivePath { get; set; } = string.Empty;
}

public class WipeResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public long BytesWiped { get; set; }
    public int FilesDeleted { get; set; }
    public TimeSpan Duration { get; set; }
}

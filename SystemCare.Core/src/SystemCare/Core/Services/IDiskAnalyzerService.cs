namespace SystemCare.Core.Services;

/// <summary>
/// Interface for disk analyzer operations.
/// </summary>
public interface IDiskAnalyzerService
{
    /// <summary>
    /// The path is the root of the analysis, not limited to a drive letter.
    /// </summary>
    Task<DiskAnalysisResult> AnalyzeAsync(
        string path,
        IProgress<DiskAnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default);

    IEnumerable<DriveInfoModel> GetDrives();
}

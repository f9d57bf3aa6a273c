/*
 * Checks DiskAnalyzerService on a small folder tree: totals, per-folder sizes, groups by
 * extension, the large-file list and the drive list. A second test checks that cancelling from
 * inside a progress callback ends the analysis with a cancellation message.
 */
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Disk;

public class DiskAnalyzerTests
{
    /// <summary>
    /// 10 &lt;&lt; 20 is 10,485,760 bytes, exactly 10 MiB.
    /// </summary>
    private const long TenMb = 10 << 20;

    [Fact]
    public async Task Analyzing_a_tree_gives_its_sizes_types_and_largest_file()
    {
        var root = TestEnvironment.NewFolder("disk");
        TestFiles.Write(root, "a.txt", 1000);
        TestFiles.Write(root, "sub/b.txt", 3000);
        TestFiles.Write(root, "sub/big.iso", TenMb + 1);
        TestFiles.Write(root, "sub/deep/photo.jpg", 500);
        TestFiles.Write(root, "sub/deep/tenmb.bin", TenMb); // at the threshold, so not a large file
        var service = new DiskAnalyzerService();

        var result = await service.AnalyzeAsync(root);

        // 1000 + 3000 + 500 = 4500, plus two files of TenMb, plus the one extra byte of big.iso.
        // The root's own 1000-byte a.txt is what sub's size leaves out.
        var total = 4500 + 2 * TenMb + 1;
        Assert.True(result.Success);
        Assert.Equal((5, 2, total), (result.TotalFiles, result.TotalFolders, result.TotalSize));
        var sub = Assert.Single(result.RootNode.Children);
        Assert.Equal(("sub", total - 1000, 4, 1), (sub.Name, sub.Size, sub.FileCount, sub.FolderCount));
        // Groups come ordered by total size: .iso (TenMb + 1), .bin (TenMb), .txt (4000), .jpg
        // (500).
        Assert.Equal([".iso", ".bin", ".txt", ".jpg"], result.FileTypeGroups.Select(g => g.Extension));
        var text = result.FileTypeGroups.Single(g => g.Extension == ".txt");
        Assert.Equal(("Documents", 2, 4000L), (text.Description, text.FileCount, text.TotalSize));
        Assert.Equal("big.iso", Assert.Single(result.LargestFiles).Name);
        Assert.Contains(service.GetDrives(), d => d.RootPath == Path.GetPathRoot(root) && d.IsReady && d.TotalSize > 0);
    }

    [Fact]
    public async Task Cancelling_from_the_progress_report_ends_the_analysis_as_cancelled()
    {
        var root = TestEnvironment.NewFolder("disk-cancel");
        // 150 folders are enough to reach the first report at 100, whose callback cancels the
        // token.
        for (var i = 0; i < 150; i++)
            Directory.CreateDirectory(Path.Combine(root, $"d{i}")); // progress comes every 100 folders
        using var cts = new CancellationTokenSource();

        var result = await new DiskAnalyzerService().AnalyzeAsync(root, new SyncProgress<DiskAnalysisProgress>(_ => cts.Cancel()), cts.Token);

        Assert.False(result.Success);
        Assert.Equal("Analysis was cancelled", result.ErrorMessage);
    }
}

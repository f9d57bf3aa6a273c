using System.Diagnostics;
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Wiper;

public class DriveWiperTests
{
    private readonly DriveWiperService service = new();

    [Fact]
    public async Task Secure_delete_overwrites_and_removes_two_files()
    {
        var folder = TestEnvironment.NewFolder("wipe");
        var files = new[] { TestFiles.Write(folder, "a.doc", 3000, fill: 7), TestFiles.Write(folder, "b.doc", (1 << 20) + 5, fill: 7) };

        var result = await service.SecureDeleteFilesAsync(files, WipeMethod.DoD3Pass);

        Assert.True(result.Success);
        // 3000 + 1,048,581 = 1,051,581 bytes. Each file's size counts once, not once per pass of
        // the three-pass method.
        Assert.Equal((2, 3000L + (1 << 20) + 5), (result.FilesDeleted, result.BytesWiped));
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder)); // the renamed copies are gone too
    }

    [Fact]
    public async Task A_missing_file_is_a_failure_not_an_exception()
    {
        var folder = TestEnvironment.NewFolder("wipe-missing");
        var present = TestFiles.Write(folder, "present.txt", 100, fill: 7);

        // The missing file comes first, so the test also shows that its failure does not stop the
        // later file from being deleted.
        var result = await service.SecureDeleteFilesAsync([Path.Combine(folder, "missing.txt"), present], WipeMethod.Simple);

        Assert.False(result.Success);
        Assert.Equal(1, result.FilesDeleted);
        Assert.False(File.Exists(present));
    }

    // A filesystem of the test's own (a 2 MB tmpfs, mounted as root), so the fill never reaches this machine's disk.
    [Theory]
    [InlineData(WipeMethod.Simple, 1)]
    [InlineData(WipeMethod.DoD3Pass, 3)]
    [InlineData(WipeMethod.DoD7Pass, 7)]
    [InlineData(WipeMethod.Gutmann, 35)]
    public async Task Wiping_free_space_fills_a_small_filesystem_once_per_pass_of_the_method(WipeMethod method, int passes)
    {
        var mount = TestEnvironment.NewFolder("wipe-free");
        Run("mount", "-t", "tmpfs", "-o", "size=2m", "tmpfs", mount);
        try
        {
            // Read before the wipe. The same figure must be free again once the wipe has removed
            // its fill.
            var free = new DriveInfo(mount).AvailableFreeSpace;
            Assert.Equal(2L << 20, new DriveInfo(mount).TotalSize);
            var passesStarted = new List<int>();

            var result = await service.WipeFreeSpaceAsync(new WipeOptions { DrivePath = mount, Method = method },
                new SyncProgress<WipeProgress>(p => passesStarted.Add(p.CurrentPass)));

            Assert.True(result.Success);
            Assert.Equal(Enumerable.Range(1, passes), passesStarted);
            // Every pass fills all free space, so Gutmann on free bytes reports 35 × free.
            Assert.Equal(passes * free, result.BytesWiped);
            Assert.Empty(Directory.EnumerateFileSystemEntries(mount));
            Assert.Equal(free, new DriveInfo(mount).AvailableFreeSpace);
        }
        finally
        {
            Run("umount", mount);
        }
    }

    [Fact]
    public async Task Wiping_free_space_that_cannot_be_filled_for_want_of_a_file_entry_fails()
    {
        var mount = TestEnvironment.NewFolder("wipe-inodes");
        Run("mount", "-t", "tmpfs", "-o", "size=2m,nr_inodes=1", "tmpfs", mount); // the root folder takes the only entry
        try
        {
            // No entry is left for a fill file, so the wipe cannot write anything.
            var result = await service.WipeFreeSpaceAsync(new WipeOptions { DrivePath = mount, Method = WipeMethod.Simple });

            Assert.False(result.Success);
            Assert.Equal(0, result.BytesWiped);
        }
        finally
        {
            Run("umount", mount);
        }
    }

    [Fact]
    public async Task Wiping_free_space_stops_when_cancelled_from_its_progress_and_removes_its_fill_file()
    {
        var folder = TestEnvironment.NewFolder("wipe-cancel");
        // Cancelling on the first report lets the test stop the wipe after a known amount. That
        // amount is only reached on a drive with room for it.
        Assert.True(new DriveInfo(folder).AvailableFreeSpace > 1L << 30, "the first report comes after 100 MB");
        using var cts = new CancellationTokenSource();
        var written = 0L;

        var result = await service.WipeFreeSpaceAsync(new WipeOptions { DrivePath = folder, Method = WipeMethod.Simple },
            new SyncProgress<WipeProgress>(p => { if (p.BytesWritten > 0) { written = p.BytesWritten; cts.Cancel(); } }), cts.Token);

        Assert.False(result.Success);
        Assert.Equal("Wipe was cancelled", result.ErrorMessage);
        // 100 MB is 104,857,600 bytes, written before the first report arrives.
        Assert.Equal(100L << 20, written);
        // Even when cancelled, the wipe removes its fill file.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    private static void Run(string program, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardError = true })!;
        // Stderr is read to the end before waiting, so a full pipe cannot block the child. The
        // text then goes into the failure message.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program}: {error}");
    }
}

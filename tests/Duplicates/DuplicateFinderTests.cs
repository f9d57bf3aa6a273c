/*
 * Tests DuplicateFinderService's scan and delete on files written with chosen sizes and fill
 * values, so matching content, size or name is controlled. One test checks each match method on
 * the same tree. Another checks that a 12 MiB pair differing in one middle byte is not grouped.
 * Files under 1 KB are expected to be skipped entirely.
 */
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Duplicates;

public class DuplicateFinderTests
{
    [Fact]
    public async Task Duplicates_are_found_by_content_and_the_copies_deleted()
    {
        var root = TestEnvironment.NewFolder("dup");
        // photo.jpg and its copy share size and fill; other.jpg has the same size but a different
        // fill.
        var photo = TestFiles.Write(root, "photo.jpg", 2000, fill: 1);
        var copy = TestFiles.Write(root, "backup/photo (1).jpg", 2000, fill: 1);
        TestFiles.Write(root, "other.jpg", 2000, fill: 2);
        var service = new DuplicateFinderService();

        var scan = await service.ScanAsync(new DuplicateScanOptions { SearchPaths = { root } });

        Assert.True(scan.Success);
        // 3 files are scanned and 2 land in the group. The wasted space is one extra 2000-byte
        // copy.
        Assert.Equal((3, 2, 2000L), (scan.TotalFilesScanned, scan.DuplicateFilesFound, scan.WastedSpace));
        var group = Assert.Single(scan.DuplicateGroups);
        Assert.Equal(new[] { photo, copy }.Order(), group.Files.Select(f => f.FullPath).Order());

        // Only files the scan marked as selected are deleted; the one marked IsOriginal is
        // expected to stay.
        var clean = await service.DeleteDuplicatesAsync(group.Files.Where(f => f.IsSelected));

        Assert.True(clean.Success);
        Assert.Equal((1, 2000L), (clean.FilesDeleted, clean.SpaceRecovered));
        Assert.Equal(group.Files.Single(f => f.IsOriginal).FullPath, Assert.Single(new[] { photo, copy }, File.Exists));
    }

    [Theory]
    [InlineData(DuplicateMatchMethod.Hash, "one/x.dat two/y.dat")]
    [InlineData(DuplicateMatchMethod.SizeOnly, "one/x.dat two/x.dat two/y.dat")]
    [InlineData(DuplicateMatchMethod.SizeAndName, "one/x.dat two/x.dat")]
    public async Task Each_match_method_groups_its_own_files_and_leaves_out_files_under_the_minimum(DuplicateMatchMethod method, string expected)
    {
        var root = TestEnvironment.NewFolder("dup-method");
        // one/x.dat and two/y.dat share fill 1; two/x.dat shares only the name with one/x.dat. So
        // Hash groups x with y, SizeOnly groups all three 2048-byte files, and SizeAndName groups
        // the two x.dat files.
        TestFiles.Write(root, "one/x.dat", 2048, fill: 1);
        TestFiles.Write(root, "two/x.dat", 2048, fill: 2);
        TestFiles.Write(root, "two/y.dat", 2048, fill: 1);
        TestFiles.Write(root, "one/small.dat", 1023, fill: 3); // alike in every way, but under 1 KB
        TestFiles.Write(root, "two/small.dat", 1023, fill: 3);

        var scan = await new DuplicateFinderService().ScanAsync(new DuplicateScanOptions { SearchPaths = { root }, MatchMethod = method });

        // The two 1023-byte files are not even counted as scanned.
        Assert.Equal(3, scan.TotalFilesScanned);
        var group = Assert.Single(scan.DuplicateGroups);
        Assert.Equal(expected, string.Join(" ", group.Files.Select(f => Path.GetRelativePath(root, f.FullPath)).Order()));
    }

    [Fact]
    public async Task Large_files_that_differ_only_in_the_middle_are_not_duplicates()
    {
        var root = TestEnvironment.NewFolder("dup-large");
        // 12 << 20 is 12 MiB. Both files are written alike, then b gets one changed byte at the 6
        // MiB mark.
        TestFiles.Write(root, "a.bin", 12 << 20);
        var b = TestFiles.Write(root, "b.bin", 12 << 20);
        using (var stream = File.OpenWrite(b))
        {
            stream.Position = 6 << 20;
            stream.WriteByte(1);
        }

        var scan = await new DuplicateFinderService().ScanAsync(new DuplicateScanOptions { SearchPaths = { root } });

        Assert.True(scan.Success);
        // No group means the comparison reaches the middle of large files.
        Assert.Empty(scan.DuplicateGroups);
    }
}

/*
 * Tests file search and duplicate grouping over a fresh temporary folder, which Write fills after
 * creating any missing parent folders. Paths are compared relative to that root, built with
 * Path.Combine so the separators match the platform. Dispose deletes the folder.
 */
using WelviLin.Desktop.Core;

namespace WelviLin.Desktop.Core.Tests;

public sealed class DuplicateFinderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("duplicates-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string relative, string content)
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task SearchListsFilesOfTheMinimumSizeAndSkipsLinks()
    {
        var big = Write("sub/big.txt", "0123456789");
        Write("small.txt", "0123");
        Write("empty.txt", "");
        File.CreateSymbolicLink(Path.Combine(_folder, "link.txt"), big);

        // With MinimumBytes 2, the empty file is visited but not listed. The link is not counted
        // as visited; it is counted once in SkippedEntries. That gives 3 visited files and 1 skip.
        var report = await DuplicateFinder.SearchFilesAsync(_folder, new(MinimumBytes: 2), null, CancellationToken.None);

        // The 10-byte file comes before the 4-byte one, so the list runs largest first.
        Assert.Equal([(Path.Combine("sub", "big.txt"), 10L), ("small.txt", 4L)], report.Files.Select(f => (f.RelativePath, f.SizeBytes)));
        Assert.Equal((3, 1, false), (report.FilesVisited, report.SkippedEntries, report.IsPartial));
    }

    [Fact]
    public async Task CopiesFormOneGroupAndALookAlikeDoesNot()
    {
        Write("a/copy.txt", "same text");
        Write("b/copy.txt", "same text");
        Write("look-alike.txt", "other txt");

        // All three files hold 9 bytes, so all are hashed: 3 × 9 = 27 bytes. Only the two
        // identical texts group; the look-alike has the same length but different content.
        var report = await DuplicateFinder.FindDuplicatesAsync(_folder, new(), null, CancellationToken.None);

        var group = Assert.Single(report.Groups);
        Assert.Equal([Path.Combine("a", "copy.txt"), Path.Combine("b", "copy.txt")], group.Files.Select(f => f.RelativePath));
        Assert.Equal(9, group.RedundantBytes);
        Assert.Equal((3, 3, 27L, false), (report.FilesVisited, report.FilesHashed, report.BytesHashed, report.IsPartial));
    }

    [Fact]
    public async Task FileAndHashLimitsMarkTheReportPartial()
    {
        Write("one.txt", "same");
        Write("two.txt", "same");

        // MaxFiles 1 with two files gives one listed file and a partial report.
        var files = await DuplicateFinder.SearchFilesAsync(_folder, new(MaxFiles: 1), null, CancellationToken.None);
        // MaxBytesToHash 7 is less than the 8 bytes of the two 4-byte candidates. The test expects
        // no file hashed at all, not even the first one, and a partial report with no groups.
        var hashed = await DuplicateFinder.FindDuplicatesAsync(_folder, new(MaxBytesToHash: 7), null, CancellationToken.None);

        Assert.True(files.IsPartial);
        Assert.Single(files.Files);
        Assert.True(hashed.IsPartial);
        Assert.Empty(hashed.Groups);
        Assert.Equal(0, hashed.BytesHashed);
    }

    [Fact]
    public async Task AMissingRootIsRefused() =>
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => DuplicateFinder.SearchFilesAsync(Path.Combine(_folder, "missing"), new(), null, CancellationToken.None));

    [Fact]
    public async Task ReportsEvery200EntriesEvenWhenTheEntryIsALink()
    {
        // Every entry is a link back to the folder itself. The search still counts each one toward
        // its progress reports, and 200 entries are expected to yield two reports.
        for (var i = 0; i < 200; i++) File.CreateSymbolicLink(Path.Combine(_folder, $"link{i}"), _folder);
        var progress = new Recorder<FileScanProgress>();

        await DuplicateFinder.SearchFilesAsync(_folder, new(), progress, CancellationToken.None);

        Assert.Equal(2, progress.Reports.Count);
    }
}

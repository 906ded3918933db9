/*
 * Tests folder totals over a fresh temporary folder, which Dispose deletes. Write creates
 * zero-filled files of exact byte counts, so every expected total is plain arithmetic.
 */
using WelviLin.Desktop.Core;

namespace WelviLin.Desktop.Core.Tests;

public sealed class StorageAnalyzerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("storage-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private void Write(string relative, int bytes)
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public async Task TotalsEachSubfolderAndTheLooseFiles()
    {
        Write("big/a.bin", 300);
        Write("big/deeper/b.bin", 200);
        Write("small/c.bin", 100);
        Write("loose.txt", 50);

        // big totals 300 + 200 = 500 bytes in 2 files, since the file in big/deeper counts toward
        // big. The loose file gets its own entry. Here the entries run from most bytes to fewest.
        var result = await StorageAnalyzer.AnalyzeAsync(_folder, null, CancellationToken.None);

        Assert.False(result.Partial);
        Assert.Equal(
            [("big", 500L, 2), ("small", 100L, 1), ("Files directly in this folder", 50L, 1)],
            result.Entries.Select(e => (e.Name, e.Bytes, e.FileCount)));
    }

    [Fact]
    public async Task EntryCapMarksTheResultPartial()
    {
        for (var i = 0; i < 5; i++) Write($"f{i}.bin", 10);

        // The fourth argument caps the number of entries read at 3. With five files, only 3 are
        // counted and the result is marked partial.
        var result = await StorageAnalyzer.AnalyzeAsync(_folder, null, CancellationToken.None, 3);

        Assert.True(result.Partial);
        Assert.Equal(3, result.Entries.Single().FileCount);
    }

    [Fact]
    public async Task ReportsEvery200EntriesEvenWhenTheEntryIsALink()
    {
        // Each link points back at the folder itself. Links still count as entries, and 200 of
        // them are expected to yield two reports, each carrying 200.
        for (var i = 0; i < 200; i++) File.CreateSymbolicLink(Path.Combine(_folder, $"link{i}"), _folder);
        var progress = new Recorder<int>();

        await StorageAnalyzer.AnalyzeAsync(_folder, progress, CancellationToken.None);

        Assert.Equal([200, 200], progress.Reports);
    }
}

/// <summary>Keeps each report as it is made, unlike Progress, which posts it later.</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    /// <summary>
    /// Report adds each value at once, on the calling thread, so the list is complete as soon as
    /// the awaited call returns.
    /// </summary>
    public List<T> Reports { get; } = [];
    public void Report(T value) => Reports.Add(value);
}

/*
 * Tests the activity journal through stores that share the "store" subfolder of a fresh temporary
 * folder: entries are appended, read back, refused or exported, and the results are checked. Each
 * test instance gets its own folder, and Dispose deletes it with everything inside, so no journal
 * or report carries over to another test.
 */
using System.Text.Json;
using WelviLin.Desktop.Core;

namespace WelviLin.Desktop.Core.Tests;

public sealed class ActivityHistoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("activity-").FullName;
    private string Store => Path.Combine(_folder, "store");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task AppendThenReadListsNewestFirstWithTrimmedText()
    {
        var store = new ActivityHistoryStore("cleanup", Store);
        await store.AppendAsync("Scan", "Done", "  first  ", 1, 10);
        // The pause puts the two appends at different times, so the newest-first order checked
        // below cannot rest on two equal timestamps.
        await Task.Delay(20);
        await store.AppendAsync(" Recycle ", "Done", "second", 2, 20);

        var entries = await store.ReadAsync();

        // Both text fields are expected trimmed: the summary "  first  " reads back as "first" and
        // the operation " Recycle " as "Recycle".
        Assert.Equal(["second", "first"], entries.Select(e => e.Summary));
        Assert.Equal("Recycle", entries[0].Operation);
        Assert.All(entries, e => Assert.Equal("cleanup", e.ProductSlug));
    }

    [Fact]
    public async Task RefusesBadSlugEmptyTextAndAnotherProductsJournal()
    {
        Assert.Throws<ArgumentException>(() => new ActivityHistoryStore("Clean Up", Store));
        var store = new ActivityHistoryStore("cleanup", Store);
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendAsync("Scan", "Done", "   "));

        // The journal is first written by the product "other". An append by "cleanup" to that same
        // file must throw InvalidDataException, and the byte comparison proves the failed append
        // left the file unchanged.
        await new ActivityHistoryStore("other", Store).AppendAsync("Scan", "Done", "theirs");
        var journal = Path.Combine(Store, "activity-history.json");
        var before = await File.ReadAllBytesAsync(journal);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.AppendAsync("Scan", "Done", "mine"));
        Assert.Equal(before, await File.ReadAllBytesAsync(journal));
    }

    [Fact]
    public async Task ExportsNeutralisedCsvAndJsonButNotIntoItsOwnFolder()
    {
        var store = new ActivityHistoryStore("cleanup", Store);
        await store.AppendAsync("Scan", "Done", "=SUM(A1) \"quoted\"", 3, 30);

        var csv = Path.Combine(_folder, "report.csv");
        await store.ExportCsvAsync(csv);
        var lines = await File.ReadAllLinesAsync(csv);
        Assert.Equal(2, lines.Length);
        // The CSV holds a header line and one entry. Every field is quoted, counts included.
        // Embedded quotes are doubled, and the leading "=" gets an apostrophe so a spreadsheet
        // does not read the summary as a formula.
        Assert.Contains(",\"'=SUM(A1) \"\"quoted\"\"\",\"3\",\"30\"", lines[1]);

        var json = Path.Combine(_folder, "report.json");
        await store.ExportJsonAsync(json);
        using var report = JsonDocument.Parse(await File.ReadAllTextAsync(json));
        var entry = Assert.Single(report.RootElement.GetProperty("Entries").EnumerateArray());
        // The JSON export keeps the summary exactly as appended, with no apostrophe.
        Assert.Equal("=SUM(A1) \"quoted\"", entry.GetProperty("Summary").GetString());

        // A report path inside the store's own folder is refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => store.ExportCsvAsync(Path.Combine(Store, "report.csv")));
    }
}

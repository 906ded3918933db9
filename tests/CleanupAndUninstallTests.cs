/*
 * Tests the refusals of the cleanup engine and the uninstall inventory. Recorders stand in the
 * recycler's and launcher's places and only collect what they are given, so an empty recorder list
 * proves that no file was recycled and no command launched.
 */
using WelviLin.Desktop.Core;

namespace WelviLin.Desktop.Core.Tests;

public sealed class CleanupAndUninstallTests
{
    private sealed class RecordingRecycler : IFileRecycler
    {
        public List<string> Paths { get; } = [];
        public void Recycle(string path) => Paths.Add(path);
    }

    private sealed class RecordingLauncher : IUninstallLauncher
    {
        public List<LaunchCommand> Commands { get; } = [];
        public void Launch(LaunchCommand command) => Commands.Add(command);
    }

    [Fact]
    public async Task ScanRefusesAnAgeUnderADayAndAnUnknownCategory()
    {
        var engine = CleanupEngine.ForCurrentUser();
        // 23 hours is under the one-day minimum age, so the scan throws
        // ArgumentOutOfRangeException. 99 is no defined CleanupCategory, so it throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => engine.ScanAsync(new CleanupScanOptions { MinimumAge = TimeSpan.FromHours(23) }, null, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.ScanAsync(new CleanupScanOptions { Categories = [(CleanupCategory)99] }, null, CancellationToken.None));
    }

    [Fact]
    public async Task RecycleSkipsAFileTheLatestScanDidNotFind()
    {
        var folder = Directory.CreateTempSubdirectory("cleanup-").FullName;
        try
        {
            var file = Path.Combine(folder, "old.tmp");
            File.WriteAllBytes(file, new byte[64]);
            // The file is back-dated 30 days so that age alone would not exclude it.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-30));
            var engine = CleanupEngine.ForCurrentUser();
            // This scan becomes the latest scan, the one RecycleAsync checks each candidate
            // against.
            var scan = await engine.ScanAsync(null, CancellationToken.None);
            var recycler = new RecordingRecycler();

            // The candidate is built by hand with the file's real size and time, yet it is not in
            // the scan result.
            var result = await engine.RecycleAsync([new CleanupCandidate(file, folder, 64, File.GetLastWriteTimeUtc(file))], recycler, null, CancellationToken.None);

            Assert.Empty(scan.Files);
            // The candidate counts as processed with none remaining, but nothing is recycled and
            // no bytes are freed. The single skip message names the path, and the file stays on
            // disk.
            Assert.Equal((0, 0L, 1, 0), (result.Recycled, result.Bytes, result.Processed, result.Remaining));
            Assert.Contains(file, Assert.Single(result.Skipped));
            Assert.Empty(recycler.Paths);
            Assert.True(File.Exists(file));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void TryCreateListsSystemComponentsAndUpdatesAsNotUninstallable()
    {
        // TryCreate accepts system components and updates but marks them not uninstallable. A name
        // of spaces alone makes it return false, and " Update " is trimmed to "Update".
        Assert.True(InstalledApps.TryCreate(new("a", "Component", "", "1", "", true, SystemComponent: true), out var component));
        Assert.True(InstalledApps.TryCreate(new("b", " Update ", "", "1", "", true, IsUpdate: true), out var update));
        Assert.False(InstalledApps.TryCreate(new("c", "  ", "", "1", "", true), out _));

        Assert.False(component.CanUninstall);
        Assert.Contains("system component", component.UnavailableReason);
        Assert.False(update.CanUninstall);
        Assert.Contains("update or child component", update.UnavailableReason);
        Assert.Equal("Update", update.Name);
    }

    [Fact]
    public void StartRefusesAnAppThatCannotBeUninstalled()
    {
        var launcher = new RecordingLauncher();
        // Only UnavailableReason is set; CanUninstall keeps its default, false. Start must throw
        // IOException carrying that reason as its message, and the launcher must receive no
        // command.
        var app = new InstalledApp("a", "App", "", "1", @"""C:\Program Files\App\uninstall.exe""", true) { UnavailableReason = "Not here." };

        var error = Assert.Throws<IOException>(() => InstalledApps.Start(app, launcher));

        Assert.Equal("Not here.", error.Message);
        Assert.Empty(launcher.Commands);
    }
}

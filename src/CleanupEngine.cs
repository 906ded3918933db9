/*
 * Defines the options, progress and result records for scanning and recycling cleanup files, plus
 * the recycling half of CleanupEngine. Recycle walks the caller's selected candidates, looks each
 * one up in the engine's last-scan record by path and root, and passes matches to RecycleChecked.
 * RecycleChecked re-checks the file on disk and calls the recycler only if every check passes.
 * Recycled entries leave the last-scan record, so a path is recycled at most once per scan.
 */
namespace WelviLin.Desktop.Core;

public enum CleanupCategory { UserTemp, ChromeCache, EdgeCache, BraveCache, FirefoxCache }

public sealed record CleanupScanOptions
{
    /// <summary>
    /// Unless set, a scan covers user temp files only.
    /// </summary>
    public IReadOnlyCollection<CleanupCategory> Categories { get; init; } = [CleanupCategory.UserTemp];
    public TimeSpan MinimumAge { get; init; } = CleanupEngine.MinimumAge;
    /// <summary>
    /// Caps how many entries a scan collects.
    /// </summary>
    public int MaximumEntries { get; init; } = 200000;
}

public sealed record CleanupCandidate(
    string Path,
    string Root,
    long Bytes,
    DateTime ModifiedUtc)
{
    public CleanupCategory Category { get; init; }
    public string SourceName { get; init; } = "User temporary files";
}

public sealed record ScanProgress(
    int FilesVisited,
    long EligibleBytes)
{
    public string CurrentSource { get; init; } = "";
    public string CurrentPath { get; init; } = "";
    public int EligibleFiles { get; init; }
}

public sealed record CleanupScan(
    IReadOnlyList<CleanupCandidate> Files,
    int Skipped,
    IReadOnlyList<string> Notes)
{
    public int Visited { get; init; }
    public bool Partial { get; init; }
    public bool Cancelled { get; init; }
    public int SkippedLocked { get; init; }
    public int SkippedRecent { get; init; }
    public int SkippedSources { get; init; }
    public TimeSpan Duration { get; init; }
}

public sealed record CleanupResult(
    int Recycled,
    long Bytes,
    IReadOnlyList<string> Skipped)
{
    public int Processed { get; init; }
    public bool Cancelled { get; init; }
    public int Remaining { get; init; }
    public IReadOnlyList<string> RecycledPaths { get; init; } = Array.Empty<string>();
}

public sealed partial class CleanupEngine
{
    /// <summary>
    /// Recycles only files that the latest scan found, each checked again against what the scan
    /// recorded just before it goes; a file that fails a check is left alone.
    /// </summary>
    private CleanupResult Recycle(CleanupCandidate[] items, IFileRecycler recycler, IProgress<int>? progress, CancellationToken token)
    {
        var skipped = new List<string>(); var recycled = new List<string>(); long bytes = 0; var processed = 0;
        foreach (var selected in items)
        {
            // Cancellation is checked only between files, so a file already being recycled
            // finishes first.
            if (token.IsCancellationRequested) break;
            // The checks use what the scan recorded, not what the caller passed.
            var known = _lastScan.TryGetValue(selected.Path, out var found) && string.Equals(found.Root, selected.Root, StringComparison.OrdinalIgnoreCase);
            var reason = known ? RecycleChecked(found!, recycler) : "Not found by the latest scan.";
            // Removing the path means a second call with the same candidate reports "Not found by
            // the latest scan."
            if (reason is null) { _lastScan.Remove(found!.Path); recycled.Add(found.Path); bytes += found.Bytes; }
            else skipped.Add($"{selected.Path}: {reason}");
            processed++;
            progress?.Report(processed);
        }
        // The loop ends early only through the cancellation break; with 5 items cancelled after 3,
        // Processed is 3, Remaining 2 and Cancelled true.
        if (processed < items.Length) skipped.Add("Operation cancelled. Files not yet reached were left in place.");
        return new(recycled.Count, bytes, skipped) { Processed = processed, Cancelled = processed < items.Length, Remaining = items.Length - processed, RecycledPaths = recycled };
    }

    /// <summary>Returns null once the file is recycled, else why it was skipped.</summary>
    private string? RecycleChecked(CleanupCandidate found, IFileRecycler recycler)
    {
        // The candidate's root selects the source whose browser process is checked further down.
        var source = _sources.First(s => string.Equals(s.Path, found.Root, StringComparison.OrdinalIgnoreCase));
        try
        {
            var info = new FileInfo(found.Path);
            if (!info.Exists) return "No longer exists.";
            // Size or write time differing from the scan means the file was touched since, so it
            // is skipped.
            if (info.Length != found.Bytes || info.LastWriteTimeUtc != found.ModifiedUtc) return "Changed since the scan.";
            // Re-applies the minimum age from the latest scan to the current write time.
            if (info.LastWriteTimeUtc >= DateTime.UtcNow - _lastMinimumAge) return "Modified too recently.";
            // Any one of these three attributes is enough to skip the file.
            if ((info.Attributes & (FileAttributes.ReadOnly | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) return "Read-only, system or linked.";
            if (!SafePath(found.Path, found.Root)) return "Outside its cleanup folder, excluded or linked.";
            if (BrowserIsRunning(source)) return $"Close {source.BrowserProcessName} first.";
            // Exclusive access is tested last, just before recycling.
            if (!CanReadExclusively(found.Path)) return "In use or unavailable for exclusive access.";
            recycler.Recycle(found.Path);
            return null;
        }
        catch (Exception ex) when (IsFileAccessError(ex)) { return "Could not be recycled: " + ex.Message; }
    }
}

namespace WelviLin.Desktop.Core;

public sealed record CleanupScanOptions
{
    /// <summary>
    /// Defaults to user temp files only, so a scan covers nothing else unless the caller lists more
    /// categories.
    /// </summary>
    public IReadOnlyCollection<CleanupCategory> Categories { get; init; } = [CleanupCategory.UserTemp];
    /// <summary>
    /// Files modified within this span are left alone; the default keeps anything touched in the
    /// last seven days.
    /// </summary>
    public TimeSpan MinimumAge { get; init; } = TimeSpan.FromDays(7);
    /// <summary>
    /// Upper bound on entries gathered in one scan.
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
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> RecycledPaths { get; init; } = Array.Empty<string>();
}

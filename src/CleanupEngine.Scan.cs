/*
 * Finds old files under a fixed set of local source folders and passes a chosen subset to Recycle.
 * Construction normalizes the sources, drops drive roots and paths without a drive letter, and
 * removes duplicates; ForCurrentUser builds the list from the user temp folder and whichever
 * browser cache folders exist. ScanAsync and RecycleAsync share one semaphore, so only one of them
 * runs at a time. A scan resets and refills _lastScan and _lastMinimumAge, walking each source
 * depth-first and keeping only old, unlinked, unexcluded, writable, non-system files it can open
 * exclusively, until an entry limit is reached.
 */
using System.Diagnostics;

namespace WelviLin.Desktop.Core;
public sealed partial class CleanupEngine {
    /// <summary>
    /// Default age threshold, also the starting value of _lastMinimumAge before any scan has run.
    /// </summary>
    public static readonly TimeSpan MinimumAge = TimeSpan.FromDays(7);
    private readonly CleanupSource[] _sources;
    private readonly string[] _roots;
    private readonly string[] _excluded;
    private readonly Func<string, bool> _isProcessRunning;
    /// <summary>
    /// A count of one makes scanning and recycling mutually exclusive across all callers of this
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Keyed by full path ignoring case, so a file reached twice in one scan is listed only once.
    /// </summary>
    private readonly Dictionary<string, CleanupCandidate> _lastScan = new(StringComparer.OrdinalIgnoreCase);
    private TimeSpan _lastMinimumAge = MinimumAge;
    public IReadOnlyList<string> Roots => Array.AsReadOnly(_roots);
    public IReadOnlyList<CleanupSource> Sources => Array.AsReadOnly(_sources);
    public CleanupEngine(IEnumerable<string> roots, IEnumerable<string>? excludedDirectories = null) : this(roots.Select(p => new CleanupSource(p, CleanupCategory.UserTemp, "User temporary files")), excludedDirectories) { }
    public CleanupEngine(IEnumerable<CleanupSource> sources, IEnumerable<string>? excludedDirectories = null, Func<string, bool>? isProcessRunning = null) {
        // Normalizing first makes "C:\Temp\" and "C:\Temp" collapse to one entry; IsLocalNonRoot
        // then drops drive roots such as "C:\" (normalized to "C:") and anything not in
        // drive-letter form; DistinctBy keeps the first source given for a path.
        _sources = sources.Select(s => s with { Path = Normalize(s.Path) }).Where(s => IsLocalNonRoot(s.Path)).DistinctBy(s => s.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        _roots = _sources.Select(s => s.Path).ToArray();
        // Excluded directories are normalized the same way as sources so string comparisons in
        // IsExcluded line up, but they are not filtered.
        _excluded = (excludedDirectories ?? Array.Empty<string>()).Select(Normalize).ToArray();
        // When no check is supplied, the Process-based lookup below is used.
        _isProcessRunning = isProcessRunning ?? IsProcessRunning;
    }
    public static CleanupEngine ForCurrentUser() {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var sources = new List<CleanupSource> { new(Path.Combine(local, "Temp"), CleanupCategory.UserTemp, "User temporary files") };
        void AddChromium(string relative, CleanupCategory category, string browser, string process) {
            foreach (var profile in ChildDirectories(Path.Combine(local, relative.Replace('/', Path.DirectorySeparatorChar)))) {
                var name = Path.GetFileName(profile);
                // Only "Default" and "Profile ..." folders are treated as browser profiles; other
                // children of User Data are ignored.
                if (name != "Default" && !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) continue;
                // Labels read like "Chrome Code Cache · Default".
                foreach (var cache in new[] { "Cache", "Code Cache", "GPUCache" }) AddCache(Path.Combine(profile, cache), category, $"{browser} {cache} · {name}", process);
            }
        }
        void AddCache(string path, CleanupCategory category, string label, string process) {
            // A cache folder is added only if it exists now and no folder on its path is a reparse
            // point; the scan checks both again later.
            if (Directory.Exists(path) && HasNoReparseAncestors(path)) sources.Add(new(path, category, label, process));
        }
        AddChromium("Google/Chrome/User Data", CleanupCategory.ChromeCache, "Chrome", "chrome");
        AddChromium("Microsoft/Edge/User Data", CleanupCategory.EdgeCache, "Edge", "msedge");
        AddChromium("BraveSoftware/Brave-Browser/User Data", CleanupCategory.BraveCache, "Brave", "brave");
        // Unlike the Chromium browsers, every Firefox profile folder is taken, with no name
        // filter.
        foreach (var profile in ChildDirectories(Path.Combine(local, "Mozilla", "Firefox", "Profiles"))) AddCache(Path.Combine(profile, "cache2"), CleanupCategory.FirefoxCache, "Firefox cache · " + Path.GetFileName(profile), "firefox");
        // The application's own folder is excluded so a scan never offers its files.
        return new(sources, new[] { AppContext.BaseDirectory });
    }
    public Task<CleanupScan> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken token) => ScanAsync(new(), progress, token);
    public async Task<CleanupScan> ScanAsync(CleanupScanOptions options, IProgress<ScanProgress>? progress, CancellationToken token) {
        ArgumentNullException.ThrowIfNull(options);
        // Accepted range is 24 hours to 36,500 days.
        if (options.MinimumAge < TimeSpan.FromHours(24) || options.MinimumAge > TimeSpan.FromDays(36_500)) throw new ArgumentOutOfRangeException(nameof(options), "Choose an age from 24 hours to 100 years.");
        if (options.MaximumEntries is < 1 or > 1_000_000 || options.Categories is null || options.Categories.Any(c => !Enum.IsDefined(c))) throw new ArgumentException("Choose valid cleanup categories and an entry limit from 1 to 1,000,000.", nameof(options));
        var categories = options.Categories.ToHashSet();
        // Unlike RecycleAsync, cancellation while waiting for the lock surfaces as an exception
        // here.
        await _operation.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run(() => Scan(options, categories, progress, token), token).ConfigureAwait(false); }
        finally { _operation.Release(); }
    }
    private CleanupScan Scan(CleanupScanOptions options, HashSet<CleanupCategory> categories, IProgress<ScanProgress>? progress, CancellationToken token) {
        // Clearing first means _lastScan only ever holds candidates from the latest scan, even one
        // that is cancelled or cut short.
        _lastScan.Clear();
        _lastMinimumAge = options.MinimumAge;
        var clock = Stopwatch.StartNew();
        var files = new List<CleanupCandidate>();
        var notes = new List<string>();
        int skipped = 0, visited = 0, fileCount = 0, locked = 0, recent = 0, sourceSkips = 0; long total = 0;
        bool partial = false, hasAccessError = false; string currentSource = "", currentPath = "";
        var reportAt = TimeSpan.Zero;
        // Notes are capped at 100 so a folder tree full of read errors cannot grow the list
        // without bound.
        void Note(string text) { if (notes.Count < 100) notes.Add(text); }
        void Report(bool force = false) {
            // Reports are throttled: they go out when forced, when 150 ms have passed since the
            // last report, or on every 100th visited entry.
            if (!force && clock.Elapsed < reportAt && visited % 100 != 0) return;
            progress?.Report(new ScanProgress(fileCount, total) { CurrentSource = currentSource, CurrentPath = currentPath, EligibleFiles = files.Count });
            reportAt = clock.Elapsed + TimeSpan.FromMilliseconds(150);
        }
        // The cutoff is fixed once per scan; with a 7-day age, anything written within the last 7
        // days counts as recent.
        var cutoff = DateTime.UtcNow - options.MinimumAge;
        // Sources are scanned in constructor order; those whose category was not requested are
        // never touched.
        foreach (var source in _sources.Where(s => categories.Contains(s.Category))) {
            if (token.IsCancellationRequested || partial) break;
            currentSource = source.DisplayName; currentPath = source.Path; Report(true);
            // Each of these three early exits counts as a source skip, which later marks the whole
            // scan Partial.
            if (!Directory.Exists(source.Path)) { sourceSkips++; Note("Folder not present: " + source.DisplayName + "."); continue; }
            if (!SafePath(source.Path, source.Path)) { sourceSkips++; Note("Skipped linked or excluded folder: " + source.DisplayName + "."); continue; }
            if (BrowserIsRunning(source)) { sourceSkips++; Note($"Close {source.BrowserProcessName} before scanning {source.DisplayName}."); continue; }
            // An explicit stack walks the tree depth-first without recursion, so deep trees cannot
            // overflow the call stack.
            var stack = new Stack<string>();
            stack.Push(source.Path);
            while (stack.TryPop(out var dir)) {
                if (token.IsCancellationRequested || partial) break;
                // Directories are checked again when popped, since they can change between being
                // pushed and being read.
                if (!SafePath(dir, source.Path)) { skipped++; continue; }
                try {
                    foreach (var path in Directory.EnumerateFileSystemEntries(dir)) {
                        if (token.IsCancellationRequested) break;
                        // The limit is tested before counting, so Visited never exceeds
                        // MaximumEntries; setting partial also stops the outer loops.
                        if (visited >= options.MaximumEntries) { partial = true; break; }
                        visited++; currentPath = path;
                        try {
                            var attrs = File.GetAttributes(path);
                            // Reparse points and excluded entries are neither followed nor
                            // offered, which keeps the walk inside the real source tree.
                            if ((attrs & FileAttributes.ReparsePoint) != 0 || IsExcluded(path)) { skipped++; continue; }
                            if ((attrs & FileAttributes.Directory) != 0) { stack.Push(path); continue; }
                            // fileCount includes files rejected below, so it is the number of
                            // files seen, not the number eligible.
                            fileCount++; var info = new FileInfo(path);
                            // Recent files are counted both in recent and in the general skipped
                            // total.
                            if (info.LastWriteTimeUtc >= cutoff) { recent++; skipped++; continue; }
                            if ((attrs & (FileAttributes.ReadOnly | FileAttributes.System)) != 0) { skipped++; continue; }
                            if (!SafePath(path, source.Path)) { skipped++; continue; }
                            // Opening with no sharing fails while any other handle is open, so
                            // files still in use are left alone.
                            if (!CanReadExclusively(path)) { locked++; skipped++; continue; }
                            // Metadata is re-read after the exclusive open so a file removed or
                            // rewritten in the meantime is dropped.
                            info.Refresh(); if (!info.Exists || info.LastWriteTimeUtc >= cutoff) { skipped++; continue; }
                            var item = new CleanupCandidate(info.FullName, source.Path, info.Length, info.LastWriteTimeUtc) { Category = source.Category, SourceName = source.DisplayName };
                            if (_lastScan.TryAdd(info.FullName, item)) { files.Add(item); total += item.Bytes; }
                        } catch (Exception ex) when (IsFileAccessError(ex)) { skipped++; hasAccessError = true; }
                        finally { Report(); }
                    }
                } catch (Exception ex) when (IsFileAccessError(ex)) { skipped++; hasAccessError = true; Note("Could not read a folder in " + source.DisplayName + "."); }
            }
        }
        if (partial) Note($"Scan reached the {options.MaximumEntries:N0}-entry limit. Results are partial.");
        if (token.IsCancellationRequested) Note("Scan cancelled. Only files already scanned are shown; no files were changed.");
        if (locked > 0) Note($"Skipped {locked:N0} files in use or unavailable for exclusive access.");
        Report(true);
        // Largest files come first; equal sizes are ordered by path, ignoring case, so results are
        // stable.
        var ordered = files.OrderByDescending(x => x.Bytes).ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Partial is set not only by the entry limit but also by cancellation, any skipped source
        // or any access error.
        return new(ordered, skipped, notes) { Visited = visited, Partial = partial || token.IsCancellationRequested || sourceSkips > 0 || hasAccessError, Cancelled = token.IsCancellationRequested, SkippedLocked = locked, SkippedRecent = recent, SkippedSources = sourceSkips, Duration = clock.Elapsed };
    }
    public async Task<CleanupResult> RecycleAsync(IEnumerable<CleanupCandidate> selected, IFileRecycler recycler, IProgress<int>? progress, CancellationToken token) {
        ArgumentNullException.ThrowIfNull(selected); ArgumentNullException.ThrowIfNull(recycler);
        // Duplicates are removed before taking the lock, so Remaining on cancellation counts
        // distinct paths.
        var items = selected.DistinctBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Cancellation while waiting for the lock returns a result instead of throwing, and
        // reports every item as remaining.
        try { await _operation.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return new(0, 0, ["Operation cancelled. No files were changed."]) { Cancelled = true, Remaining = items.Length }; }
        // Task.Run gets no token, so once the lock is held the work always starts and cancellation
        // is left to Recycle.
        try { return await Task.Run(() => Recycle(items, recycler, progress, token)).ConfigureAwait(false); }
        finally { _operation.Release(); }
    }
    /// <summary>
    /// Appending the separator means "C:\Temp2" is not inside "C:\Temp", and a path equal to the
    /// root is not inside it either.
    /// </summary>
    public static bool IsInside(string path, string root) { var full = Path.GetFullPath(path); return full.StartsWith(Normalize(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    private static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');
    /// <summary>
    /// Requires drive-letter form longer than three characters: "C:\a" passes, while "C:" and paths
    /// without a drive letter fail.
    /// </summary>
    private static bool IsLocalNonRoot(string path) => path.Length > 3 && char.IsLetter(path[0]) && path[1] == ':' && !string.Equals(path, Path.GetPathRoot(path)?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any entry whose name contains "WelviLin" is excluded, wherever it is.
    /// </summary>
    private bool IsExcluded(string path) => Path.GetFileName(path).Contains("WelviLin", StringComparison.OrdinalIgnoreCase) || _excluded.Any(x => string.Equals(Normalize(path), x, StringComparison.OrdinalIgnoreCase) || IsInside(path, x));
    /// <summary>
    /// A path passes only if it is not excluded, equals or lies under the root, has no
    /// reparse-point ancestor, and has no excluded ancestor within the root.
    /// </summary>
    private bool SafePath(string path, string root) {
        if (IsExcluded(path)) return false;
        if (!string.Equals(Normalize(path), Normalize(root), StringComparison.OrdinalIgnoreCase) && !IsInside(path, root)) return false;
        if (!HasNoReparseAncestors(path)) return false;
        // Ancestors are walked upward from the path and stop once they leave the root, so
        // exclusions above the root do not count.
        return !Ancestors(path).TakeWhile(p => string.Equals(Normalize(p), Normalize(root), StringComparison.OrdinalIgnoreCase) || IsInside(p, root)).Any(IsExcluded);
    }
    private bool BrowserIsRunning(CleanupSource source) => source.BrowserProcessName is not null && _isProcessRunning(source.BrowserProcessName);
    /// <summary>
    /// Any failure to query processes is treated as running, which makes the scan skip that
    /// browser's caches.
    /// </summary>
    private static bool IsProcessRunning(string processName) {
        try {
            var processes = Process.GetProcessesByName(processName);
            try { return processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException) { return true; }
    }
    /// <summary>
    /// True only if the file can be opened for reading with no sharing; access failures give false.
    /// </summary>
    private static bool CanReadExclusively(string path) { try { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); return true; } catch (Exception ex) when (IsFileAccessError(ex)) { return false; } }
    /// <summary>
    /// Yields the full path itself, then each parent up to and including the drive root.
    /// </summary>
    private static IEnumerable<string> Ancestors(string path) { string? current = Path.GetFullPath(path); while (current is not null) { yield return current; current = Path.GetDirectoryName(current); } }
    /// <summary>
    /// A failure to read the attributes of any ancestor counts as unsafe and yields false.
    /// </summary>
    private static bool HasNoReparseAncestors(string path) { try { return Ancestors(path).All(p => (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0); } catch (Exception ex) when (IsFileAccessError(ex)) { return false; } }
    /// <summary>
    /// Returns an empty list when the folder is missing, linked or unreadable; linked children are
    /// dropped.
    /// </summary>
    private static IEnumerable<string> ChildDirectories(string path) { try { return HasNoReparseAncestors(path) ? Directory.GetDirectories(path).Where(HasNoReparseAncestors).ToArray() : Array.Empty<string>(); } catch (Exception ex) when (IsFileAccessError(ex)) { return Array.Empty<string>(); } }
    /// <summary>
    /// These are the only exception types the scan absorbs; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool IsFileAccessError(Exception ex) => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException;
}

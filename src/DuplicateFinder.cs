/*
 * Walks a local folder tree depth-first and collects its regular files, skipping links and entries
 * it cannot read, and stopping at the entry or file limits or on cancellation. The duplicate
 * search reuses that walk, hashes with SHA-256 only the files whose size another file shares, and
 * stays within a byte budget. It then groups files by size and hash and sorts the groups by the
 * space their extra copies use. Both searches run on the thread pool and return partial reports
 * with notes rather than throwing when cancelled.
 */
using System.Security.Cryptography;

namespace WelviLin.Desktop.Core;

public sealed record FileSearchReport(
    string RootPath,
    IReadOnlyList<FileEntry> Files,
    int FilesVisited,
    int SkippedEntries,
    bool IsPartial,
    bool IsCancelled,
    IReadOnlyList<string> Notes);

public sealed record DuplicateGroup(string Sha256, long FileSizeBytes, IReadOnlyList<FileEntry> Files)
{
    /// <summary>
    /// Space freed by keeping one copy, found as size × (count − 1); three 10-byte files give 20,
    /// and a single file gives 0. When the product would overflow, long.MaxValue is returned
    /// instead.
    /// </summary>
    public long RedundantBytes => FileSizeBytes <= long.MaxValue / Math.Max(1, Files.Count - 1)
        ? FileSizeBytes * Math.Max(0, Files.Count - 1)
        : long.MaxValue;
}

public sealed record DuplicateSearchReport(
    string RootPath,
    IReadOnlyList<DuplicateGroup> Groups,
    int FilesVisited,
    int FilesHashed,
    long BytesHashed,
    int SkippedEntries,
    bool IsPartial,
    bool IsCancelled,
    IReadOnlyList<string> Notes);

/// <summary>
/// The 1-byte MinimumBytes default leaves empty files out of the walk, so they never form a group.
/// </summary>
public sealed record DuplicateScanOptions(
    int MaxEntries = 100000,
    int MaxFiles = 50000,
    long MaxBytesToHash = 4L * 1024 * 1024 * 1024,
    int MaxGroups = 200,
    long MinimumBytes = 1);

/// <summary>
/// Lists the files of a local folder and finds the ones with equal content. The walk follows
/// <see cref="StorageAnalyzer"/>'s rules: links are skipped, never followed.
/// </summary>
public static class DuplicateFinder
{
    private const string CancelledNote = "Search cancelled. Only what was found before is shown.";

    public static Task<FileSearchReport> SearchFilesAsync(string root, DuplicateScanOptions options, IProgress<FileScanProgress>? progress, CancellationToken token)
        => Task.Run(() => Walk(root, options, progress, token));

    public static Task<DuplicateSearchReport> FindDuplicatesAsync(string root, DuplicateScanOptions options, IProgress<FileScanProgress>? progress, CancellationToken token)
        => Task.Run(() =>
        {
            var search = Walk(root, options, progress, token);
            // The skipped count starts from the walk's count and grows with files that fail to
            // open while hashing.
            var notes = search.Notes.ToList(); var skipped = search.SkippedEntries; var hashed = 0; long bytes = 0; var overBudget = false;
            var hashes = new List<(FileEntry File, string Hash)>();
            // Only files that share their size with another can have a copy.
            foreach (var size in search.Files.GroupBy(f => f.SizeBytes).Where(g => g.Count() > 1))
            {
                if (token.IsCancellationRequested) break;
                // A size is hashed only when all its files fit in what is left of the budget.
                if (bytes + size.Key * size.Count() > options.MaxBytesToHash) { overBudget = true; continue; }
                foreach (var file in size)
                {
                    if (token.IsCancellationRequested) break;
                    try
                    {
                        using var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
                        // Each file is read in full to get its digest as lowercase hex.
                        hashes.Add((file, Convert.ToHexStringLower(SHA256.HashData(stream))));
                        hashed++; bytes += file.SizeBytes;
                    }
                    catch (Exception ex) when (StorageAnalyzer.IsAccessError(ex)) { skipped++; }
                    // Progress is reported after every file, including files that failed to open.
                    progress?.Report(new(search.FilesVisited, hashed, bytes, "Hashing"));
                }
            }
            if (overBudget) notes.Add($"Some files were left unhashed to stay within the {options.MaxBytesToHash:N0}-byte limit. Some duplicates may be missing.");
            // Files are grouped by size and hash together, so a group needs both to match.
            var groups = hashes.GroupBy(h => (h.File.SizeBytes, h.Hash)).Where(g => g.Count() > 1)
                .Select(g => new DuplicateGroup(g.Key.Hash, g.Key.SizeBytes, g.Select(h => h.File).OrderBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase).ToArray()))
                .OrderByDescending(g => g.RedundantBytes).ThenBy(g => g.Sha256, StringComparer.Ordinal).ToArray();
            if (groups.Length > options.MaxGroups) notes.Add($"Only the {options.MaxGroups:N0} largest duplicate groups are listed.");
            var cancelled = token.IsCancellationRequested;
            if (cancelled && !search.IsCancelled) notes.Add(CancelledNote);
            // Groups are cut to MaxGroups only after sorting, so the groups with the most
            // redundant bytes are kept.
            return new DuplicateSearchReport(search.RootPath, groups.Take(options.MaxGroups).ToArray(), search.FilesVisited, hashed, bytes, skipped,
                search.IsPartial || overBudget || groups.Length > options.MaxGroups || cancelled, cancelled, notes);
        });

    /// <summary>
    /// The one walk behind both searches. Cancellation returns what was found instead of throwing.
    /// </summary>
    private static FileSearchReport Walk(string root, DuplicateScanOptions options, IProgress<FileScanProgress>? progress, CancellationToken token)
    {
        // The walk, the relative paths and the report all use the folder path that CheckFolder
        // returns, not the caller's string.
        root = StorageAnalyzer.CheckFolder(root);
        var files = new List<FileEntry>(); var notes = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        int seen = 0, visited = 0, skipped = 0; var capped = false;
        // The stack makes the walk depth-first, and capped ends it once a limit is hit inside a
        // folder.
        while (!capped && !token.IsCancellationRequested && pending.TryPop(out var folder))
        {
            try
            {
                // Rechecked when popped, since a link may have appeared in its path after it was
                // queued.
                if (!StorageAnalyzer.HasNoLinkedAncestors(folder)) { skipped++; continue; }
                foreach (var item in Directory.EnumerateFileSystemEntries(folder))
                {
                    if (token.IsCancellationRequested) break;
                    // Every entry counts toward MaxEntries, including folders, links and entries
                    // that fail. The check runs before counting, so at most MaxEntries entries are
                    // examined.
                    if (seen >= options.MaxEntries) { capped = true; notes.Add($"The search reached the {options.MaxEntries:N0}-entry limit. Results are partial."); break; }
                    seen++;
                    try
                    {
                        var attrs = File.GetAttributes(item);
                        // Links are skipped and their targets are never entered, whether they
                        // point to a file or a folder.
                        if ((attrs & FileAttributes.ReparsePoint) != 0 || !StorageAnalyzer.HasNoLinkedAncestors(item)) { skipped++; continue; }
                        if ((attrs & FileAttributes.Directory) != 0) { pending.Push(item); continue; }
                        // The visited count includes files that are then left out for being
                        // smaller than MinimumBytes.
                        visited++;
                        var info = new FileInfo(item);
                        if (info.Length < options.MinimumBytes) continue;
                        // The break only leaves this folder's loop, and the capped flag then stops
                        // the outer loop.
                        if (files.Count >= options.MaxFiles) { capped = true; notes.Add($"The search reached the {options.MaxFiles:N0}-file limit. Results are partial."); break; }
                        files.Add(new(info.FullName, Path.GetRelativePath(root, info.FullName), info.Length, info.LastWriteTimeUtc));
                    }
                    catch (Exception ex) when (StorageAnalyzer.IsAccessError(ex)) { skipped++; }
                    finally { if (seen % 200 == 0) progress?.Report(new(visited, 0, 0, "Scanning")); }
                }
            }
            catch (Exception ex) when (StorageAnalyzer.IsAccessError(ex)) { skipped++; }
        }
        // A final report is sent so the last count shown matches the result.
        progress?.Report(new(visited, 0, 0, "Scanning"));
        var cancelled = token.IsCancellationRequested;
        if (cancelled) notes.Add(CancelledNote);
        // Files are sorted largest first and then by path ignoring case, which gives a stable
        // order.
        var ordered = files.OrderByDescending(f => f.SizeBytes).ThenBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase).ToArray();
        return new FileSearchReport(root, ordered, visited, skipped, capped || cancelled, cancelled, notes);
    }
}

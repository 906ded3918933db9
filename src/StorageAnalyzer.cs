/*
 * Measures how much disk space a local folder uses, split by its top-level subfolders, on a
 * background task. The folder is first checked by CheckFolder, then walked depth-first with an
 * explicit stack. Each pending folder carries the tally of the top-level subfolder it belongs to,
 * so every deeper file adds to that one tally. Linked or unreadable items are counted as skipped
 * instead of being followed or failing the run. A cap on visited entries can end the walk early,
 * and either case marks the result partial.
 */
using System.Security;

namespace WelviLin.Desktop.Core;

/// <summary>
/// Bytes and FileCount cover the whole subtree of one top-level subfolder, or only the loose files
/// for the files entry; Skipped counts the items under it that were left out.
/// </summary>
public sealed record StorageEntry(string Name, string Path, long Bytes, int FileCount, int Skipped);
public sealed record StorageResult(string Folder, IReadOnlyList<StorageEntry> Entries, int Skipped, bool Partial);

public static class StorageAnalyzer
{
    /// <summary>
    /// Uses a cap of 500,000 visited entries.
    /// </summary>
    public static Task<StorageResult> AnalyzeAsync(string folder, IProgress<int>? progress, CancellationToken token)
        => AnalyzeAsync(folder, progress, token, 500_000);

    public static Task<StorageResult> AnalyzeAsync(string folder, IProgress<int>? progress, CancellationToken token, int maximumEntries)
        => Task.Run(() =>
        {
            // A cap below one or above one million is refused before any disk access.
            if (maximumEntries is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(maximumEntries));
            folder = CheckFolder(folder);
            var groups = new List<StorageTally>();
            var files = new StorageTally("Files directly in this folder", folder);
            // Each stack item carries the tally it feeds; null marks the starting folder itself,
            // whose direct subfolders each open a new tally.
            var pending = new Stack<(string Path, StorageTally? Group)>();
            pending.Push((folder, null));
            var seen = 0;
            var skipped = 0;
            var capped = false;
            // Once the cap trips, folders still on the stack are dropped unvisited.
            while (!capped && pending.TryPop(out var current))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (!HasNoLinkedAncestors(current.Path)) { Ignore(current.Group, ref skipped); continue; }
                    foreach (var item in Directory.EnumerateFileSystemEntries(current.Path))
                    {
                        token.ThrowIfCancellationRequested();
                        // The check comes before the increment, so with a cap of 3 exactly three
                        // entries are counted and the fourth sets capped.
                        if (seen >= maximumEntries) { capped = true; break; }
                        seen++;
                        try
                        {
                            var attrs = File.GetAttributes(item);
                            // Links are never followed, so a junction cannot pull outside folders
                            // into the totals or send the walk into a loop.
                            if ((attrs & FileAttributes.ReparsePoint) != 0 || !HasNoLinkedAncestors(item)) { Ignore(current.Group, ref skipped); continue; }
                            if ((attrs & FileAttributes.Directory) != 0)
                            {
                                // A top-level subfolder gets a new tally; anything deeper reuses
                                // its parent's, so a whole subtree sums into one entry.
                                var group = current.Group ?? new StorageTally(Path.GetFileName(item), item);
                                if (current.Group is null) groups.Add(group);
                                pending.Push((item, group));
                            }
                            else
                            {
                                var owner = current.Group ?? files;
                                owner.Bytes += new FileInfo(item).Length;
                                owner.Files++;
                            }
                        }
                        catch (Exception error) when (IsAccessError(error)) { Ignore(current.Group, ref skipped); }
                        finally { if (seen % 200 == 0) progress?.Report(seen); }
                    }
                }
                catch (Exception error) when (IsAccessError(error)) { Ignore(current.Group, ref skipped); }
            }
            // The loose-files entry is listed only when the start folder holds files directly.
            if (files.Files > 0) groups.Add(files);
            progress?.Report(seen);
            var result = groups.Select(g => new StorageEntry(g.Name, g.Path, g.Bytes, g.Files, g.Skipped))
                               .OrderByDescending(x => x.Bytes).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            return new StorageResult(folder, result, skipped, capped || skipped > 0);
        }, token);

    /// <summary>Returns the full path of a regular local folder; refuses any other.</summary>
    internal static string CheckFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        folder = Path.GetFullPath(folder);
        // Both UNC paths and mapped network drives are refused.
        if (folder.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(folder)!).DriveType == DriveType.Network)
            throw new IOException("Choose a regular local folder. Network folders are excluded.");
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("Choose an existing folder.");
        if (!HasNoLinkedAncestors(folder))
            throw new IOException("Choose a regular folder with no linked ancestors.");
        return folder;
    }

    static void Ignore(StorageTally? group, ref int skipped) { skipped++; if (group is not null) group.Skipped++; }
    internal static bool IsAccessError(Exception error) => error is IOException or UnauthorizedAccessException or SecurityException;
    /// <summary>
    /// Walks from the path up to its root and checks each level for a reparse point, so C:\a\b
    /// checks C:\a\b, then C:\a, then C:\. A missing path makes GetAttributes throw an IOException,
    /// which the walk catches as an access error.
    /// </summary>
    internal static bool HasNoLinkedAncestors(string path)
    {
        var current = path;
        while (!string.IsNullOrEmpty(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
            current = Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar));
        }
        return true;
    }

    /// <summary>
    /// Mutable counters for one result entry; only the analysis loop writes them, from a single
    /// task.
    /// </summary>
    private sealed class StorageTally(string name, string path)
    {
        public string Name { get; } = name;
        public string Path { get; } = path;
        public long Bytes;
        public int Files;
        public int Skipped;
    }
}

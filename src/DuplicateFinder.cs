using System.Runtime.CompilerServices;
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
    /// Redundant bytes are the copies beyond the first: 3 files of 1000 bytes give 2000. The
    /// division guard saturates at long.MaxValue instead of overflowing; a single-file group yields
    /// 0.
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
/// MaxBytesToHash defaults to 4 GiB (4 × 1024³); MinimumBytes of 1 leaves empty files out.
/// </summary>
public sealed record DuplicateScanOptions(
    int MaxEntries = 100000,
    int MaxFiles = 50000,
    long MaxBytesToHash = 4L * 1024 * 1024 * 1024,
    int MaxGroups = 200,
    long MinimumBytes = 1);

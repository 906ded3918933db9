/*
 * Defines immutable records for a scanned file and for file-hashing scan progress.
 */
namespace WelviLin.Desktop.Core;

public sealed record FileEntry(string FullPath, string RelativePath, long SizeBytes, DateTime LastWriteTimeUtc);
public sealed record FileScanProgress(int FilesVisited, int FilesHashed, long BytesHashed, string Phase);

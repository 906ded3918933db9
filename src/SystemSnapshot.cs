using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelviLin.Desktop.Core;

public sealed record DriveSnapshot(string Name, string Format, long TotalBytes, long FreeBytes)
{
    /// <summary>
    /// Clamped at zero in case reported free space exceeds the total.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);
}

/// <summary>
/// Null memory values mean the amount could not be read.
/// </summary>
public sealed record SystemSnapshot(
    DateTime CapturedAtUtc,
    string OsDescription,
    string ProcessorName,
    string Architecture,
    int LogicalProcessorCount,
    ulong? PhysicalMemoryBytes,
    ulong? AvailableMemoryBytes,
    TimeSpan Uptime,
    IReadOnlyList<DriveSnapshot> Drives,
    IReadOnlyList<string> Notes);

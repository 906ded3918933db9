/*
 * Gathers a one-off description of the machine on a background task: the processor name from the
 * registry, physical memory from a Windows call, fixed drives with their sizes, and uptime. A part
 * that cannot be read falls back to a placeholder or null and adds a note, so a capture still
 * returns with partial data.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelviLin.Desktop.Core;

public sealed record DriveSnapshot(string Name, string Format, long TotalBytes, long FreeBytes)
{
    /// <summary>
    /// Clamped at zero so that a free figure larger than the total never gives a negative used
    /// amount.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);
}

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
    IReadOnlyList<string> Notes)
{
    public static Task<SystemSnapshot> CaptureAsync(CancellationToken token = default) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        var notes = new List<string>();
        var processor = "";
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the same key as
            // a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cpu = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            processor = (cpu?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        }
        catch (Exception ex) when (StorageAnalyzer.IsAccessError(ex)) { }
        // A missing or blank value is treated the same as a failed read.
        if (processor.Length == 0) { processor = "Unknown processor"; notes.Add("The processor name could not be read."); }
        ulong? physical = null, available = null;
        // GlobalMemoryStatusEx requires the size field to be set before the call; left at zero,
        // the call fails.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        try { if (GlobalMemoryStatusEx(ref status)) { physical = status.TotalPhysical; available = status.AvailablePhysical; } }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        if (physical is null) notes.Add("Memory amounts could not be read.");
        var drives = new List<DriveSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            token.ThrowIfCancellationRequested();
            // Only ready, fixed local drives are listed; network drives are left out.
            try { if (drive.IsReady && drive.DriveType == DriveType.Fixed) drives.Add(new(drive.Name, drive.DriveFormat, drive.TotalSize, drive.TotalFreeSpace)); }
            catch (Exception ex) when (StorageAnalyzer.IsAccessError(ex)) { notes.Add($"Drive {drive.Name} could not be read."); }
        }
        // Uptime comes from the milliseconds since system start.
        return new SystemSnapshot(DateTime.UtcNow, RuntimeInformation.OSDescription, processor, RuntimeInformation.OSArchitecture.ToString(), Environment.ProcessorCount, physical, available,
            TimeSpan.FromMilliseconds(Environment.TickCount64), drives.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToArray(), notes);
    }, token);

    /// <summary>
    /// Returns false on failure, which leaves both memory values null.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    /// <summary>Windows' MEMORYSTATUSEX; only the physical amounts are read.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        /// <summary>
        /// The sequential layout maps fields to the native structure by position, so order and
        /// types must match it; the unread fields must stay so the size is right.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}

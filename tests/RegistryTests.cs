/*
 * Tests the installed-app inventory, the startup list and the system snapshot against registry
 * contents that UseRegistry serializes to a temporary JSON file named by STUB_REGISTRY. Each
 * top-level JSON name is a full key path starting with LocalMachine or CurrentUser, and it maps
 * value names to strings or numbers. Dispose clears the variable and deletes the file, so a
 * registry read after a test finds no keys.
 */
using System.Text.Json;
using WelviLin.Desktop.Core;

namespace WelviLin.Desktop.Core.Tests;

/// <summary>
/// Every test that sets STUB_REGISTRY lives in this one class, so none of them runs in parallel
/// with another.
/// </summary>
public sealed class RegistryTests : IDisposable
{
    /// <summary>
    /// Uninstall ends in a backslash so a subkey name can be appended directly. Run has none, so
    /// its value paths below add "\" before the value name. Key paths match regardless of case.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// GetTempFileName creates the empty file now. UseRegistry overwrites it.
    /// </summary>
    private readonly string _file = Path.GetTempFileName();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("STUB_REGISTRY", null);
        File.Delete(_file);
    }

    private void UseRegistry(Dictionary<string, Dictionary<string, object>> keys)
    {
        File.WriteAllText(_file, JsonSerializer.Serialize(keys));
        Environment.SetEnvironmentVariable("STUB_REGISTRY", _file);
    }

    [Fact]
    public void InventoryReadsBothHivesAndViewsOnceEachAndClassifiesThem()
    {
        // Editor sits in the 64-bit LocalMachine view. Runtime exists only under WOW6432Node,
        // which the 32-bit view shows as SOFTWARE. Component carries SystemComponent, Patch is an
        // update by its ReleaseType, and Nameless has no DisplayName.
        UseRegistry(new()
        {
            [@"LocalMachine\" + Uninstall + "Editor"] = new() { ["DisplayName"] = "Editor", ["DisplayVersion"] = "2.0", ["UninstallString"] = @"""C:\Program Files\Editor\uninstall.exe"" /S", ["EstimatedSize"] = 100, ["InstallDate"] = "20240611" },
            [@"LocalMachine\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{6F2A1C3B-8D4E-4B7A-9C1D-2E3F4A5B6C7D}"] = new() { ["DisplayName"] = "Runtime", ["UninstallString"] = "MsiExec.exe /X{6F2A1C3B-8D4E-4B7A-9C1D-2E3F4A5B6C7D}", ["WindowsInstaller"] = 1 },
            [@"LocalMachine\" + Uninstall + "Component"] = new() { ["DisplayName"] = "Component", ["SystemComponent"] = 1 },
            [@"CurrentUser\" + Uninstall + "Patch"] = new() { ["DisplayName"] = "Chat Patch", ["ReleaseType"] = "Security Update" },
            [@"CurrentUser\" + Uninstall + "Nameless"] = new() { ["Publisher"] = "Nobody" },
        });

        var inventory = InstalledApps.Read();

        // The current user's keys are seen through both views: listed once, skipped twice.
        Assert.Equal(["Chat Patch", "Component", "Editor", "Runtime"], inventory.Apps.Select(a => a.Name));
        Assert.Equal(2, inventory.Skipped);
        Assert.All(inventory.Apps, a => Assert.False(a.CanUninstall));
        Assert.Equal(
            ["This is an update or child component. Manage it through Windows Settings or its parent app.",
             "Windows marks this as a system component. Manage it through Windows Settings.",
             "Only an installed executable on a local drive can be opened.",
             "Windows Installer is unavailable on this system."],
            inventory.Apps.Select(a => a.UnavailableReason));
        var editor = inventory.Apps[2];
        // EstimatedSize 100 is read as kilobytes: 100 × 1024 = 102400 bytes. The eight-digit
        // InstallDate string becomes year, month and day, and a LocalMachine key makes the app
        // per-machine.
        Assert.Equal((102400L, new DateTime(2024, 6, 11), true), (editor.EstimatedSizeBytes!.Value, editor.InstallDate!.Value, editor.PerMachine));
        // Runtime's WindowsInstaller value 1 sets IsMsi.
        Assert.True(inventory.Apps[3].IsMsi);
        // Chat Patch comes from CurrentUser, so it is not per-machine.
        Assert.False(inventory.Apps[0].PerMachine);
    }

    [Fact]
    public async Task StartupListsRunValuesOfBothHivesAndLeavesOutBlankAndOversizedOnes()
    {
        UseRegistry(new()
        {
            [@"CurrentUser\" + Run] = new() { ["Chat"] = "chat.exe --tray", ["Blank"] = " ", [new string('x', 513)] = "long.exe" },
            [@"LocalMachine\" + Run] = new() { ["Agent"] = "agent.exe" },
            [@"LocalMachine\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"] = new() { ["Tray"] = "tray.exe" },
        });

        var report = await StartupInventory.ReadAsync();

        // Entries come in name order, whatever the hive. The 32-bit view's Tray keeps the plain
        // Software path in its location, without WOW6432Node, and its source says 32-bit.
        Assert.Equal(
            [new("Agent", "agent.exe", "Registry Run (64-bit)", "All users", @"LocalMachine\" + Run + @"\Agent"),
             new("Chat", "chat.exe --tray", "Registry Run (64-bit)", "Current user", @"CurrentUser\" + Run + @"\Chat"),
             new StartupEntry("Tray", "tray.exe", "Registry Run (32-bit)", "All users", @"LocalMachine\" + Run + @"\Tray")],
            report.Entries);
        Assert.Contains("Oversized startup registry entries were excluded.", report.Notes);
    }

    [Fact]
    public async Task SnapshotReadsTheProcessorNameDrivesAndUnknownMemory()
    {
        // The processor name is padded with spaces, and the snapshot must return it trimmed.
        UseRegistry(new() { [@"LocalMachine\HARDWARE\DESCRIPTION\System\CentralProcessor\0"] = new() { ["ProcessorNameString"] = "  Test CPU @ 2.0GHz " } });

        var snapshot = await SystemSnapshot.CaptureAsync();

        Assert.Equal("Test CPU @ 2.0GHz", snapshot.ProcessorName);
        Assert.Equal(Environment.ProcessorCount, snapshot.LogicalProcessorCount);
        // Exactly one drive must be named after the root of the current directory.
        var root = Assert.Single(snapshot.Drives, d => d.Name == Path.GetPathRoot(Environment.CurrentDirectory));
        Assert.True(root.TotalBytes >= root.FreeBytes);
        // Here no memory amount is read: both are null, and a note says so.
        Assert.Null(snapshot.PhysicalMemoryBytes);
        Assert.Null(snapshot.AvailableMemoryBytes);
        Assert.Contains("Memory amounts could not be read.", snapshot.Notes);
    }
}

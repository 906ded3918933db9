namespace WelviLin.Desktop.Core;

/// <summary>
/// The uninstall-audit inventory: launchable apps (<see cref="Apps"/>),
/// how many registrations were filtered out (<see cref="Skipped"/>) and
/// why any location could not be read at all (<see cref="Notes"/>).
/// Immutable.
/// </summary>
public sealed record AppInventory(
    IReadOnlyList<InstalledApp> Apps,
    int Skipped,
    IReadOnlyList<string> Notes)
{
    /// <summary>Entries shown but deliberately unlaunchable - a recomputable
    /// view of <see cref="Apps"/> rather than a second stored copy.</summary>
    public int Unsupported => Apps.Count(a => !a.CanUninstall);

    /// <summary>True when a composed timeout stopped a registry read
    /// before it finished (partial results, never false certainty).</summary>
    public bool Cancelled { get; init; }

    /// <summary>True while a bounded MSIEXEC query is still finishing after
    /// the inventory itself has returned.</summary>
    public bool Partial { get; init; }
}

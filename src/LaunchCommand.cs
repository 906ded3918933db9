namespace WelviLin.Desktop.Core;

/// <summary>
/// A program and its exact argument string, ready to hand to Windows.
/// Kept apart from the strings in the registry so the panel shows what
/// Windows was actually asked to do. Immutable.
/// </summary>
public sealed record LaunchCommand(
    string FileName,
    string Arguments,
    // Whether Windows should prompt for administrator rights (runas).
    bool RequiresElevation)
{
    /// <summary>True for the MSI context (<c>msiexec /x {GUID}</c>).</summary>
    public bool IsMsi { get; init; }

    /// <summary>MSI product code (GUID) for the MSI context, else null.</summary>
    public string? ProductCode { get; init; }
}

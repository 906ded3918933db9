namespace WelviLin.Desktop.Core;

/// <summary>
/// One raw entry from a Windows "Add or remove programs" registry
/// location, before the uninstall command is classified and the
/// entry filtered. Immutable.
/// </summary>
public sealed record AppRegistration(
    string Id,
    string Name,
    string Publisher,
    string Version,
    string Command,
    bool PerMachine,
    bool SystemComponent = false,
    bool IsUpdate = false)
{
    /// <summary>Estimated installed size, in bytes, when Windows records
    /// one; null otherwise.</summary>
    public long? EstimatedSizeBytes { get; init; }

    /// <summary>Install date, when Windows records a well-formed one.</summary>
    public DateTime? InstallDate { get; init; }

    /// <summary>Install directory, when recorded.</summary>
    public string? InstallLocation { get; init; }

    /// <summary>MSI-managed install (Windows Installer sets this when the
    /// product was installed through the WindowsInstaller service).</summary>
    public bool WindowsInstaller { get; init; }
}

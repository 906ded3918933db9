namespace WelviLin.Desktop.Core;

/// <summary>
/// One installed app as the inventory lists it: the registration's
/// identity and uninstall command, and whether this app can start
/// that command (with the reason when it cannot). Immutable.
/// </summary>
public sealed record InstalledApp(
    string Id,
    string Name,
    string Publisher,
    string Version,
    string UninstallCommand,
    bool PerMachine)
{
    /// <summary>True when the uninstall command passed classification
    /// and Windows does not manage the entry itself.</summary>
    public bool CanUninstall { get; init; }

    /// <summary>Why the app cannot be uninstalled here; null when it
    /// can.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Estimated installed size, in bytes, when recorded.</summary>
    public long? EstimatedSizeBytes { get; init; }

    /// <summary>Install date, when recorded.</summary>
    public DateTime? InstallDate { get; init; }

    /// <summary>Install directory, when recorded.</summary>
    public string? InstallLocation { get; init; }

    /// <summary>Managed by Windows Installer (MSI).</summary>
    public bool IsMsi { get; init; }
}

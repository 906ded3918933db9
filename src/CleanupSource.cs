namespace WelviLin.Desktop.Core;

/// <summary>A fixed, user-owned location that may be inspected by the safe junk-file cleaner.</summary>
public sealed record CleanupSource(string Path, CleanupCategory Category, string DisplayName, string? BrowserProcessName = null);

/*
 * Lists the programs registered for uninstall in the Windows registry and turns each registered
 * uninstall command into a checked launch request. Read walks both hives in both registry views
 * and passes each entry to TryCreate. TryCreate calls TryParseCommand, which hands Windows
 * Installer commands to TryParseMsi, to decide whether the entry can be uninstalled here and, if
 * not, why. Start parses the stored command again just before handing the result to the launcher.
 */
using Microsoft.Win32;

namespace WelviLin.Desktop.Core;

public static class InstalledApps
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly string[] BlockedExecutables = ["cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "rundll.exe", "reg.exe"];

    public static AppInventory Read() => Read(CancellationToken.None);
    /// <summary>
    /// Cancellation before the scan throws; cancellation during it stops the loops and returns what
    /// was read, marked Cancelled and Partial. Registry access errors don't propagate: a failing
    /// subkey adds to the unreadable count, a failing view adds a message, and both mark the result
    /// incomplete.
    /// </summary>
    public static AppInventory Read(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var apps = new List<InstalledApp>(); var messages = new List<string>(); var unreadable = 0; var incomplete = false;
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // This break only leaves the view loop; the hive loop re-enters and breaks again
                // at once, so no further keys are opened.
                if (token.IsCancellationRequested) break;
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(UninstallKey); if (uninstall is null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        if (token.IsCancellationRequested) break;
                        try
                        {
                            using var key = uninstall.OpenSubKey(name); string Text(string n) => key?.GetValue(n)?.ToString()?.Trim() ?? "";
                            if (key is null) { unreadable++; continue; }
                            var releaseType = Text("ReleaseType");
                            // The Id joins hive, view and subkey name, so one subkey name seen in
                            // two views gets two ids. The entry counts as an update when a parent
                            // key or parent name is set, or when ReleaseType mentions update,
                            // hotfix or service pack. Entries that TryCreate rejects, those with a
                            // blank DisplayName, count as unreadable.
                            if (TryCreate(new(hive + "/" + view + "/" + name, Text("DisplayName"), Text("Publisher"), Text("DisplayVersion"), Text("UninstallString"), hive == RegistryHive.LocalMachine, Text("SystemComponent") == "1", Text("ParentKeyName").Length > 0 || Text("ParentDisplayName").Length > 0 || releaseType.Contains("update", StringComparison.OrdinalIgnoreCase) || releaseType.Contains("hotfix", StringComparison.OrdinalIgnoreCase) || releaseType.Contains("service pack", StringComparison.OrdinalIgnoreCase)) { EstimatedSizeBytes = ReadEstimatedBytes(key.GetValue("EstimatedSize")), InstallDate = ParseInstallDate(Text("InstallDate")), InstallLocation = NormalizeLocation(Text("InstallLocation")), WindowsInstaller = Text("WindowsInstaller") == "1" }, out var app)) apps.Add(app); else unreadable++;
                        }
                        catch (Exception ex) when (IsRegistryAccessError(ex)) { unreadable++; incomplete = true; }
                    }
                }
                catch (Exception ex) when (IsRegistryAccessError(ex)) { incomplete = true; messages.Add($"Some {hive} {view} entries could not be read."); }
            }
        }
        // Entries collapse when name, version and uninstall command match ignoring case and
        // PerMachine agrees. DistinctBy keeps the entry read earliest, so the LocalMachine 64-bit
        // copy wins, and Id is not compared.
        var distinct = apps.DistinctBy(a => (a.Name.ToUpperInvariant(), a.Version.ToUpperInvariant(), a.UninstallCommand.ToUpperInvariant(), a.PerMachine)).OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (incomplete && messages.Count == 0) messages.Add("Some registrations could not be read. The inventory may be incomplete.");
        if (token.IsCancellationRequested) messages.Add("Inventory cancelled. The list contains only registrations already read.");
        return new(distinct, unreadable, messages) { Cancelled = token.IsCancellationRequested, Partial = token.IsCancellationRequested || incomplete };
    }

    /// <summary>
    /// Returns false only for a blank name; any other entry yields an app. When the command fails
    /// to parse, or the entry is a system component or an update, CanUninstall is false and a
    /// reason is set. The system-component check runs first, so its reason wins for an entry that
    /// is both.
    /// </summary>
    public static bool TryCreate(AppRegistration entry, out InstalledApp app)
    {
        app = null!;
        if (string.IsNullOrWhiteSpace(entry.Name)) return false;
        var canUninstall = TryParseCommand(entry.Command, entry.PerMachine, out var launch, out var reason);
        if (entry.SystemComponent) { canUninstall = false; reason = "Windows marks this as a system component. Manage it through Windows Settings."; }
        else if (entry.IsUpdate) { canUninstall = false; reason = "This is an update or child component. Manage it through Windows Settings or its parent app."; }
        app = new(entry.Id, entry.Name.Trim(), entry.Publisher, entry.Version, entry.Command, entry.PerMachine) { CanUninstall = canUninstall, UnavailableReason = canUninstall ? null : reason, EstimatedSizeBytes = entry.EstimatedSizeBytes is >= 0 ? entry.EstimatedSizeBytes : null, InstallDate = entry.InstallDate, InstallLocation = NormalizeLocation(entry.InstallLocation), IsMsi = entry.WindowsInstaller || launch?.IsMsi == true };
        return true;
    }

    public static bool TryParseCommand(string command, bool perMachine, out LaunchCommand? launch, out string? error)
    {
        launch = null; error = "No supported executable uninstaller is registered. Try Windows Settings or the app's own installer.";
        // Length and control-character limits are applied again after expansion, because expanding
        // variables can lengthen the text or add characters.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 32768 || command.Any(c=>char.IsControl(c)&&c!='\t')) return false;
        var expanded=Environment.ExpandEnvironmentVariables(command.Trim()); if(expanded.Length>32768 || expanded.Any(c=>char.IsControl(c)&&c!='\t')) return false;
        string exe, arguments;
        if(expanded.StartsWith('"')){
            // The closing quote must leave at least one character of path and be followed by
            // whitespace or the end, so a quoted path glued to its arguments is rejected.
            int q=expanded.IndexOf('"',1); if(q<2 || (q+1<expanded.Length && !char.IsWhiteSpace(expanded[q+1]))) return false;
            exe=expanded[1..q]; arguments=expanded[(q+1)..].Trim();
        } else {
            int space=expanded.IndexOfAny([' ','\t']); string first=space<0?expanded:expanded[..space];
            if(IsMsiName(first)){exe=first;arguments=space<0?"":expanded[space..].Trim();} else {
                exe=""; arguments="";
                for(int search=0; search<expanded.Length;){
                    int end=expanded.IndexOf(".exe", search, StringComparison.OrdinalIgnoreCase); if(end<0) break;
                    end+=4; if(end==expanded.Length || char.IsWhiteSpace(expanded[end])){ if(IsLocalExecutable(expanded[..end]) && File.Exists(expanded[..end])){ exe=expanded[..end]; arguments=expanded[end..].Trim(); } }
                    search=end;
                }
                if(exe.Length==0){error="The registered uninstaller is missing or its path is unsupported."; return false;}
            }
        }
        try
        {
            if (IsMsiName(exe) || Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) return TryParseMsi(exe, arguments, perMachine, out launch, out error);
            if (!IsLocalExecutable(exe)) { error = "Only an installed executable on a local drive can be opened."; return false; }
            if (BlockedExecutables.Contains(Path.GetFileName(exe), StringComparer.OrdinalIgnoreCase)) { error = "This registration uses a command or script host. Use Windows Settings or the vendor's uninstaller."; return false; }
            if (!File.Exists(exe)) { error = "The registered uninstaller no longer exists. Try Windows Settings."; return false; }
            exe = Path.GetFullPath(exe);
            if (string.Equals(exe, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) { error = "This registration points back to the running WelviLin app."; return false; }
            launch = new LaunchCommand(exe, arguments, perMachine); error = null; return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException) { error = "The registered uninstaller path could not be validated."; return false; }
    }

    /// <summary>
    /// The command it builds always runs the System copy of msiexec with /X, so a /I registration
    /// becomes an uninstall of the same product. Any switch after the GUID makes the parse fail.
    /// </summary>
    private static bool TryParseMsi(string exe, string arguments, bool perMachine, out LaunchCommand? launch, out string? error)
    {
        launch = null; error = "Only a Windows Installer /I or /X registration with a single product GUID is supported. Use Windows Settings for this entry.";
        var trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"msiexec.exe");
        var trusted32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),"msiexec.exe");
        // A bare msiexec name skips this check; a full path must equal the System or SystemX86
        // copy.
        if(!IsMsiName(exe)){ if(!IsLocalExecutable(exe) || (!string.Equals(Path.GetFullPath(exe),trusted,StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetFullPath(exe),trusted32,StringComparison.OrdinalIgnoreCase))){error="The Windows Installer executable is outside the trusted Windows system directories.";return false;} }
        // Only the System copy must exist, because that copy is launched even when the
        // registration named the SystemX86 one.
        if(!File.Exists(trusted)){error="Windows Installer is unavailable on this system.";return false;}
        if(arguments.Length<3 || arguments[0]!='/' || char.ToUpperInvariant(arguments[1])is not ('I' or 'X')) return false;
        var code=arguments[2..].Trim(); if(code.StartsWith('"') && code.EndsWith('"') && code.Length>2) code=code[1..^1];
        if(!Guid.TryParseExact(code,"B",out Guid product) && !Guid.TryParseExact(code,"D",out product) || product==Guid.Empty) return false;
        // The code is written back braced and upper-case, so braced and plain inputs give the same
        // command and ProductCode.
        var normalized=product.ToString("B").ToUpperInvariant(); launch=new LaunchCommand(trusted,"/X "+normalized,perMachine){IsMsi=true,ProductCode=normalized}; error=null; return true;
    }

    private static bool IsMsiName(string name)=>name.Equals("msiexec",StringComparison.OrdinalIgnoreCase)||name.Equals("msiexec.exe",StringComparison.OrdinalIgnoreCase);
    private static bool IsLocalExecutable(string path) => path.Length>3 && char.IsLetter(path[0]) && path[1]==':' && Path.IsPathFullyQualified(path) && path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) && path.IndexOf(':',2)<0;
    /// <summary>
    /// Registry DWORDs arrive as int, so the cast to uint reads them as unsigned: a stored -1
    /// becomes 4294967295 KiB instead of being dropped. The value is treated as KiB, so 1500
    /// becomes 1,536,000 bytes. Other value types and values past the limit give null.
    /// </summary>
    private static long? ReadEstimatedBytes(object? value) { long kib = value switch { int i=>(uint)i, uint u=>u, long l =>l,_=>-1}; return kib is >=0 and <=9007199254740991 ? kib*1024 : null; }
    private static DateTime? ParseInstallDate(string value) => DateTime.TryParseExact(value,"yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var date) ? date : null;
    private static string? NormalizeLocation(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
    private static bool IsRegistryAccessError(Exception ex) => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException;

    /// <summary>
    /// The command is parsed again instead of reusing an earlier result, so a file deleted since
    /// the inventory was read is caught here. Failures surface as an IOException carrying the
    /// stored reason or the new parse error.
    /// </summary>
    public static void Start(InstalledApp app, IUninstallLauncher launcher)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(launcher);
        if (!app.CanUninstall) throw new IOException(app.UnavailableReason ?? "This registration cannot be uninstalled here.");
        if (!TryParseCommand(app.UninstallCommand, app.PerMachine, out var launch, out var error)) throw new IOException(error!);
        launcher.Launch(launch!);
    }
}

/*
 * Collects a read-only list of programs set to start at sign-in, from the Run registry values and
 * from the per-user and all-users Startup folders, and does the work on a thread-pool task. Each
 * source is capped at 1,000 items. Unreadable, network or linked sources are skipped with a note,
 * so they don't fail the read. Cancellation throws, and no partial list is returned. Notes go into
 * a set, so a message repeated by several sources appears only once.
 */
using Microsoft.Win32;

namespace WelviLin.Desktop.Core;

public sealed record StartupEntry(string Name, string Command, string Source, string Scope, string Location);
public sealed record StartupInventoryReport(DateTime CapturedAtUtc, IReadOnlyList<StartupEntry> Entries, IReadOnlyList<string> Notes);

public static class StartupInventory
{
    public static Task<StartupInventoryReport> ReadAsync(CancellationToken token=default)=>Task.Run(()=>
    {
        token.ThrowIfCancellationRequested();
        var entries=new List<StartupEntry>(); var notes=new HashSet<string>();
        foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
            foreach(var view in Environment.Is64BitOperatingSystem?new[]{RegistryView.Registry64,RegistryView.Registry32}:new[]{RegistryView.Registry32})
            {
                token.ThrowIfCancellationRequested();
                // Values are read without expanding environment variables, so Command holds the
                // stored text. Non-string values and blank names or commands are skipped silently.
                // Location leaves out the view, so both views of one value share a location.
                try { using var baseKey=RegistryKey.OpenBaseKey(hive,view); using var run=baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",false); if(run is null)continue; var values=run.GetValueNames(); if(values.Length>1000)notes.Add("Some startup registry entries were omitted because a source exceeded the 1,000-entry limit."); foreach(var name in values.Take(1000)){token.ThrowIfCancellationRequested(); if(run.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command||string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(command))continue; if(name.Length>512||command.Length>32767){notes.Add("Oversized startup registry entries were excluded.");continue;} entries.Add(new(name,command,$"Registry Run ({(view==RegistryView.Registry64?"64":"32")}-bit)",hive==RegistryHive.CurrentUser?"Current user":"All users",$@"{hive}\Software\Microsoft\Windows\CurrentVersion\Run\{name}"));} }
                catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){notes.Add("A startup registry source could not be read.");}
            }
        foreach(var source in new[]{(Folder:Environment.SpecialFolder.Startup,Scope:"Current user"),(Folder:Environment.SpecialFolder.CommonStartup,Scope:"All users")})
        {
            token.ThrowIfCancellationRequested(); var folder=Environment.GetFolderPath(source.Folder); if(string.IsNullOrWhiteSpace(folder))continue;
            // A UNC path, or a root on a network drive, is excluded before any file in it is
            // touched.
            if(folder.StartsWith("\\\\",StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(folder)!).DriveType==DriveType.Network){notes.Add("Network startup folders were excluded."); continue;}
            // The folder is skipped when it or any of its ancestors is a reparse point. Files that
            // are reparse points are skipped, and so is desktop.ini. The 1,001st file ends the
            // enumeration.
            try { if(!Directory.Exists(folder))continue; if(!HasNoLinkedAncestors(folder)){notes.Add("Linked startup folders were excluded.");continue;} int count=0; foreach(var file in Directory.EnumerateFiles(folder)){token.ThrowIfCancellationRequested(); if(++count>1000){notes.Add("Some startup-folder items were omitted because a source exceeded the 1,000-entry limit.");break;} if(Path.GetFileName(file).Equals("desktop.ini",StringComparison.OrdinalIgnoreCase) || ((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0))continue; entries.Add(new(Path.GetFileNameWithoutExtension(file),file,"Startup folder item",source.Scope,file));} }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){notes.Add("A startup folder could not be read.");}
        }
        notes.Add("This read-only list covers Run registrations and Startup-folder items. Windows may disable a listed entry; enabled status is not inferred. Services and scheduled tasks are outside this list.");
        notes.Add("Shortcut targets are not resolved or launched. Use Windows Startup settings to review startup behavior.");
        // Entries are deduplicated by exact, case-sensitive name, command and scope. The Source
        // label is ignored, so a Run value seen identically in both registry views is kept once.
        return new StartupInventoryReport(DateTime.UtcNow,entries.DistinctBy(x=>(x.Name,x.Command,x.Scope)).OrderBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).ToArray(),notes.ToArray());
    },token);

    /// <summary>
    /// Walks from the path up to the drive root and checks the reparse-point attribute at each
    /// level; the loop ends after the root.
    /// </summary>
    private static bool HasNoLinkedAncestors(string path) { for(var current=path; !string.IsNullOrEmpty(current); current=Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar))) if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) return false; return true; }
}

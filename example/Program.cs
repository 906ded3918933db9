// Plays the desktop program: runs the library's read-only jobs on one folder and prints them.
// It recycles and uninstalls nothing.
using WelviLin.Desktop.Core;

// With no folder argument the program prints its usage and stops before any job runs. The second
// argument, a CSV path, is optional.
if (args.Length == 0) { Console.WriteLine("usage: Example <folder> [report.csv]"); return; }
var folder = args[0];
// Every call below gets this same token, so no job here can be cancelled.
var token = CancellationToken.None;

var snapshot = await SystemSnapshot.CaptureAsync(token);
Console.WriteLine($"System: {snapshot.OsDescription} ({snapshot.Architecture}), {snapshot.ProcessorName}, {snapshot.LogicalProcessorCount} logical processors, up {snapshot.Uptime}");
// Both memory amounts are nullable. When either is null the line prints "unknown" in its place.
Console.WriteLine($"Memory: {snapshot.PhysicalMemoryBytes?.ToString("N0") ?? "unknown"} bytes, {snapshot.AvailableMemoryBytes?.ToString("N0") ?? "unknown"} available");
foreach (var drive in snapshot.Drives) Console.WriteLine($"  Drive {drive.Name} ({drive.Format}): {drive.FreeBytes:N0} of {drive.TotalBytes:N0} bytes free");
foreach (var note in snapshot.Notes) Console.WriteLine($"  Note: {note}");

var storage = await StorageAnalyzer.AnalyzeAsync(folder, null, token);
Console.WriteLine($"Storage of {storage.Folder}{(storage.Partial ? " (partial)" : "")}:");
foreach (var entry in storage.Entries) Console.WriteLine($"  {entry.Name}: {entry.Bytes:N0} bytes in {entry.FileCount:N0} files");

// new() passes the options record with its defaults. Take(10) prints the first ten files in report
// order, which the tests show is largest first.
var files = await DuplicateFinder.SearchFilesAsync(folder, new(), null, token);
Console.WriteLine($"Files: {files.Files.Count:N0} of {files.FilesVisited:N0} visited; the largest:");
foreach (var file in files.Files.Take(10)) Console.WriteLine($"  {file.RelativePath}: {file.SizeBytes:N0} bytes");
// The duplicate search walks the folder again on its own. It does not reuse the file list above.
var duplicates = await DuplicateFinder.FindDuplicatesAsync(folder, new(), null, token);
Console.WriteLine($"Duplicate groups: {duplicates.Groups.Count:N0} ({duplicates.FilesHashed:N0} files hashed)");
// RedundantBytes counts the bytes beyond one kept copy: two 9-byte copies give 9.
foreach (var group in duplicates.Groups) Console.WriteLine($"  {group.RedundantBytes:N0} redundant bytes: {string.Join(", ", group.Files.Select(f => f.RelativePath))}");

var apps = InstalledApps.Read(token);
Console.WriteLine($"Installed apps: {apps.Apps.Count:N0} ({apps.Skipped:N0} registrations skipped)");
foreach (var app in apps.Apps) Console.WriteLine($"  {app.Name} {app.Version}: {(app.CanUninstall ? "can be uninstalled" : app.UnavailableReason)}");
var startup = await StartupInventory.ReadAsync(token);
Console.WriteLine($"Startup items: {startup.Entries.Count:N0}");
foreach (var item in startup.Entries) Console.WriteLine($"  {item.Name} ({item.Source}, {item.Scope}): {item.Command}");

// The scan only lists junk candidates. RecycleAsync is never called, so nothing is moved.
var junk = await CleanupEngine.ForCurrentUser().ScanAsync(null, token);
Console.WriteLine($"Junk scan: {junk.Files.Count:N0} files, {junk.Files.Sum(f => f.Bytes):N0} bytes{(junk.Partial ? " (partial)" : "")}");
foreach (var note in junk.Notes) Console.WriteLine($"  Note: {note}");

// "example" is the product slug. The journal refuses appends once it holds another product's
// entries.
var history = new ActivityHistoryStore("example");
// The last two numbers are the entry's item count and byte total, here the number of files listed
// and the sum of their sizes.
await history.AppendAsync("Example run", "Completed", $"Listed {files.Files.Count} files, {duplicates.Groups.Count} duplicate groups, {apps.Apps.Count} apps, {startup.Entries.Count} startup items and {junk.Files.Count} junk files.", files.Files.Count, files.Files.Sum(f => f.SizeBytes), token);
// ReadAsync returns the whole journal, so the count includes entries from earlier runs.
Console.WriteLine($"Activity history: {(await history.ReadAsync(token)).Count:N0} entries");
// The export is refused with IOException when the path lies inside the store's own folder.
if (args.Length > 1) { await history.ExportCsvAsync(args[1], token); Console.WriteLine($"Activity report: {Path.GetFullPath(args[1])}"); }

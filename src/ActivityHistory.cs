/*
 * Keeps a capped, newest-first JSON journal of operation summaries for one product in a local
 * folder, and exports it as a JSON or CSV report. An append takes an exclusive lock file, re-reads
 * and checks the whole journal, puts the new entry first, cuts the list to the cap and replaces
 * the file through a temporary file and a move. A read turns an oversized, malformed or
 * rule-breaking journal into InvalidDataException and leaves the file as it is. Paths are checked
 * for network roots and linked folders before each read, lock and write.
 */
using System.Text;
using System.Text.Json;

namespace WelviLin.Desktop.Core;

/// <summary>Privacy-preserving local activity record. The journal and exports are written only within a local per-product profile folder.</summary>
public sealed record ActivityEntry(
	Guid Id,
	DateTime OccurredAtUtc,
	string ProductSlug,
	string Operation,
	string Outcome,
	string Summary,
	int ItemCount,
	long ByteCount);

/// <summary>Stores a bounded activity history. It never records file contents, queries, credentials, or personal identifiers.</summary>
public sealed class ActivityHistoryStore
{
	/// <summary>
	/// The cap applies both ways: appends keep at most 500 entries, and reading a journal that
	/// holds more than 500 throws.
	/// </summary>
	private const int MaximumEntries = 500;
	/// <summary>
	/// 8 × 1024 × 1024 = 8,388,608 bytes; a larger journal is refused before it is parsed.
	/// </summary>
	private const long MaximumFileBytes = 8L * 1024 * 1024;

	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
	private readonly string _productSlug;
	private readonly string _directory;
	private readonly string _historyPath;

	/// <summary>Create a local, per-product store. By default this resolves to LocalApplicationData\WelviLin\{productSlug}.</summary>
	public ActivityHistoryStore(string productSlug, string? storageDirectory = null)
	{
		// The slug must be 1 to 40 characters of only a–z and '-'. "disk-cleaner" passes, while
		// "Disk" or "tool2" throws. The slug becomes the folder name, and reads require every
		// entry to carry it.
		if (string.IsNullOrWhiteSpace(productSlug) || productSlug.Length > 40 || productSlug.Any(c => c is not (>= 'a' and <= 'z' or '-'))) throw new ArgumentException("Use a lowercase product identifier.", nameof(productSlug));
		_productSlug = productSlug;
		// A full path is needed because ValidateExportDestination compares destinations against
		// this directory by prefix.
		_directory = Path.GetFullPath(storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelviLin", productSlug));
		_historyPath = Path.Combine(_directory, "activity-history.json");
		ValidateLocalPath(_directory);
	}

	/// <summary>Read retained activity newest first. A missing journal is an empty history; any unreadable journal is preserved untouched.</summary>
	public Task<IReadOnlyList<ActivityEntry>> ReadAsync(CancellationToken token = default) => ReadCoreAsync(token);

	/// <summary>Append a bounded operation summary and atomically retain the newest entries.</summary>
	public async Task<ActivityEntry> AppendAsync(string operation, string outcome, string summary, int itemCount = 0, long byteCount = 0, CancellationToken token = default)
	{
		operation = ValidateText(operation, 100, nameof(operation));
		outcome = ValidateText(outcome, 80, nameof(outcome));
		summary = ValidateText(summary, 1200, nameof(summary));
		if (itemCount < 0 || byteCount < 0) throw new ArgumentOutOfRangeException(nameof(itemCount));
		token.ThrowIfCancellationRequested();
		// The folder is checked before it is created and again afterwards, once it exists and its
		// attributes can be read.
		ValidateLocalPath(_directory);
		Directory.CreateDirectory(_directory);
		ValidateLocalPath(_directory);
		// The lock stays held until the method returns, so two appenders sharing the lock file
		// cannot interleave their read, prepend and write. ReadAsync does not take this lock.
		await using var journalLock = await AcquireLockAsync(token).ConfigureAwait(false);
		// If the existing journal is invalid, this throws and the append fails without touching
		// the file.
		var entries = await ReadCoreAsync(token).ConfigureAwait(false);
		var entry = new ActivityEntry(Guid.NewGuid(), DateTime.UtcNow, _productSlug, operation, outcome, summary, itemCount, byteCount);
		// With 500 stored entries, the new one goes first and the oldest is dropped, so 501
		// becomes 500.
		var trimmed = new[] { entry }.Concat(entries).Take(MaximumEntries).ToArray();
		await WriteAtomicallyAsync(_historyPath, JsonSerializer.SerializeToUtf8Bytes(trimmed, JsonOptions), token).ConfigureAwait(false);
		return entry;
	}

	/// <summary>Export a newest-first activity report to a local file. Existing files are replaced only through an atomic local replacement.</summary>
	public async Task ExportJsonAsync(string destination, CancellationToken token = default)
	{
		destination = ValidateExportDestination(destination);
		var entries = await ReadCoreAsync(token).ConfigureAwait(false);
		var report = new { SchemaVersion = 1, ExportedAtUtc = DateTime.UtcNow, ProductSlug = _productSlug, Entries = entries };
		await WriteAtomicallyAsync(destination, JsonSerializer.SerializeToUtf8Bytes(report, JsonOptions), token).ConfigureAwait(false);
	}

	/// <summary>Export a UTF-8 CSV report. User text is CSV-escaped and leading formula characters are neutralized.</summary>
	public async Task ExportCsvAsync(string destination, CancellationToken token = default)
	{
		destination = ValidateExportDestination(destination);
		var entries = await ReadCoreAsync(token).ConfigureAwait(false);
		var csv = new StringBuilder("Id,OccurredAtUtc,ProductSlug,Operation,Outcome,Summary,ItemCount,ByteCount\r\n");
		foreach (var entry in entries)
		{
			token.ThrowIfCancellationRequested();
			// Dates use the invariant round-trip "O" format. Every field, numbers included, goes
			// through CsvCell.
			csv.AppendJoin(',', new[] {
				entry.Id.ToString(), entry.OccurredAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture), entry.ProductSlug, entry.Operation, entry.Outcome,
				entry.Summary, entry.ItemCount.ToString(System.Globalization.CultureInfo.InvariantCulture), entry.ByteCount.ToString(System.Globalization.CultureInfo.InvariantCulture) }.Select(CsvCell));
			csv.Append("\r\n");
		}
		await WriteAtomicallyAsync(destination, Encoding.UTF8.GetBytes(csv.ToString()), token).ConfigureAwait(false);
	}

	/// <summary>
	/// Validates the path, treats a missing file as empty, limits the size, deserializes, checks
	/// every entry against the same limits AppendAsync enforces, then sorts by OccurredAtUtc
	/// descending.
	/// </summary>
	private async Task<IReadOnlyList<ActivityEntry>> ReadCoreAsync(CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		ValidateLocalPath(_historyPath);
		if (!File.Exists(_historyPath)) return [];
		// Read and delete sharing let other readers open the file and let a writer move a
		// replacement over it while this stream is open.
		await using var stream = new FileStream(_historyPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 16384, FileOptions.Asynchronous | FileOptions.SequentialScan);
		if (stream.Length > MaximumFileBytes) throw new InvalidDataException("The local activity journal is too large to open safely.");
		List<ActivityEntry>? entries;
		try { entries = await JsonSerializer.DeserializeAsync<List<ActivityEntry>>(stream, JsonOptions, token).ConfigureAwait(false); }
		catch (JsonException ex) { throw new InvalidDataException("The local activity journal could not be read. It has been preserved.", ex); }
		if (entries is null || entries.Count > MaximumEntries || entries.Any(x => x is null || x.Id == Guid.Empty || x.ProductSlug != _productSlug || x.ItemCount < 0 || x.ByteCount < 0 || !ValidText(x.Operation, 100) || !ValidText(x.Outcome, 80) || !ValidText(x.Summary, 1200)))
			throw new InvalidDataException("The local activity journal contains invalid entries. It has been preserved.");
		return entries.OrderByDescending(x => x.OccurredAtUtc).ToArray();
	}

	private async Task<FileStream> AcquireLockAsync(CancellationToken token)
	{
		var lockPath = Path.Combine(_directory, "activity-history.lock");
		var started = Environment.TickCount64;
		while (true)
		{
			token.ThrowIfCancellationRequested();
			ValidateLocalPath(lockPath);
			// FileShare.None makes this handle exclusive. While another process or store holds it,
			// opening throws IOException, and the loop retries every 25 ms.
			try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous); }
			catch (IOException) when (Environment.TickCount64 - started < 5000) { await Task.Delay(25, token).ConfigureAwait(false); }
		}
	}

	private string ValidateExportDestination(string destination)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(destination);
		destination = Path.GetFullPath(destination);
		ValidateLocalPath(destination);
		// The journal is replaced atomically and can never be an export destination.
		if (destination.Equals(_directory, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(_directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			throw new IOException("Save exported reports outside the application's activity storage folder.");
		var directory = Path.GetDirectoryName(destination);
		// For a bare root, GetDirectoryName yields null, Directory.Exists returns false, and this
		// throws.
		if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Choose an existing folder for the report.");
		return destination;
	}

	private static async Task WriteAtomicallyAsync(string destination, byte[] content, CancellationToken token)
	{
		ValidateLocalPath(destination);
		// The temporary file sits in the destination's own folder, so the final move is a rename
		// within one volume.
		var temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".welvilin-report-" + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16384, FileOptions.Asynchronous | FileOptions.WriteThrough))
			{ await stream.WriteAsync(content, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); }
			token.ThrowIfCancellationRequested();
			ValidateLocalPath(destination);
			// Readers see either the old file or the complete new one. If writing or cancellation
			// fails before this point, finally removes the temporary file and the destination is
			// left unchanged.
			File.Move(temporary, destination, overwrite: true);
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	private static string ValidateText(string value, int maximumLength, string parameter)
	{
		if (!ValidText(value, maximumLength)) throw new ArgumentException($"Provide text between 1 and {maximumLength} characters without null characters.", parameter);
		// Length is checked before trimming and the trimmed text is stored, so "  copy  " is saved
		// as "copy".
		return value.Trim();
	}

	private static bool ValidText(string value, int maximumLength) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && !value.Contains('\0');

	private static string CsvCell(string value)
	{
		var trimmedStart = value.TrimStart();
		// An apostrophe is prefixed when the first non-space character is =, +, - or @, or the raw
		// first character is a tab, CR or LF. For example, "=SUM(A1)" becomes "'=SUM(A1)".
		if (trimmedStart.Length > 0 && trimmedStart[0] is '=' or '+' or '-' or '@' || value.Length > 0 && value[0] is '\t' or '\r' or '\n') value = "'" + value;
		// Every cell is quoted and inner quotes are doubled, so a"b becomes "a""b".
		return "\"" + value.Replace("\"", "\"\"") + "\"";
	}

	private static void ValidateLocalPath(string path)
	{
		// UNC paths starting with \\ and mapped network drives are both refused.
		if (path.StartsWith("\\\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
			throw new IOException("Activity records and reports must use local folders.");
		// Walks from the path up through each parent. Parts that do not exist yet are skipped, and
		// any existing part with the reparse-point attribute fails the check.
		for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current.TrimEnd(Path.DirectorySeparatorChar)))
		{
			if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
				throw new IOException("Linked activity storage and report paths are not supported.");
		}
	}
}

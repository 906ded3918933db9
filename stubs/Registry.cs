// Stand-in for the Windows registry (Microsoft.Win32), compiled into the library only when it is
// built off Windows, where the framework's registry throws PlatformNotSupportedException. It holds
// only the members that the library calls. Its data is the JSON file named by the environment
// variable STUB_REGISTRY, read afresh at each OpenBaseKey: each top-level name is a full key path
// that starts with the hive's name, holding an object of value names and values (a string, or a
// number that reads as int where it fits, else as long). No variable or no file: an empty registry.
using System.Text.Json;

namespace Microsoft.Win32;

internal enum RegistryHive { LocalMachine, CurrentUser }

internal enum RegistryView { Registry64, Registry32 }

internal enum RegistryValueOptions { None, DoNotExpandEnvironmentNames }

internal sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, object>> _keys;
    private readonly string _path;
    private readonly bool _wow64;

    private RegistryKey(Dictionary<string, Dictionary<string, object>> keys, string path, bool wow64)
    {
        _keys = keys; _path = path; _wow64 = wow64;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        var file = Environment.GetEnvironmentVariable("STUB_REGISTRY");
        if (!string.IsNullOrEmpty(file) && File.Exists(file))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            foreach (var key in document.RootElement.EnumerateObject())
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var value in key.Value.EnumerateObject())
                    values[value.Name] = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString()! : value.Value.TryGetInt32(out var dword) ? dword : value.Value.GetInt64();
                keys[key.Name.TrimEnd('\\')] = values;
            }
        }
        // 64-bit Windows shows 32-bit programs SOFTWARE\WOW6432Node under LocalMachine as SOFTWARE.
        return new(keys, hive.ToString(), hive == RegistryHive.LocalMachine && view == RegistryView.Registry32);
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = _path + "\\" + name.Trim('\\');
        const string software = @"LocalMachine\SOFTWARE";
        if (_wow64 && IsAtOrBelow(path, software) && !IsAtOrBelow(path, software + @"\WOW6432Node")) path = software + @"\WOW6432Node" + path[software.Length..];
        return _keys.Keys.Any(k => IsAtOrBelow(k, path)) ? new RegistryKey(_keys, path, _wow64) : null;
    }

    public string[] GetSubKeyNames() =>
        _keys.Keys.Where(k => k.Length > _path.Length + 1 && IsAtOrBelow(k, _path))
            .Select(k => k[(_path.Length + 1)..].Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public string[] GetValueNames() => _keys.TryGetValue(_path, out var values) ? values.Keys.ToArray() : [];

    public object? GetValue(string? name) => GetValue(name, null, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options) =>
        _keys.TryGetValue(_path, out var values) && values.TryGetValue(name ?? "", out var value) ? value : defaultValue;

    public void Dispose() { }

    private static bool IsAtOrBelow(string path, string key) =>
        path.Equals(key, StringComparison.OrdinalIgnoreCase) || path.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase);
}

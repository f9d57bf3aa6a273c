// Stand-in for the Windows registry (Microsoft.Win32.Registry), which .NET has only on Windows.
// Keys and values are held in memory for the life of the process; only the members that SystemCare
// calls are here. Key names ignore case, as on Windows; each hive is one tree whatever the view.
namespace Microsoft.Win32;

public enum RegistryHive
{
    ClassesRoot = unchecked((int)0x80000000),
    CurrentUser = unchecked((int)0x80000001),
    LocalMachine = unchecked((int)0x80000002),
    Users = unchecked((int)0x80000003),
    CurrentConfig = unchecked((int)0x80000005)
}

public enum RegistryView
{
    Default = 0,
    Registry64 = 0x0100,
    Registry32 = 0x0200
}

public enum RegistryValueKind
{
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11
}

[Flags]
public enum RegistryValueOptions
{
    None = 0,
    DoNotExpandEnvironmentNames = 1
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
    public static readonly RegistryKey ClassesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
    public static readonly RegistryKey Users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
}

public sealed class RegistryKey : IDisposable
{
    private sealed class Node
    {
        public readonly Dictionary<string, Node> SubKeys = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, (object Data, RegistryValueKind Kind)> Values = new(StringComparer.OrdinalIgnoreCase);
        public bool Deleted;
    }

    private static readonly object Sync = new();
    private static readonly Dictionary<RegistryHive, Node> Hives = new();

    private readonly Node _node;
    private readonly bool _writable;

    private RegistryKey(Node node, string name, bool writable)
    {
        _node = node;
        Name = name;
        _writable = writable;
    }

    public string Name { get; }

    public int SubKeyCount { get { lock (Sync) return Live().SubKeys.Count; } }

    public int ValueCount { get { lock (Sync) return Live().Values.Count; } }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        var name = hKey switch
        {
            RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
            RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
            RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
            RegistryHive.Users => "HKEY_USERS",
            RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
            _ => throw new ArgumentException("Unknown registry hive.", nameof(hKey))
        };
        lock (Sync)
        {
            if (!Hives.TryGetValue(hKey, out var root)) Hives[hKey] = root = new Node();
            return new RegistryKey(root, name, true);
        }
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        lock (Sync)
        {
            var node = Live();
            foreach (var part in Split(name))
            {
                if (!node.SubKeys.TryGetValue(part, out var child)) return null;
                node = child;
            }
            return new RegistryKey(node, Join(name), writable);
        }
    }

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        lock (Sync)
        {
            var node = Live();
            var parts = Split(subkey);
            // A read-only key may still open a subkey that already exists here, while .NET throws
            // UnauthorizedAccessException for any CreateSubKey on a read-only key, whether or not
            // the subkey exists.
            if (parts.Any(p => !node.SubKeys.ContainsKey(p))) CheckWritable();
            foreach (var part in parts)
            {
                if (!node.SubKeys.TryGetValue(part, out var child)) node.SubKeys[part] = child = new Node();
                node = child;
            }
            return new RegistryKey(node, Join(subkey), writable);
        }
    }

    public string[] GetSubKeyNames()
    {
        lock (Sync) return Live().SubKeys.Keys.ToArray();
    }

    public string[] GetValueNames()
    {
        lock (Sync) return Live().Values.Keys.ToArray();
    }

    public object? GetValue(string? name) => GetValue(name, null, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue) => GetValue(name, defaultValue, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
    {
        lock (Sync)
        {
            if (!Live().Values.TryGetValue(name ?? string.Empty, out var value)) return defaultValue;
            return value.Data switch
            {
                string text when value.Kind == RegistryValueKind.ExpandString &&
                                 !options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames)
                    => Environment.ExpandEnvironmentVariables(text),
                byte[] bytes => bytes.ToArray(),
                string[] lines => lines.ToArray(),
                var data => data
            };
        }
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        lock (Sync)
        {
            if (!Live().Values.TryGetValue(name ?? string.Empty, out var value))
                throw new IOException("The specified registry value does not exist.");
            return value.Kind;
        }
    }

    public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (valueKind == RegistryValueKind.Unknown)
        {
            valueKind = value switch
            {
                int => RegistryValueKind.DWord,
                byte[] => RegistryValueKind.Binary,
                string[] => RegistryValueKind.MultiString,
                _ => RegistryValueKind.String
            };
        }

        object data = valueKind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => value.ToString() ?? string.Empty,
            RegistryValueKind.DWord => value is uint u ? unchecked((int)u) : Convert.ToInt32(value),
            RegistryValueKind.QWord => value is ulong ul ? unchecked((long)ul) : Convert.ToInt64(value),
            RegistryValueKind.MultiString => ((string[])value).ToArray(),
            RegistryValueKind.Binary or RegistryValueKind.None => ((byte[])value).ToArray(),
            _ => throw new ArgumentException("Unsupported registry value kind.", nameof(valueKind))
        };

        lock (Sync)
        {
            var node = Live();
            CheckWritable();
            node.Values[name ?? string.Empty] = (data, valueKind);
        }
    }

    public void DeleteValue(string name) => DeleteValue(name, true);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        lock (Sync)
        {
            var node = Live();
            CheckWritable();
            if (!node.Values.Remove(name ?? string.Empty) && throwOnMissingValue)
                throw new ArgumentException("No value exists with that name.", nameof(name));
        }
    }

    public void DeleteSubKeyTree(string subkey) => DeleteSubKeyTree(subkey, true);

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        lock (Sync)
        {
            var parent = Live();
            CheckWritable();
            var parts = Split(subkey);
            if (parts.Length == 0) throw new ArgumentException("Cannot delete a registry hive's subtree.", nameof(subkey));
            foreach (var part in parts[..^1])
            {
                if (!parent.SubKeys.TryGetValue(part, out parent!)) break;
            }
            if (parent == null || !parent.SubKeys.Remove(parts[^1], out var removed))
            {
                if (throwOnMissingSubKey) throw new ArgumentException("The specified subkey does not exist.", nameof(subkey));
                return;
            }
            MarkDeleted(removed);
        }
    }

    /// <summary>
    /// Close and Dispose do nothing here, and the key stays usable after them, unlike .NET, where a
    /// closed or disposed key throws ObjectDisposedException on later use.
    /// </summary>
    public void Close() { }

    public void Dispose() { }

    public override string ToString() => Name;

    private static void MarkDeleted(Node node)
    {
        node.Deleted = true;
        foreach (var child in node.SubKeys.Values) MarkDeleted(child);
    }

    private Node Live()
    {
        if (_node.Deleted) throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        return _node;
    }

    private void CheckWritable()
    {
        if (!_writable) throw new UnauthorizedAccessException($"Cannot write to the registry key {Name}.");
    }

    private static string[] Split(string path) => path.Split('\\', StringSplitOptions.RemoveEmptyEntries);

    private string Join(string path) => Split(path).Aggregate(Name, (name, part) => name + "\\" + part);
}

using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace SystemCare.Core.Helpers;

/// <summary>
/// Registry operations on full key paths, written as HKEY_CURRENT_USER\... or in the short form
/// HKCU\...; failures come back as false or empty rather than as exceptions. Backups use the .reg
/// text format of the Windows registry editor.
/// </summary>
public static class RegistryHelper
{
    private const string RegFileHeader = "Windows Registry Editor Version 5.00";

    /// <summary>
    /// Top-level SOFTWARE keys that belong to Windows itself and are never offered for removal.
    /// </summary>
    private static readonly string[] ProtectedSoftwareKeys =
    [
        "Microsoft", "Classes", "Policies", "WOW6432Node", "Clients", "RegisteredApplications", "Windows", "ODBC"
    ];

    public static bool KeyExists(string keyPath)
    {
        try
        {
            using var key = OpenKey(keyPath);
            return key != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a key by its full path; null when the hive is unknown or the key does not exist.
    /// </summary>
    public static RegistryKey? OpenKey(string keyPath, bool writable = false)
    {
        var (root, subPath) = SplitPath(keyPath);
        return root?.OpenSubKey(subPath, writable);
    }

    public static IEnumerable<string> EnumerateSubKeys(string keyPath)
    {
        try
        {
            using var key = OpenKey(keyPath);
            return key?.GetSubKeyNames() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// A hive root, a key directly under it, and Windows' own keys under SOFTWARE are protected.
    /// </summary>
    public static bool IsKeyProtected(string keyPath)
    {
        var (root, subPath) = SplitPath(keyPath);
        if (root == null)
            return true;

        var parts = subPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return true;

        // HKLM\SOFTWARE\WOW6432Node\X is judged like HKLM\SOFTWARE\X.
        var index = parts.Length > 2 && parts[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        return parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) &&
               ProtectedSoftwareKeys.Contains(parts[index], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes a key with its subkeys; a key that is already gone counts as deleted.
    /// </summary>
    public static bool SafeDeleteKey(string keyPath)
    {
        try
        {
            var (root, subPath) = SplitPath(keyPath);
            if (root == null || subPath.Length == 0)
                return false;

            root.DeleteSubKeyTree(subPath, false);
            return !KeyExists(keyPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes one value; a value that is already gone counts as deleted, a missing key does not.
    /// </summary>
    public static bool SafeDeleteValue(string keyPath, string valueName)
    {
        try
        {
            using var key = OpenKey(keyPath, true);
            if (key == null)
                return false;

            key.DeleteValue(valueName, false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the key, its values and all its subkeys to a .reg file.
    /// </summary>
    public static bool ExportKey(string keyPath, string filePath)
    {
        try
        {
            using var key = OpenKey(keyPath);
            if (key == null)
                return false;

            var text = new StringBuilder(RegFileHeader).AppendLine().AppendLine();
            WriteKey(key, text);
            File.WriteAllText(filePath, text.ToString(), Encoding.Unicode);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a .reg file and writes its keys and values back, creating keys as needed; [-KEY] and
    /// "name"=- lines delete.
    /// </summary>
    public static bool ImportKey(string filePath)
    {
        try
        {
            var lines = JoinContinuedLines(File.ReadAllLines(filePath));
            if (lines.Count == 0 || !lines[0].Trim().Equals(RegFileHeader, StringComparison.Ordinal))
                return false;

            RegistryKey? current = null;
            try
            {
                foreach (var rawLine in lines.Skip(1))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith(';'))
                        continue;

                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        current?.Dispose();
                        current = null;
                        var path = line[1..^1];
                        if (path.StartsWith('-'))
                        {
                            SafeDeleteKey(path[1..]);
                            continue;
                        }

                        var (root, subPath) = SplitPath(path);
                        if (root == null)
                            return false;
                        current = root.CreateSubKey(subPath, true);
                        continue;
                    }

                    if (current == null)
                        return false;

                    var (name, rest) = ReadValueName(line);
                    if (rest == "-")
                        current.DeleteValue(name, false);
                    else
                    {
                        var (data, kind) = ParseData(rest);
                        current.SetValue(name, data, kind);
                    }
                }
            }
            finally
            {
                current?.Dispose();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static (RegistryKey? Root, string SubPath) SplitPath(string keyPath)
    {
        var path = keyPath.Trim().Trim('\\');
        var separator = path.IndexOf('\\');
        var hive = separator < 0 ? path : path[..separator];
        var subPath = separator < 0 ? string.Empty : path[(separator + 1)..].Trim('\\');

        RegistryKey? root = hive.ToUpperInvariant() switch
        {
            "HKEY_CURRENT_USER" or "HKCU" => Microsoft.Win32.Registry.CurrentUser,
            "HKEY_LOCAL_MACHINE" or "HKLM" => Microsoft.Win32.Registry.LocalMachine,
            "HKEY_CLASSES_ROOT" or "HKCR" => Microsoft.Win32.Registry.ClassesRoot,
            "HKEY_USERS" or "HKU" => Microsoft.Win32.Registry.Users,
            _ => null
        };
        return (root, subPath);
    }

    private static void WriteKey(RegistryKey key, StringBuilder text)
    {
        text.Append('[').Append(key.Name).AppendLine("]");
        foreach (var name in key.GetValueNames())
        {
            text.Append(name.Length == 0 ? "@" : Quote(name)).Append('=');
            var data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (key.GetValueKind(name))
            {
                case RegistryValueKind.String:
                    text.Append(Quote(data?.ToString() ?? string.Empty));
                    break;
                case RegistryValueKind.DWord:
                    text.Append("dword:").Append(unchecked((uint)Convert.ToInt32(data)).ToString("x8"));
                    break;
                case RegistryValueKind.QWord:
                    text.Append("hex(b):").Append(Hex(BitConverter.GetBytes(Convert.ToInt64(data))));
                    break;
                case RegistryValueKind.ExpandString:
                    text.Append("hex(2):").Append(Hex(Encoding.Unicode.GetBytes((data?.ToString() ?? string.Empty) + "\0")));
                    break;
                case RegistryValueKind.MultiString:
                    var joined = string.Concat(((string[]?)data ?? []).Select(s => s + "\0")) + "\0";
                    text.Append("hex(7):").Append(Hex(Encoding.Unicode.GetBytes(joined)));
                    break;
                default:
                    text.Append("hex:").Append(Hex(data as byte[] ?? []));
                    break;
            }
            text.AppendLine();
        }
        text.AppendLine();

        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName);
            if (subKey != null)
                WriteKey(subKey, text);
        }
    }

    private static string Quote(string text)
    {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static string Hex(byte[] bytes)
    {
        return string.Join(",", bytes.Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Splits `"name"=data` (or `@=data`) into the unescaped name and the text after '='.
    /// </summary>
    private static (string Name, string Data) ReadValueName(string line)
    {
        if (line.StartsWith("@="))
            return (string.Empty, line[2..]);

        var (name, end) = ReadQuoted(line, 0);
        return (name, line[(end + 1)..].TrimStart().TrimStart('=').Trim());
    }

    /// <summary>
    /// Reads the quoted string that starts at <paramref name="start"/>; returns its text and the
    /// index of its closing quote.
    /// </summary>
    private static (string Text, int End) ReadQuoted(string line, int start)
    {
        var text = new StringBuilder();
        for (var i = start + 1; i < line.Length; i++)
        {
            if (line[i] == '\\' && i + 1 < line.Length)
                text.Append(line[++i]);
            else if (line[i] == '"')
                return (text.ToString(), i);
            else
                text.Append(line[i]);
        }
        throw new FormatException("Unterminated string in .reg file: " + line);
    }

    private static (object Data, RegistryValueKind Kind) ParseData(string data)
    {
        if (data.StartsWith('"'))
            return (ReadQuoted(data, 0).Text, RegistryValueKind.String);

        if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            return (unchecked((int)uint.Parse(data[6..], NumberStyles.HexNumber)), RegistryValueKind.DWord);

        var colon = data.IndexOf(':');
        var type = colon < 0 ? string.Empty : data[..colon].ToLowerInvariant();
        var bytes = colon < 0 || colon == data.Length - 1
            ? []
            : data[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber)).ToArray();

        return type switch
        {
            "hex" => (bytes, RegistryValueKind.Binary),
            "hex(b)" => (BitConverter.ToInt64(bytes.Concat(new byte[8]).Take(8).ToArray()), RegistryValueKind.QWord),
            "hex(2)" => (Encoding.Unicode.GetString(bytes).TrimEnd('\0'), RegistryValueKind.ExpandString),
            "hex(7)" => (Encoding.Unicode.GetString(bytes).TrimEnd('\0') is { Length: > 0 } lines ? lines.Split('\0') : Array.Empty<string>(),
                RegistryValueKind.MultiString),
            _ => throw new FormatException("Unsupported value in .reg file: " + data)
        };
    }

    /// <summary>
    /// The registry editor breaks long hex data over lines that end with a backslash.
    /// </summary>
    private static List<string> JoinContinuedLines(string[] lines)
    {
        var joined = new List<string>();
        var pending = new StringBuilder();
        foreach (var line in lines)
        {
            var trimmed = pending.Length > 0 ? line.Trim() : line;
            if (trimmed.EndsWith('\\') && !trimmed.TrimStart().StartsWith('['))
            {
                pending.Append(trimmed[..^1]);
                continue;
            }
            joined.Add(pending.Append(trimmed).ToString());
            pending.Clear();
        }
        if (pending.Length > 0)
            joined.Add(pending.ToString());
        return joined;
    }
}

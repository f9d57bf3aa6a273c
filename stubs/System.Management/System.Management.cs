// Stand-in for WMI's System.Management (ManagementClass, ManagementObjectSearcher, ...) on machines
// without Windows. Only what HardwareInfo calls: the Win32_Processor class (Name, NumberOfCores) and
// Win32_PhysicalMemory (Capacity), read from this machine's /proc/cpuinfo and /proc/meminfo.
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementScope
{
}

public class ObjectQuery
{
    public ObjectQuery(string queryString) => QueryString = queryString;

    public string QueryString { get; }
}

public class PropertyData
{
    internal PropertyData(object? value) => Value = value;

    public object? Value { get; }
}

public class PropertyDataCollection
{
    private readonly Dictionary<string, object?> values;

    internal PropertyDataCollection(Dictionary<string, object?> values) => this.values = values;

    public PropertyData this[string propertyName] => new(values[propertyName]);
}

public class ManagementObject
{
    internal ManagementObject(Dictionary<string, object?> values) => Properties = new PropertyDataCollection(values);

    public PropertyDataCollection Properties { get; }

    public object? this[string propertyName] => Properties[propertyName].Value;
}

public class ManagementObjectCollection : IEnumerable
{
    private readonly List<ManagementObject> objects;

    internal ManagementObjectCollection(List<ManagementObject> objects) => this.objects = objects;

    public IEnumerator GetEnumerator() => objects.GetEnumerator();
}

public class ManagementClass
{
    private readonly string className;

    public ManagementClass(string path) => className = path;

    public ManagementObjectCollection GetInstances() => Wmi.Instances(className, null);
}

public class ManagementObjectSearcher
{
    private readonly ObjectQuery query;

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) => this.query = query;

    // Reads "SELECT a, b FROM Class" (or "SELECT * FROM Class") and keeps only the selected properties.
    public ManagementObjectCollection Get()
    {
        var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new NotSupportedException("Query not understood: " + query.QueryString);
        var selected = match.Groups[1].Value.Trim();
        return Wmi.Instances(match.Groups[2].Value, selected == "*" ? null : selected.Split(',', StringSplitOptions.TrimEntries));
    }
}

internal static class Wmi
{
    public static ManagementObjectCollection Instances(string className, string[]? selected)
    {
        var rows = className.ToLowerInvariant() switch
        {
            "win32_processor" => Processors(),
            "win32_physicalmemory" => PhysicalMemory(),
            _ => throw new NotSupportedException("WMI class not stood in: " + className),
        };
        var objects = rows.Select(row => new ManagementObject(selected == null ? row
            : row.Where(p => selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value))).ToList();
        return new ManagementObjectCollection(objects);
    }

    // One instance per processor package ("physical id"; Arm kernels give none, so one package).
    private static IEnumerable<Dictionary<string, object?>> Processors()
    {
        var blocks = File.ReadAllText("/proc/cpuinfo").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(block => block.Split('\n').Select(line => line.Split(':', 2)).Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()))
            .ToList();
        var cpus = blocks.Where(b => b.ContainsKey("processor")).ToList();
        string? Field(Dictionary<string, string> cpu, string key) =>
            cpu.GetValueOrDefault(key) ?? blocks.Select(b => b.GetValueOrDefault(key)).FirstOrDefault(v => v != null);

        foreach (var package in cpus.GroupBy(cpu => cpu.GetValueOrDefault("physical id")))
        {
            var cpu = package.First();
            // x86 has "model name"; older Arm kernels say "Processor", others "cpu model", "cpu" or "uarch";
            // else the Arm implementer and part codes, as lscpu shows them when it has no name for them.
            var name = new[] { "model name", "Processor", "cpu model", "cpu", "uarch" }.Select(key => Field(cpu, key)).FirstOrDefault(v => !string.IsNullOrEmpty(v))
                ?? $"{RuntimeInformation.OSArchitecture} processor, implementer {Field(cpu, "CPU implementer")}, part {Field(cpu, "CPU part")}";
            // "cpu cores" counts the package's cores; without it, count distinct core ids, else the processors.
            var cores = uint.TryParse(Field(cpu, "cpu cores"), out var n) ? n
                : (uint)package.Select(c => c.GetValueOrDefault("core id") ?? c["processor"]).Distinct().Count();
            yield return new Dictionary<string, object?> { ["Name"] = name, ["NumberOfCores"] = cores };
        }
    }

    // The memory the kernel reports (MemTotal, in KiB) as one module of that capacity in bytes.
    private static IEnumerable<Dictionary<string, object?>> PhysicalMemory()
    {
        var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        var kib = ulong.Parse(line["MemTotal:".Length..].Trim().Split(' ')[0]);
        yield return new Dictionary<string, object?> { ["Capacity"] = kib * 1024 };
    }
}

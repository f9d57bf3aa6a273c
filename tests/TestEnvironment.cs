using System.Runtime.CompilerServices;
using Xunit;

// The services share process-wide state (the user's folders, the in-memory registry), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemCare.Tests;

/// <summary>
/// Points the user's folders (local and roaming application data, temp) at a folder of the tests'
/// own before any service reads them, so no test touches the real ones.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Directory.CreateTempSubdirectory("systemcare-tests-").FullName;
        Set("XDG_DATA_HOME", "local");
        Set("XDG_CONFIG_HOME", "roaming");
        Set("TMPDIR", "temp");
    }

    /// <summary>
    /// A new empty folder under the tests' own root.
    /// </summary>
    public static string NewFolder(string name)
    {
        return Directory.CreateDirectory(Path.Combine(Root, "work", $"{name}-{Guid.NewGuid():N}")).FullName;
    }

    private static void Set(string variable, string folder)
    {
        Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
    }
}

/// <summary>
/// Hands each report over at once, on the service's own thread (Progress&lt;T&gt; posts it later).
/// </summary>
internal sealed class SyncProgress<T>(Action<T> onReport) : IProgress<T>
{
    public void Report(T value) => onReport(value);
}

internal static class TestFiles
{
    /// <summary>
    /// Writes root/relative with <paramref name="size"/> bytes of <paramref name="fill"/>; zeros are
    /// written as a sparse file, so large sizes cost no disk space.
    /// </summary>
    public static string Write(string root, string relative, long size, byte fill = 0)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (fill != 0)
            File.WriteAllBytes(path, Enumerable.Repeat(fill, (int)size).ToArray());
        else
            using (var stream = File.Create(path))
                stream.SetLength(size);
        return path;
    }
}

using System.Collections.Concurrent;
using Microsoft.Win32;
using SystemCare.Core.Helpers;
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Registry;

public class RegistryCleanerServiceTests
{
    private const string Hkcu = "HKEY_CURRENT_USER";
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

    private static RegistryCleanerService NewService() => new(new BackupService());

    private static List<RegistryCategoryInfo> RegistryCategories() => NewService().GetCategories().ToList();

    [Fact]
    public async Task Scan_finds_a_dangling_Run_value_and_App_Path_and_clean_removes_them_after_a_backup()
    {
        var id = Guid.NewGuid().ToString("N");
        var folder = TestEnvironment.NewFolder("regclean");
        var program = Path.Combine(folder, "app.exe");
        File.WriteAllText(program, "");
        var missing = Path.Combine(folder, "gone", "app.exe");
        using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run))
        {
            run.SetValue($"Dangling{id}", $"{missing} /background");
            run.SetValue($"Valid{id}", $"\"{program}\" /min");
        }
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"{AppPaths}\{id}gone.exe").SetValue("", missing);
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"{AppPaths}\{id}valid.exe").SetValue("", program);
        var service = NewService();
        var progress = new ConcurrentQueue<RegistryScanProgress>();

        var scan = await service.ScanAsync(new RegistryScanOptions(), new SyncProgress<RegistryScanProgress>(progress.Enqueue));

        Assert.True(scan.Success, scan.ErrorMessage);
        var mine = scan.Issues.Where(i => (i.KeyPath + i.ValueName).Contains(id)).ToList();
        Assert.Equal(2, mine.Count);
        Assert.Contains(mine, i => i.KeyPath == $@"{Hkcu}\{Run}" && i.ValueName == $"Dangling{id}" && i.Category == RegistryIssueCategoryType.InvalidStartupEntry);
        Assert.Contains(mine, i => i.KeyPath == $@"{Hkcu}\{AppPaths}\{id}gone.exe" && i.Category == RegistryIssueCategoryType.InvalidAppPath);
        // Per-key reports arrive through the scanner's own Progress, so only the per-category ones are in order.
        Assert.Equal(RegistryCategories().Select(c => c.Name), progress.Where(p => p.CurrentKey == "").Select(p => p.CurrentCategory));
        Assert.Equal(RegistryCategories().Count, scan.TotalKeysScanned);

        var clean = await service.CleanAsync(mine);

        Assert.True(clean.Success, clean.ErrorMessage);
        Assert.Equal(2, clean.IssuesCleaned);
        Assert.NotEmpty(Directory.GetFiles(clean.BackupPath!, "*.reg"));
        using var after = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run)!;
        Assert.Null(after.GetValue($"Dangling{id}"));
        Assert.NotNull(after.GetValue($"Valid{id}"));
        Assert.False(RegistryHelper.KeyExists($@"{Hkcu}\{AppPaths}\{id}gone.exe"));
        Assert.True(RegistryHelper.KeyExists($@"{Hkcu}\{AppPaths}\{id}valid.exe"));
    }

    [Fact]
    public async Task A_category_switched_off_is_not_scanned()
    {
        var id = Guid.NewGuid().ToString("N");
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run).SetValue(id, Path.Combine(TestEnvironment.NewFolder("off"), "gone.exe"));
        var progress = new ConcurrentQueue<RegistryScanProgress>();

        // Services share the startup switch, so both drop out.
        var scan = await NewService().ScanAsync(new RegistryScanOptions { ScanInvalidStartupEntries = false },
            new SyncProgress<RegistryScanProgress>(progress.Enqueue));

        Assert.DoesNotContain(scan.Issues, i => i.ValueName == id);
        Assert.Equal(RegistryCategories().Count - 2, scan.TotalKeysScanned);
        Assert.DoesNotContain(progress, p => p.CurrentCategory is "Startup Entries" or "Services");
        Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run, true)!.DeleteValue(id);
    }

    [Fact]
    public async Task A_user_file_type_whose_program_type_stands_only_in_the_machine_classes_is_valid()
    {
        var id = Guid.NewGuid().ToString("N");
        Microsoft.Win32.Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Classes\{id}.Machine");
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Classes\.{id}a").SetValue("", $"{id}.Machine");
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Classes\.{id}b").SetValue("", $"{id}.Nowhere");

        var scan = await NewService().ScanAsync(new RegistryScanOptions());

        var issue = Assert.Single(scan.Issues, i => i.KeyPath.Contains(id));
        Assert.Equal(($@"{Hkcu}\SOFTWARE\Classes\.{id}b", RegistryIssueCategoryType.InvalidFileAssociation), (issue.KeyPath, issue.Category));
    }

    [Theory]
    [InlineData("(Default)", false)]
    [InlineData("", false)]
    [InlineData("Entry", true)]
    public async Task Clean_deletes_the_key_for_a_default_or_unnamed_value_and_only_the_value_otherwise(string valueName, bool keyStays)
    {
        var path = $@"SOFTWARE\SystemCareTests\{Guid.NewGuid():N}";
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
        {
            key.SetValue("", "default");
            key.SetValue("Entry", "value");
            key.CreateSubKey("Child");
        }

        var clean = await NewService().CleanAsync([new RegistryIssueInfo { KeyPath = $@"{Hkcu}\{path}", ValueName = valueName }]);

        Assert.Equal(1, clean.IssuesCleaned);
        Assert.Equal(keyStays, RegistryHelper.KeyExists($@"{Hkcu}\{path}"));
        if (keyStays)
            Assert.Equal(["", "Child"], [.. Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path)!.GetValueNames(), .. Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path)!.GetSubKeyNames()]);
    }

    [Fact]
    public void The_reg_file_round_trip_keeps_every_value_kind()
    {
        var path = $@"SOFTWARE\SystemCareTests\{Guid.NewGuid():N}";
        var values = new (string Name, object Data, RegistryValueKind Kind)[]
        {
            ("", @"C:\Program Files\A ""quoted"" app\a.exe", RegistryValueKind.String),
            ("Expand \"name\"", @"%SystemRoot%\system32", RegistryValueKind.ExpandString),
            ("DWord", -2, RegistryValueKind.DWord),
            ("QWord", long.MinValue + 5, RegistryValueKind.QWord),
            ("Binary", new byte[] { 0, 1, 0xfe, 0xff }, RegistryValueKind.Binary),
            ("Multi", new[] { "one", "", "three" }, RegistryValueKind.MultiString),
            ("Empty multi", Array.Empty<string>(), RegistryValueKind.MultiString),
        };
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
        {
            foreach (var (name, data, kind) in values)
                key.SetValue(name, data, kind);
            key.CreateSubKey(@"Sub\Deeper").SetValue("x", 1);
        }
        var file = Path.Combine(TestEnvironment.NewFolder("reg"), "key.reg");

        Assert.True(RegistryHelper.ExportKey($@"HKCU\{path}", file));
        Assert.True(RegistryHelper.SafeDeleteKey($@"{Hkcu}\{path}"));
        Assert.True(RegistryHelper.ImportKey(file));

        using var restored = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path)!;
        foreach (var (name, data, kind) in values)
        {
            Assert.Equal(kind, restored.GetValueKind(name));
            Assert.Equal(data, restored.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        }
        Assert.Equal(1, Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"{path}\Sub\Deeper")!.GetValue("x"));
    }
}

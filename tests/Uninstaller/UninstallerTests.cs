using Microsoft.Win32;
using SystemCare.Core.Helpers;
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Uninstaller;

// A program "installed" in a folder of the test's own, with an Uninstall entry under HKCU and a
// shell script as its uninstaller, the way the WPF app's Uninstaller screen drives the services.
public class UninstallerTests
{
    private static readonly RegistryKey User = Microsoft.Win32.Registry.CurrentUser;
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly LeftoverScanner scanner = new();
    private readonly UninstallerService service;
    private readonly string name = $"Acme Tool {Guid.NewGuid():N}"[..18];
    private readonly string installFolder = TestEnvironment.NewFolder("AcmeTool");

    public UninstallerTests() => service = new UninstallerService(scanner);

    [Fact]
    public async Task Lists_uninstalls_through_the_programs_uninstaller_and_removes_the_leftovers()
    {
        var id = Install($"\"{Script(installFolder, "uninstall.sh", $"rm -r '{installFolder}'")}\" /S");
        var appData = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name.Replace(" ", ""))).FullName;
        File.WriteAllText(Path.Combine(appData, "settings.ini"), "x=1");
        User.CreateSubKey(@"SOFTWARE\" + name).SetValue("Path", installFolder);

        var program = Assert.Single(await service.GetInstalledProgramsAsync(), p => p.Id == id);
        Assert.Equal((name, "Acme", "1.2.3", 2048L, installFolder), (program.Name, program.Publisher, program.Version, program.EstimatedSize, program.InstallLocation));

        var result = await service.UninstallProgramAsync(id);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.False(Directory.Exists(installFolder));

        var leftovers = (await service.ScanForLeftoversAsync(name, installFolder)).ToList();
        Assert.Contains(leftovers, l => l.Type == LeftoverItemType.Folder && l.Path == appData && l.Size == 3);
        Assert.Contains(leftovers, l => l.Type == LeftoverItemType.RegistryKey && l.Path == @"HKEY_CURRENT_USER\SOFTWARE\" + name);

        Assert.True(await service.RemoveLeftoversAsync(leftovers));
        Assert.False(Directory.Exists(appData));
        Assert.Null(User.OpenSubKey(@"SOFTWARE\" + name));
    }

    [Fact]
    public async Task Force_uninstall_removes_the_install_folder_and_the_entry()
    {
        var id = Install(Path.Combine(installFolder, "missing-uninstaller"));

        var result = await service.ForceUninstallProgramAsync(id);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.False(Directory.Exists(installFolder));
        Assert.DoesNotContain(await service.GetInstalledProgramsAsync(), p => p.Id == id);
    }

    [Theory]
    [InlineData("\"{0}\" /S /D=x", false, "/S /D=x")]
    [InlineData("\"{1}\" /x {{ABC}}", true, "/x {ABC} /quiet /norestart")]
    [InlineData("\"{1}\" /x {{ABC}} /qn", true, "/x {ABC} /qn")]
    [InlineData("\"{1}\" /x {{ABC}}", false, "/x {ABC}")]
    public async Task A_quoted_uninstaller_gets_the_arguments_after_its_closing_quote(string command, bool silent, string expected)
    {
        var folder = Directory.CreateDirectory(Path.Combine(installFolder, "Un install")).FullName;
        var recorded = Path.Combine(folder, "args.txt");
        var body = $"echo \"$*\" > '{recorded}'";

        var result = await ProcessHelper.RunUninstallerAsync(string.Format(command, Script(folder, "un install.sh", body), Script(folder, "msiexec", body)), silent);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(expected, File.ReadAllText(recorded).TrimEnd('\n'));
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public async Task A_blank_program_name_finds_only_the_install_folder(string programName)
    {
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Other Program"));
        User.CreateSubKey(@"SOFTWARE\Other Program");

        var result = await scanner.ScanAsync(new LeftoverScanOptions { ProgramName = programName, InstallLocation = installFolder });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(installFolder, Assert.Single(result.Leftovers).Path);
    }

    [Fact]
    public async Task The_publisher_leads_to_the_programs_own_folder_and_key_but_not_to_the_vendors_or_its_other_programs()
    {
        var publisher = $"Vendor{Guid.NewGuid():N}"[..14];
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var own = Directory.CreateDirectory(Path.Combine(localAppData, publisher, name)).FullName;
        Directory.CreateDirectory(Path.Combine(localAppData, publisher, "Gadget"));
        Directory.CreateDirectory(Path.Combine(localAppData, publisher + " Gadget"));
        User.CreateSubKey($@"SOFTWARE\{publisher}\{name}");
        User.CreateSubKey($@"SOFTWARE\{publisher}\Gadget");

        var result = await scanner.ScanAsync(new LeftoverScanOptions { ProgramName = name, Publisher = publisher });

        Assert.Equal([own, $@"HKEY_CURRENT_USER\SOFTWARE\{publisher}\{name}"], result.Leftovers.Select(l => l.Path).Where(p => p.Contains(publisher)));
    }

    [Fact]
    public async Task An_unquoted_uninstaller_path_with_spaces_gets_the_arguments_after_it()
    {
        var folder = Directory.CreateDirectory(Path.Combine(installFolder, "Un install")).FullName;
        var recorded = Path.Combine(folder, "args.txt");

        var result = await ProcessHelper.RunUninstallerAsync(Script(folder, "un install.sh", $"echo \"$*\" > '{recorded}'") + " /S /D=x");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("/S /D=x", File.ReadAllText(recorded).TrimEnd('\n'));
    }

    private string Install(string uninstallString)
    {
        var key = User.CreateSubKey($@"{UninstallKey}\{name}");
        key.SetValue("DisplayName", name);
        key.SetValue("Publisher", "Acme");
        key.SetValue("DisplayVersion", "1.2.3");
        key.SetValue("EstimatedSize", 2, RegistryValueKind.DWord);
        key.SetValue("InstallLocation", $"\"{installFolder}\"");
        key.SetValue("UninstallString", uninstallString);
        return $@"HKEY_CURRENT_USER\{UninstallKey}\{name}";
    }

    private static string Script(string folder, string fileName, string body)
    {
        var path = Path.Combine(folder, fileName);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}

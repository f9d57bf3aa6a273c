using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SystemCare.Tests.Launcher;

// Runs SystemCareLauncher.exe under Mono as a user would: from a temporary working folder, with the
// stand-ins' folder on PATH, against the SystemCareService stand-in on a port of this test's own.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The launcher's text for a failed direct start, matched verbatim in the output.
    /// </summary>
    private const string DirectStartFailed = "Erro: Não foi possível executar diretamente a aplicação ...";
    /// <summary>
    /// The test output folder, holding the built programs, their .config files and the stubs
    /// folder.
    /// </summary>
    private static readonly string Built = AppContext.BaseDirectory;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder; Dispose deletes it.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("launcher-").FullName;
    private readonly string address;
    private Process? service;

    public LauncherTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        address = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/SystemCareService/InitService";
        listener.Stop();
    }

    [Theory]
    [InlineData("", "SystemCare started")]
    [InlineData("/Startup", "SystemCare started /Minimized")]
    public void With_the_service_up_the_service_starts_SystemCare(string args, string expectedStart)
    {
        var started = Path.Combine(work, "started.txt");
        // The script echoes its arguments to a .tmp file and then renames it, so WaitForLine never
        // reads a half-written file.
        var command = WriteScript(Path.Combine(work, "systemcare-app"), $"echo \"$*\" > '{started}.tmp' && mv '{started}.tmp' '{started}'");
        // The script becomes the service's Command, so StartSC runs it with the configured
        // arguments; StartSCMinimized adds " /Minimized".
        StartService(command);

        var (exitCode, output) = RunLauncher(args);

        Assert.Equal(0, exitCode);
        Assert.Contains("Message sent with result = True", output);
        // With "/Startup", the launcher is expected to call the minimized start, so the script
        // sees the /Minimized argument.
        Assert.Equal(expectedStart, WaitForLine(started));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(3)]
    public void With_the_service_down_the_launcher_starts_systemCare_exe_through_cmd(int appExitCode)
    {
        var ran = Path.Combine(work, "ran.txt");
        // No service is started here. The script sits at Sollelor/SystemCare/systemCare.exe under
        // the working folder, and its exit code is set by the case.
        WriteScript(Path.Combine(work, "Sollelor", "SystemCare", "systemCare.exe"), $"touch '{ran}'\nexit {appExitCode}");

        var (exitCode, output) = RunLauncher("");

        // The launcher exits with 1 when the app exits non-zero, and with 0 otherwise.
        Assert.Equal(appExitCode == 0 ? 0 : 1, exitCode);
        Assert.True(File.Exists(ran), output);
        Assert.Equal(appExitCode != 0, output.Contains(DirectStartFailed));
    }

    private void StartService(string command)
    {
        service = Mono(Deploy("SystemCareService.exe", command), "");
        var line = service.StandardOutput.ReadLineAsync();
        if (line.Wait(TimeSpan.FromSeconds(30)) && line.Result?.Contains("listening at") == true) return;
        service.Kill();
        // On a timeout or an unexpected line, the failure message carries whatever line arrived
        // and the service's stderr.
        Assert.Fail("service stand-in did not start: " + (line.IsCompleted ? line.Result : "") + service.StandardError.ReadToEnd());
    }

    private (int ExitCode, string Output) RunLauncher(string args)
    {
        using var launcher = Mono(Deploy("SystemCareLauncher.exe", null), args);
        // Both pipes are drained asynchronously before waiting, so a full pipe cannot stall the
        // launcher.
        var error = launcher.StandardError.ReadToEndAsync();
        var output = launcher.StandardOutput.ReadToEndAsync();
        Assert.True(launcher.WaitForExit(TimeSpan.FromSeconds(60)), "launcher did not exit");
        return (launcher.ExitCode, output.Result + error.Result);
    }

    // Copies a built program with its shipped config, pointed at this test's address (and command).
    private string Deploy(string exe, string? command)
    {
        // Each program gets its own subfolder of the working folder, named after the exe.
        var folder = Directory.CreateDirectory(Path.Combine(work, Path.GetFileNameWithoutExtension(exe))).FullName;
        File.Copy(Path.Combine(Built, exe), Path.Combine(folder, exe), true);
        var config = XDocument.Load(Path.Combine(Built, exe + ".config"));
        // Every endpoint, in both the client and the service config, is pointed at this test's
        // address.
        foreach (var endpoint in config.Descendants("endpoint")) endpoint.SetAttributeValue("address", address);
        if (command != null)
            config.Descendants("add").Single(a => (string?)a.Attribute("key") == "Command").SetAttributeValue("value", command);
        config.Save(Path.Combine(folder, exe + ".config"));
        return Path.Combine(folder, exe);
    }

    private Process Mono(string exe, string args)
    {
        var info = new ProcessStartInfo("mono")
        {
            WorkingDirectory = work,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(exe);
        // An empty args string is left off, so mono gets no blank argument.
        if (args != "") info.ArgumentList.Add(args);
        // UTF-8 locale and output decoding keep the launcher's accented Portuguese text intact for
        // the Contains check.
        info.Environment["LANG"] = "C.UTF-8";
        // The stubs folder comes first on PATH, so its programs are found before any system ones.
        info.Environment["PATH"] = Path.Combine(Built, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(info)!;
    }

    private static string WriteScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute are enough for the shebang script to run.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static string WaitForLine(string path)
    {
        // Polls every 100 ms for up to 20 s. If the file still does not exist, ReadAllText throws
        // and the test fails.
        for (var waited = 0; !File.Exists(path) && waited < 20_000; waited += 100) Thread.Sleep(100);
        // echo ends its line with a newline, which is trimmed before comparing.
        return File.ReadAllText(path).TrimEnd('\n');
    }

    public void Dispose()
    {
        if (service != null)
        {
            // Kill(true) ends the service with any child processes, and the wait lets it exit
            // before the working folder it runs from is deleted.
            service.Kill(true);
            service.WaitForExit();
            service.Dispose();
        }
        Directory.Delete(work, true);
    }
}

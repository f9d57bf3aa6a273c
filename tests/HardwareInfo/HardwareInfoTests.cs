/*
 * Runs the built HardwareInfo program with dotnet and checks its single output line for the CPU, a
 * positive core count and the RAM in whole GB. The expected RAM comes from /proc/meminfo, so the
 * test only runs where that file exists.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace SystemCare.Tests.HardwareInfo;

public class HardwareInfoTests
{
    [Fact]
    public void Program_prints_cpu_cores_and_the_ram_the_machine_reports()
    {
        // The test project references HardwareInfo, so HardwareInfo.dll sits beside this test's dll.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "HardwareInfo.dll"))
        {
            RedirectStandardOutput = true,
        };
        using var program = Process.Start(start)!;
        var output = program.StandardOutput.ReadToEnd().TrimEnd();
        program.WaitForExit();

        // Whole output, with only the trailing newline trimmed, must match; cores must be a
        // positive integer without leading zeros.
        var match = Regex.Match(output, @"^CPU: (.+), Cores ([1-9]\d*)\. RAM: (\d+)GB$");
        Assert.True(match.Success, output);
        var memTotalKib = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+) kB").Groups[1].Value);
        // MemTotal is in KiB. Times 1024 gives bytes, divided by 1024 × 1048576 gives whole GiB,
        // truncated. For example, 16,384,000 kB comes to 15.
        Assert.Equal(memTotalKib * 1024 / 1024 / 1048576, long.Parse(match.Groups[3].Value));
        Assert.Equal(0, program.ExitCode);
    }
}

using System.Diagnostics;

namespace SystemCare.ViewModels;

public delegate void NewProcessEvent(ProcessInfo process);
public delegate void ProcessUpdateEvent(ProcessInfo process);
public delegate void ProcessCloseEvent(ProcessInfo process);

/// <summary>One running process as ProcessCPU last read it.</summary>
public class ProcessInfo
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Share of all processors used since the previous reading, in percent.</summary>
    public float CpuUsageNumber { get; set; }
    /// <summary>Private memory, in bytes.</summary>
    public long PrivateMemory { get; set; }
    internal TimeSpan CpuTime;
}

/// <summary>
/// Keeps the list of running processes. Each UpdateProcessList reads them again and raises
/// CallNewProcess for a process not seen before, CallProcessUpdate for one still running and
/// CallProcessClose for one gone.
/// </summary>
public static class ProcessCPU
{
    private static readonly Dictionary<int, ProcessInfo> processes = new Dictionary<int, ProcessInfo>();
    private static DateTime lastUpdate = DateTime.UtcNow;

    public static event NewProcessEvent? CallNewProcess;
    public static event ProcessUpdateEvent? CallProcessUpdate;
    public static event ProcessCloseEvent? CallProcessClose;

    public static void UpdateProcessList()
    {
        DateTime now = DateTime.UtcNow;
        double elapsedMs = (now - lastUpdate).TotalMilliseconds * Environment.ProcessorCount;
        lastUpdate = now;
        HashSet<int> running = new HashSet<int>();

        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                running.Add(process.Id);
                bool isNew = !processes.TryGetValue(process.Id, out ProcessInfo? info);
                info ??= new ProcessInfo { ID = process.Id, Name = process.ProcessName };
                // Processes of other users may deny these readings; they then keep the last ones.
                try
                {
                    info.PrivateMemory = process.PrivateMemorySize64;
                    TimeSpan cpuTime = process.TotalProcessorTime;
                    if (!isNew && elapsedMs > 0)
                    {
                        info.CpuUsageNumber = (float)((cpuTime - info.CpuTime).TotalMilliseconds * 100 / elapsedMs);
                    }
                    info.CpuTime = cpuTime;
                }
                catch (Exception) { }

                if (isNew)
                {
                    processes[process.Id] = info;
                    CallNewProcess?.Invoke(info);
                }
                else
                {
                    CallProcessUpdate?.Invoke(info);
                }
            }
        }

        foreach (ProcessInfo closed in processes.Values.Where(p => !running.Contains(p.ID)).ToList())
        {
            processes.Remove(closed.ID);
            CallProcessClose?.Invoke(closed);
        }
    }
}

// Stand-in for OpenHardwareMonitorLib (namespace OpenHardwareMonitor.Hardware), which is not served here.
// Only what the WPF app's SensorsViewModel calls: a Computer with the CPU, GPU, HDD, RAM and mainboard
// switches, Open(), the hardware it found, each with Update(), sub-hardware and sensors (type, name,
// value). The real library reads the sensors through its own kernel driver; this stand-in has none,
// so it finds no hardware and reports no sensor: the app then lists its sensor categories empty.
namespace OpenHardwareMonitor.Hardware;

public enum HardwareType
{
    Mainboard,
    SuperIO,
    CPU,
    RAM,
    GpuNvidia,
    GpuAti,
    TBalancer,
    Heatmaster,
    HDD
}

public enum SensorType
{
    Voltage,
    Clock,
    Temperature,
    Load,
    Fan,
    Flow,
    Control,
    Level,
    Factor,
    Power,
    Data,
    SmallData
}

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    /// <summary>The last reading; null while the sensor has none.</summary>
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    /// <summary>Reads the sensors of this hardware again.</summary>
    void Update();
}

public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool CPUEnabled { get; set; }
    public bool GPUEnabled { get; set; }
    public bool HDDEnabled { get; set; }
    public bool RAMEnabled { get; set; }
    public bool MainboardEnabled { get; set; }

    /// <summary>The hardware found by Open() among the enabled kinds.</summary>
    public IHardware[] Hardware => _hardware.ToArray();

    /// <summary>Looks for the enabled kinds of hardware. Without a sensor driver nothing is found.</summary>
    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();
}

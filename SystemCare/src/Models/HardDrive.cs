using System.Collections.ObjectModel;
using SystemCare.ViewModels;

namespace SystemCare.Models;

/// <summary>A physical disk as DiskSmartViewModel lists it, with the lines shown under it.</summary>
public class HardDrive
{
    /// <summary>"Disco n", n being the WMI disk index.</summary>
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string FirmwareRevision { get; set; } = "";
    public string PnpDeviceID { get; set; } = "";
    /// <summary>Bytes.</summary>
    public ulong Size { get; set; }
    /// <summary>The WMI disk index: n of \\.\PHYSICALDRIVEn.</summary>
    public int index { get; set; }
    /// <summary>Set while a refresh finds the disk again (a new disk starts set); the disks left unset are dropped.</summary>
    public bool AlreadyValid { get; set; } = true;
    /// <summary>The drive letters on the disk, e.g. "C:".</summary>
    public List<string> LogDrives { get; } = new List<string>();
    public ObservableCollection<HDAttribute> Attributes { get; } = new ObservableCollection<HDAttribute>();
}

public enum EHdAttibType
{
    Other,
    Model,
    Size,
    SerialNumber,
    Volumes,
    Smart
}

/// <summary>One line under a disk; the S.M.A.R.T. line holds the attributes read.</summary>
public class HDAttribute
{
    public string Name { get; set; } = "";
    public EHdAttibType type { get; set; }
    public ObservableCollection<ST_SMART_INFO> SmartInfo { get; } = new ObservableCollection<ST_SMART_INFO>();

    /// <summary>Makes this the disk's S.M.A.R.T. line, found again by its title.</summary>
    public void includeSmartTitle()
    {
        Name = DiskSmartViewModel.smartTitle;
        type = EHdAttibType.Smart;
    }
}

/// <summary>One S.M.A.R.T. attribute of a disk, with its texts for display.</summary>
public class ST_SMART_INFO
{
    public byte AttribIndex { get; set; }
    public string AttribIndexStr { get; set; } = "";
    public string AttribName { get; set; } = "";
    /// <summary>The normalized value, its worst so far and the vendor's threshold.</summary>
    public byte Value { get; set; }
    public string ValueStr { get; set; } = "";
    public byte Worst { get; set; }
    public string WorstStr { get; set; } = "";
    public byte Threshold { get; set; }
    public string ThresholdStr { get; set; } = "";
    public ushort Status { get; set; }
    /// <summary>The low raw bytes.</summary>
    public uint AttribValue { get; set; }
    /// <summary>The lowest raw byte; for the temperature, degrees Celsius.</summary>
    public byte raw { get; set; }
    public ESmartAlertType alertType { get; set; }
}

/// <summary>The S.M.A.R.T. attribute ids the program keeps (ATA numbering).</summary>
public enum ESmartAttribTypes
{
    ReadErrorRate = 1,
    SpinUpTime = 3,
    ReallocatedSectorsCount = 5,
    SpinRetryCount = 10,
    CommandTimeout = 188,
    Temperature = 194,
    ReallocationEventCounter = 196,
    CurrentPendingSector = 197,
    UncorrectableSectorCount = 198,
    UltraDmaCRCError = 199
}

/// <summary>An attribute's verdict; getStatus counts them by these values 0, 1 and 2.</summary>
public enum ESmartAlertType
{
    OK = 0,
    Warning = 1,
    Critical = 2
}

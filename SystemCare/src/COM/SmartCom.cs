/*
 * Declares the kernel32 calls, control codes and byte-packed structs used to read S.M.A.R.T. data
 * from a physical disk through its driver. CreateFile opens a handle to the disk, DeviceIoControl
 * sends the get-version, drive-command or read-data control codes with unmanaged buffers that hold
 * these structs, and CloseHandle releases the handle. Each command's ATA registers travel in
 * IDEREGS inside SENDCMDINPARAMS. A reply comes back as SENDCMDOUTPARAMS, or as ST_ATAOUTPARAM
 * when a 512-byte data sector follows the status.
 */
using System.Runtime.InteropServices;

namespace SystemCare.COM;

/// <summary>The Windows calls DiskSmartViewModel reads S.M.A.R.T. data with (kernel32).</summary>
public static class SmartCom
{
    /// <summary>
    /// Values GetDriveTypeA can return for a drive root, so its result can be compared with these.
    /// </summary>
    public const int DRIVE_REMOVABLE = 2;
    public const int DRIVE_FIXED = 3;

    /// <summary>
    /// CreateFile signals failure with this value (-1), not with zero, so a returned handle must be
    /// compared against it.
    /// </summary>
    public static readonly IntPtr InvalidHandle = new IntPtr(-1);

    /// <summary>
    /// The ANSI variant; it takes a root path such as "C:\".
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    public static extern int GetDriveTypeA(string lpRootPathName);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why an open failed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode,
        IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// The in and out buffers are raw pointers, so the caller must marshal the structs into
    /// unmanaged memory and pass their byte sizes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(IntPtr hDevice, EIOControlCode dwIoControlCode, IntPtr lpInBuffer,
        uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);
}

[Flags]
public enum EFileAccess : uint
{
    GenericRead = 0x80000000,
    GenericWrite = 0x40000000
}

[Flags]
public enum EFileShare : uint
{
    Read = 0x1,
    Write = 0x2
}

public enum ECreationDisposition : uint
{
    OpenExisting = 3
}

[Flags]
public enum EFileAttributes : uint
{
    Write_Through = 0x80000000,
    NoBuffering = 0x20000000
}

/// <summary>The S.M.A.R.T. control codes of the disk driver.</summary>
public enum EIOControlCode : uint
{
    DiskSmartGetVersion = 0x00074080,
    DiskSmartSendDriveCommand = 0x0007C084,
    DiskSmartRcvDriveData = 0x0007C088
}

/// <summary>The S.M.A.R.T. sub-command, sent in the features register.</summary>
public enum ESmartSubCmd : byte
{
    readAttribute = 0xD0,
    readThresholds = 0xD1,
    EnableSmart = 0xD8
}

/// <summary>An open physical disk and the drive number its S.M.A.R.T. commands carry.</summary>
public class SmartInternalData
{
    public IntPtr handler;
    public byte VolumeIndex;
}

/// <summary>
/// Pack = 1 removes padding so each struct matches the driver's byte layout. This one is 24 bytes:
/// four bytes, one uint and four reserved uints.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GETVERSIONINPARAMS
{
    public byte bVersion;
    public byte bRevision;
    public byte bReserved;
    public byte bIDEDeviceMap;
    public uint fCapabilities;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] dwReserved;
}

/// <summary>The ATA registers of a drive command.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct IDEREGS
{
    /// <summary>
    /// Typed as a byte enum so the field stays one byte wide in the packed layout.
    /// </summary>
    public ESmartSubCmd bFeaturesReg;
    public byte bSectorCountReg;
    public byte bSectorNumberReg;
    public byte bCylLowReg;
    public byte bCylHighReg;
    public byte bDriveHeadReg;
    public byte bCommandReg;
    public byte bReserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SENDCMDINPARAMS
{
    public uint cBufferSize;
    public IDEREGS irDriveRegs;
    public byte bDriveNumber;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] bReserved;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] dwReserved;
    /// <summary>
    /// One byte that marks where the variable data buffer begins; the struct is 33 bytes in all (4
    /// + 8 + 1 + 3 + 16 + 1).
    /// </summary>
    public byte bBuffer;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DRIVERSTATUS
{
    public byte bDriverError;
    public byte bIDEError;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public byte[] bReserved;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public uint[] dwReserved;
}

/// <summary>The answer to a command that returns no data sector.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SENDCMDOUTPARAMS
{
    public uint cBufferSize;
    public DRIVERSTATUS DriverStatus;
    /// <summary>
    /// Like the input struct, it ends in a one-byte buffer start, making 17 bytes (4 + 12 + 1).
    /// </summary>
    public byte bBuffer;
}

/// <summary>The answer to a read: the status, then the 512-byte data sector.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ST_ATAOUTPARAM
{
    public uint cBufferSize;
    public DRIVERSTATUS DriverStatus;
    /// <summary>
    /// The 512 bytes follow the 4-byte size and the 12-byte DRIVERSTATUS, so the whole reply is 528
    /// bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] bBuffer;
}

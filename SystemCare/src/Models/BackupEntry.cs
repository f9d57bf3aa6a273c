using SystemCare.Core.Services;

namespace SystemCare.Models;

/// <summary>
/// A backup as the Backup Manager lists it.
/// </summary>
public class BackupEntry : BackupInfo
{
    public string TypeDisplayName => Type switch
    {
        BackupTypeInfo.Registry => "Registry",
        BackupTypeInfo.Files => "Files",
        BackupTypeInfo.Mixed => "Registry and files",
        BackupTypeInfo.SystemRestore => "System Restore",
        _ => Type.ToString()
    };

    /// <summary>
    /// "g" is the short date and time pattern of the current culture.
    /// </summary>
    public string FormattedDate => CreatedAt.ToString("g");
}

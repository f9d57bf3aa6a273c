/*
 * Enumerates the eight kinds of registry entry a scan can target.
 */
namespace SystemCare.Core.Registry;

public enum RegistryScanType
{
    FileReference,
    FolderReference,
    UninstallEntry,
    FileExtension,
    ComObject,
    FontReference,
    InstallerEntry,
    ServiceEntry
}

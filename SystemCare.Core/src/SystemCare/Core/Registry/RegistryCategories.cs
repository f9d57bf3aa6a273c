/*
 * Defines the fixed list of scan categories, each pairing full registry key paths with a scan
 * type, an issue category and a severity. RegistryScanner reads ScanType to choose how the entries
 * under each path are checked, and copies IssueCategory and Severity onto every issue it reports.
 * KeyPaths are resolved by RegistryHelper, so each must begin with a hive name it accepts, in long
 * form such as HKEY_LOCAL_MACHINE or short form such as HKLM.
 */
using SystemCare.Core.Services;

namespace SystemCare.Core.Registry;

/// <summary>
/// One group of registry keys that a scan checks the same way.
/// </summary>
public class RegistryScanCategory
{
    /// <summary>
    /// Each category in AllCategories has a distinct Id.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, and every category in AllCategories keeps that default.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Selects the branch of RegistryScanner.ScanKey that checks this category's keys. A value with
    /// no case in that switch yields no issues.
    /// </summary>
    public RegistryScanType ScanType { get; set; }
    /// <summary>
    /// Copied unchanged onto each issue found for this category, together with Severity below.
    /// </summary>
    public RegistryIssueCategoryType IssueCategory { get; set; }
    public RegistryIssueSeverityLevel Severity { get; set; }
    /// <summary>
    /// Full key paths, such as HKEY_CURRENT_USER\SOFTWARE\...
    /// </summary>
    public string[] KeyPaths { get; set; } = [];
}

/// <summary>
/// The categories a registry scan can go through.
/// </summary>
public static class RegistryCategories
{
    /// <summary>
    /// A path below a hive, joined to a hive prefix by interpolation. For example, the startup
    /// entry becomes HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run. The
    /// WOW6432Node paths are written out in full because that node sits between SOFTWARE and
    /// Microsoft, inside this constant.
    /// </summary>
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows\CurrentVersion";

    /// <summary>
    /// Built once and shared by all callers; its items have public setters, so a change to one is
    /// seen everywhere. The file-association category must list both Classes roots, because its
    /// scan looks up each program type under every one of its KeyPaths before reporting it missing.
    /// The services category reuses the startup issue category.
    /// </summary>
    public static IReadOnlyList<RegistryScanCategory> AllCategories { get; } =
    [
        new()
        {
            // The values of Run keys are named with labels, so the scanner takes the program from
            // the command in the data. Subkeys under these keys are checked through their default
            // value.
            Id = "startup", Name = "Startup Entries", Description = "Programs set to run at startup that no longer exist",
            ScanType = RegistryScanType.FileReference, IssueCategory = RegistryIssueCategoryType.InvalidStartupEntry,
            Severity = RegistryIssueSeverityLevel.Low,
            KeyPaths =
            [
                $@"HKEY_CURRENT_USER\{CurrentVersion}\Run", $@"HKEY_CURRENT_USER\{CurrentVersion}\RunOnce",
                $@"HKEY_LOCAL_MACHINE\{CurrentVersion}\Run", $@"HKEY_LOCAL_MACHINE\{CurrentVersion}\RunOnce",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
            ]
        },
        new()
        {
            Id = "uninstall", Name = "Obsolete Software", Description = "Uninstall entries of programs whose folder is gone",
            ScanType = RegistryScanType.UninstallEntry, IssueCategory = RegistryIssueCategoryType.ObsoleteSoftware,
            Severity = RegistryIssueSeverityLevel.Medium,
            KeyPaths =
            [
                $@"HKEY_LOCAL_MACHINE\{CurrentVersion}\Uninstall",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                $@"HKEY_CURRENT_USER\{CurrentVersion}\Uninstall"
            ]
        },
        new()
        {
            Id = "appPaths", Name = "Application Paths", Description = "App Paths entries pointing to missing programs",
            ScanType = RegistryScanType.FileReference, IssueCategory = RegistryIssueCategoryType.InvalidAppPath,
            Severity = RegistryIssueSeverityLevel.Low,
            KeyPaths = [$@"HKEY_LOCAL_MACHINE\{CurrentVersion}\App Paths", $@"HKEY_CURRENT_USER\{CurrentVersion}\App Paths"]
        },
        new()
        {
            Id = "sharedDlls", Name = "Shared DLLs", Description = "Shared DLL counters for files that no longer exist",
            ScanType = RegistryScanType.FileReference, IssueCategory = RegistryIssueCategoryType.InvalidSharedDll,
            Severity = RegistryIssueSeverityLevel.High,
            KeyPaths =
            [
                $@"HKEY_LOCAL_MACHINE\{CurrentVersion}\SharedDLLs",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\SharedDLLs"
            ]
        },
        new()
        {
            Id = "fileExtensions", Name = "File Associations", Description = "File extensions bound to missing program types",
            ScanType = RegistryScanType.FileExtension, IssueCategory = RegistryIssueCategoryType.InvalidFileAssociation,
            Severity = RegistryIssueSeverityLevel.Medium,
            KeyPaths = [@"HKEY_CURRENT_USER\SOFTWARE\Classes", @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes"]
        },
        new()
        {
            Id = "comObjects", Name = "COM Objects", Description = "COM registrations whose server file is missing",
            ScanType = RegistryScanType.ComObject, IssueCategory = RegistryIssueCategoryType.InvalidComEntry,
            Severity = RegistryIssueSeverityLevel.High,
            KeyPaths = [@"HKEY_CURRENT_USER\SOFTWARE\Classes\CLSID", @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID"]
        },
        new()
        {
            Id = "fonts", Name = "Fonts", Description = "Font entries whose font file is missing",
            ScanType = RegistryScanType.FontReference, IssueCategory = RegistryIssueCategoryType.InvalidFont,
            Severity = RegistryIssueSeverityLevel.Low,
            KeyPaths = [@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"]
        },
        new()
        {
            Id = "muiCache", Name = "MUI Cache", Description = "Cached program names of programs that no longer exist",
            ScanType = RegistryScanType.FileReference, IssueCategory = RegistryIssueCategoryType.OrphanedMuiCache,
            Severity = RegistryIssueSeverityLevel.Low,
            KeyPaths = [@"HKEY_CURRENT_USER\SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache"]
        },
        new()
        {
            Id = "helpFiles", Name = "Help Files", Description = "Help file entries whose file is missing",
            ScanType = RegistryScanType.FileReference, IssueCategory = RegistryIssueCategoryType.ObsoleteHelpFile,
            Severity = RegistryIssueSeverityLevel.Low,
            KeyPaths = [@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Help", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\HTML Help"]
        },
        new()
        {
            Id = "installer", Name = "Installer Folders", Description = "Installer folder entries for folders that are gone",
            ScanType = RegistryScanType.InstallerEntry, IssueCategory = RegistryIssueCategoryType.InvalidInstaller,
            Severity = RegistryIssueSeverityLevel.Medium,
            KeyPaths = [$@"HKEY_LOCAL_MACHINE\{CurrentVersion}\Installer\Folders"]
        },
        new()
        {
            Id = "services", Name = "Services", Description = "Services whose program file is missing",
            ScanType = RegistryScanType.ServiceEntry, IssueCategory = RegistryIssueCategoryType.InvalidStartupEntry,
            Severity = RegistryIssueSeverityLevel.High,
            KeyPaths = [@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services"]
        }
    ];
}

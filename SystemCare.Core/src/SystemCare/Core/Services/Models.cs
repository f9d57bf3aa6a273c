/*
 * Plain data records that the services fill and return: backups, cleaner categories and items,
 * browsers and extensions, installed programs and their leftovers, duplicate files, wipe progress,
 * registry issues, folder and file-type sizes, drives, startup entries and scheduled tasks. Each
 * type is a mutable property bag with no shared state. String properties start empty and list
 * properties start as empty lists, so a new record holds no nulls except in its nullable members.
 * DriveInfoModel is the only type here that derives values, working out used space and its
 * percentage from its two stored sizes. The app's display models subclass several of these types
 * and add selection or display properties.
 */
namespace SystemCare.Core.Services;

// ==================== MODELS THE SERVICES TAKE AND RETURN ====================

public class BackupInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// BackupTypeInfo is an enum, so a record whose Type is never set holds that enum's zero
    /// member.
    /// </summary>
    public BackupTypeInfo Type { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public long Size { get; set; }
    public BackupStatusInfo Status { get; set; }
    public int ItemCount { get; set; }
    public string SourceOperation { get; set; } = string.Empty;
}

public class CleanerCategory
{
    public CleanerCategoryType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a category can take subcategories with Add and no null check,
    /// though the setter can still replace the list.
    /// </summary>
    public List<CleanerSubCategory> SubCategories { get; set; } = new List<CleanerSubCategory>();
}

public class CleanerSubCategory
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IsRisky { get; set; }
}

public class CleanerItem
{
    /// <summary>
    /// Each new CleanerItem gets a fresh GUID string as its Id unless a caller or deserializer
    /// assigns one, so two items built from the same path still have different Ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public CleanerCategoryType Category { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long Size { get; set; }
    public int FileCount { get; set; }
    public CleanerItemType ItemType { get; set; }
}

public class InstalledBrowserInfo
{
    public BrowserTypeInfo Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string InstallPath { get; set; } = string.Empty;
    public string UserDataPath { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty; a browser with no profiles found keeps an empty list rather than null.
    /// </summary>
    public List<string> Profiles { get; set; } = new List<string>();
    public bool IsDetected { get; set; }
}

public class BrowserExtensionInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public BrowserTypeInfo Browser { get; set; }
    public string BrowserProfile { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    /// <summary>
    /// IconPath and InstallDate are the only members of this class that may be null; its other
    /// strings start empty.
    /// </summary>
    public string? IconPath { get; set; }
    public string InstallPath { get; set; } = string.Empty;
    public DateTime? InstallDate { get; set; }
}

public class LeftoverInfo
{
    public LeftoverItemType Type { get; set; }
    /// <summary>
    /// A file or folder path, a full registry key path, or "keyPath::valueName" for a registry value.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long Size { get; set; }
}

public class InstalledProgramInfo
{
    /// <summary>
    /// UninstallerService.ReadProgram sets both Id and RegistryKeyPath to the full Uninstall key
    /// path, and FindProgram maps the Id back to that key.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// ReadProgram leaves this null when the InstallDate value is missing or is not exactly eight
    /// digits in yyyyMMdd form.
    /// </summary>
    public DateTime? InstallDate { get; set; }
    /// <summary>
    /// In bytes; the registry records it in kilobytes.
    /// </summary>
    public long EstimatedSize { get; set; }
    /// <summary>
    /// ReadProgram trims whitespace and then surrounding double quotes from this value. A blank
    /// value makes ForceUninstallProgramAsync skip deleting a folder.
    /// </summary>
    public string InstallLocation { get; set; } = string.Empty;
    public string UninstallString { get; set; } = string.Empty;
    /// <summary>
    /// UninstallProgramAsync uses this only when called with silent set and this text is not blank;
    /// in every other case it runs UninstallString.
    /// </summary>
    public string QuietUninstallString { get; set; } = string.Empty;
    public string ModifyPath { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
    public string RegistryKeyPath { get; set; } = string.Empty;
    /// <summary>
    /// True only when the entry's SystemComponent value is stored as an integer equal to 1; a
    /// missing value or one of any other type gives false.
    /// </summary>
    public bool IsSystemComponent { get; set; }
    /// <summary>
    /// Copied from the UninstallKeys entry the program was found under. For the current-user key
    /// this is the operating system's bitness, not the program's.
    /// </summary>
    public bool Is64Bit { get; set; }
}

public class DuplicateFile
{
    /// <summary>
    /// A fresh GUID string for each new instance, so files with the same path and size can still be
    /// told apart.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime ModifiedDate { get; set; }
    public DateTime CreatedDate { get; set; }
    public bool IsOriginal { get; set; }
    public bool IsSelected { get; set; }
}

public class DuplicateCleanResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Nullable, unlike the other strings in these models.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public int FilesDeleted { get; set; }
    public int FilesFailed { get; set; }
    public long SpaceRecovered { get; set; }
    public List<string> FailedFiles { get; set; } = new List<string>();
}

public class WipeProgress
{
    public string CurrentOperation { get; set; } = string.Empty;
    public int CurrentPass { get; set; }
    public int TotalPasses { get; set; }
    public long BytesWritten { get; set; }
    public double ProgressPercentage { get; set; }
}

public class RegistryIssueInfo
{
    /// <summary>
    /// Each new issue gets a fresh GUID string as its Id unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public RegistryIssueCategoryType Category { get; set; }
    /// <summary>
    /// Full key path, such as HKEY_CURRENT_USER\SOFTWARE\...
    /// </summary>
    public string KeyPath { get; set; } = string.Empty;
    /// <summary>
    /// Empty or "(Default)" when the issue is the whole key.
    /// </summary>
    public string ValueName { get; set; } = string.Empty;
    public string CurrentValue { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public RegistryIssueSeverityLevel Severity { get; set; }
}

public class RegistryCategoryInfo
{
    public RegistryIssueCategoryType Category { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
}

public class FolderNode
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public int FileCount { get; set; }
    public int FolderCount { get; set; }
    public double Percentage { get; set; }
    /// <summary>
    /// Starts empty; each child is itself a FolderNode, which makes this a tree that can be walked
    /// recursively.
    /// </summary>
    public List<FolderNode> Children { get; set; } = new List<FolderNode>();
}

public class FileTypeGroup
{
    public string Extension { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public int FileCount { get; set; }
    public double Percentage { get; set; }
    public string Color { get; set; } = string.Empty;
}

public class LargeFile
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Extension { get; set; } = string.Empty;
    public DateTime ModifiedDate { get; set; }
}

public class DriveInfoModel
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public DriveType DriveType { get; set; }
    public long TotalSize { get; set; }
    public long FreeSpace { get; set; }
    public string FileSystem { get; set; } = string.Empty;
    public bool IsReady { get; set; }
    /// <summary>
    /// Recomputed on every read. For example, TotalSize 1000 and FreeSpace 250 give 750.
    /// </summary>
    public long UsedSpace => TotalSize - FreeSpace;
    /// <summary>
    /// The cast to double comes before the division so the ratio is not truncated by integer
    /// division: 750 / 1000 * 100 gives 75.0. A TotalSize of 0 returns 0 instead of dividing 0 by
    /// 0, which would give NaN.
    /// </summary>
    public double UsedPercentage => TotalSize > 0 ? (double)UsedSpace / TotalSize * 100 : 0;
}

public class StartupItem
{
    /// <summary>
    /// hive:path:valueName for registry items, folder:filePath for startup folder items.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public StartupLocation LocationType { get; set; }
    public string Publisher { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public StartupImpact Impact { get; set; }
    /// <summary>
    /// Nullable, unlike Command, and kept separate from FileExists.
    /// </summary>
    public string? FilePath { get; set; }
    public bool FileExists { get; set; }
}

public class ScheduledTaskItem
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public ScheduledTaskState State { get; set; }
    /// <summary>
    /// Both run times are nullable.
    /// </summary>
    public DateTime? NextRunTime { get; set; }
    public DateTime? LastRunTime { get; set; }
}

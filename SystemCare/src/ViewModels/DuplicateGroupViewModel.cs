using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SystemCare.ViewModels;

/// <summary>
/// Represents a group of duplicate files with the same content.
/// </summary>
public partial class DuplicateGroupViewModel : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public ObservableCollection<DuplicateFileViewModel> Files { get; set; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormattedWastedSpace))] private long _wastedSpace;

    /// <summary>
    /// Computed on read; UpdateWastedSpace raises it after files are removed from the group.
    /// </summary>
    public int FileCount => Files.Count;

    public string FormattedFileSize => FormatSize(FileSize);
    public string FormattedWastedSpace => FormatSize(WastedSpace);

    public void UpdateWastedSpace()
    {
        // Every copy past the first counts as waste, e.g. 4 files of 1 MB give 3 MB. An empty
        // group gives a negative value.
        WastedSpace = FileSize * (Files.Count - 1);
        OnPropertyChanged(nameof(FileCount));
    }

    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        double size = bytes;
        // Stops at GB, so larger sizes read as thousands of GB, e.g. 2 TB shows as "2048 GB".
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        // Keeps at most two decimals and drops trailing zeros, e.g. 1536 bytes shows as "1.5 KB".
        return $"{size:0.##} {sizes[order]}";
    }
}

/// <summary>
/// Represents a single duplicate file entry.
/// </summary>
public partial class DuplicateFileViewModel : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime ModifiedDate { get; set; }
    public bool IsOriginal { get; set; }
    [ObservableProperty] private bool _isSelected;

    public string FormattedSize => FormatSize(Size);
    public string ModifiedDisplay => ModifiedDate.ToString("g");

    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        double size = bytes;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }
}

/*
 * Drives a duplicate-file view. It collects the folders to search, runs a scan through the service
 * taken from the application's service provider, and copies the returned groups into per-group and
 * per-file view models. It then deletes whichever files the user selected. Scan and delete each
 * set a busy flag for their duration and clear it in a finally block. Totals such as the selected
 * count and size are computed from DuplicateGroups on each read, so every step that changes groups
 * or selection raises their change notifications by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SystemCare.Core.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace SystemCare.ViewModels
{
    /// <summary>
    /// ViewModel for the Duplicate File Finder view.
    /// </summary>
    public partial class DuplicateFinderViewModel : ObservableObject
    {
        /// <summary>
        /// Resolved in the constructor from App.Services rather than passed in, so App.Services
        /// must be built before this view model is created.
        /// </summary>
        private readonly IDuplicateFinderService _duplicateFinderService;

        [ObservableProperty]
        private ObservableCollection<string> _searchPaths = new();

        [ObservableProperty]
        private ObservableCollection<DuplicateGroupViewModel> _duplicateGroups = new();

        [ObservableProperty]
        private DuplicateGroupViewModel? _selectedGroup;

        [ObservableProperty]
        private bool _isScanning;

        [ObservableProperty]
        private bool _isCleaning;

        [ObservableProperty]
        private string _statusMessage = "Add folders to scan for duplicates";

        [ObservableProperty]
        private double _scanProgress;

        [ObservableProperty]
        private bool _hasResults;

        [ObservableProperty]
        private int _duplicateCount;

        [ObservableProperty]
        private long _wastedSpace;

        [ObservableProperty]
        private DuplicateMatchMethod _selectedMatchMethod;

        /// <summary>
        /// Value in bytes, passed unchanged into the scan options.
        /// </summary>
        [ObservableProperty]
        private long _minFileSize = 1024;

        public string FormattedWastedSpace => FormatSize(WastedSpace);

        /// <summary>
        /// Recomputed on every read by walking all groups, and the generator raises no notification
        /// for it, so any code that changes selection or groups must call OnPropertyChanged for
        /// this and FormattedSelectedSize.
        /// </summary>
        public int SelectedFilesCount => DuplicateGroups.Sum(g => g.Files.Count(f => f.IsSelected));

        public long SelectedFilesSize => DuplicateGroups.Sum(g => g.Files.Where(f => f.IsSelected).Sum(f => f.Size));

        public string FormattedSelectedSize => FormatSize(SelectedFilesSize);

        public DuplicateFinderViewModel()
        {
            // GetRequiredService throws if the service was never registered, which fails
            // construction of the view model.
            _duplicateFinderService = App.Services.GetRequiredService<IDuplicateFinderService>();
            
            // Add default search paths
            SearchPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            // The defaults skip the duplicate check that AddFolder applies.
            SearchPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        }

        [RelayCommand]
        private void AddFolder()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select folder to scan"
            };

            if (dialog.ShowDialog() == true)
            {
                // Contains uses ordinary string equality, which is case-sensitive, so the same
                // folder typed with different casing counts as new.
                if (!SearchPaths.Contains(dialog.FolderName))
                {
                    SearchPaths.Add(dialog.FolderName);
                }
            }
        }

        [RelayCommand]
        private void RemoveFolder(string? path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                SearchPaths.Remove(path);
            }
        }

        [RelayCommand]
        private async Task ScanAsync()
        {
            // An empty list is refused before any state is reset, so earlier results stay visible.
            if (SearchPaths.Count == 0)
            {
                MessageBox.Show("Please add at least one folder to scan.", "No Folders", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Results from the previous scan are dropped before the new one starts.
            IsScanning = true;
            HasResults = false;
            DuplicateGroups.Clear();
            ScanProgress = 0;
            StatusMessage = "Scanning for duplicates...";

            try
            {
                // ToList takes a snapshot, so folders added or removed while the scan runs do not
                // affect it.
                var options = new DuplicateScanOptions
                {
                    SearchPaths = SearchPaths.ToList(),
                    MinFileSize = MinFileSize,
                    MatchMethod = SelectedMatchMethod
                };

                // Progress<T> captures the UI synchronization context at creation, so this handler
                // runs on the UI thread and can set bound properties directly.
                var progress = new Progress<DuplicateScanProgress>(p =>
                {
                    ScanProgress = p.ProgressPercentage;
                    StatusMessage = $"{p.CurrentPhase} {p.FilesScanned} files scanned, {p.DuplicatesFound} duplicates found";
                });

                var result = await _duplicateFinderService.ScanAsync(options, progress);

                if (result.Success)
                {
                    // The whole collection is replaced rather than refilled, and the generated
                    // setter notifies bindings of the new instance.
                    DuplicateGroups = new ObservableCollection<DuplicateGroupViewModel>(
                        result.DuplicateGroups.Select(g => new DuplicateGroupViewModel
                        {
                            Id = g.Id,
                            Hash = g.Hash,
                            FileSize = g.FileSize,
                            WastedSpace = g.WastedSpace,
                            Files = new ObservableCollection<DuplicateFileViewModel>(
                                g.Files.Select(f => new DuplicateFileViewModel
                                {
                                    Id = f.Id,
                                    FullPath = f.FullPath,
                                    FileName = f.FileName,
                                    FolderPath = f.FolderPath,
                                    Size = f.Size,
                                    ModifiedDate = f.ModifiedDate,
                                    IsSelected = f.IsSelected,
                                    IsOriginal = f.IsOriginal
                                }))
                        }));

                    HasResults = DuplicateGroups.Count > 0;
                    DuplicateCount = result.DuplicateFilesFound;
                    WastedSpace = result.WastedSpace;
                    // FormattedWastedSpace reads WastedSpace, which was set just above, so the
                    // message shows the new total.
                    StatusMessage = $"Found {DuplicateGroups.Count} duplicate groups ({DuplicateCount} files, {FormattedWastedSpace} wasted)";
                    // These three are computed properties with no backing field, so bindings learn
                    // of the new groups only through these explicit calls.
                    OnPropertyChanged(nameof(FormattedWastedSpace));
                    OnPropertyChanged(nameof(SelectedFilesCount));
                    OnPropertyChanged(nameof(FormattedSelectedSize));
                }
                else
                {
                    StatusMessage = $"Scan failed: {result.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsScanning = false;
                // Progress is forced to 100 on success, failure and exception alike.
                ScanProgress = 100;
            }
        }

        [RelayCommand]
        private async Task DeleteSelectedAsync()
        {
            // Files marked as original are never deleted, even if they are selected.
            var filesToDelete = DuplicateGroups
                .SelectMany(g => g.Files.Where(f => f.IsSelected && !f.IsOriginal))
                .ToList();

            if (filesToDelete.Count == 0)
            {
                MessageBox.Show("No duplicate files selected for deletion.", "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Worked example: two selected files of 1,024 and 2,048 bytes give 3,072, which the
            // dialog shows as "3 KB".
            var totalSize = filesToDelete.Sum(f => f.Size);
            var result = MessageBox.Show(
                $"Are you sure you want to delete {filesToDelete.Count} duplicate files?\n\n" +
                $"This will free up {FormatSize(totalSize)}.\n\n" +
                "This action cannot be undone!",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the dialog, cancels without changing
            // anything.
            if (result != MessageBoxResult.Yes)
                return;

            IsCleaning = true;
            StatusMessage = "Deleting duplicate files...";

            try
            {
                // Only the path and size are carried over to the service. Select is lazy, so the
                // objects are built when the service enumerates them.
                var filesToClean = filesToDelete.Select(f => new DuplicateFile
                {
                    FullPath = f.FullPath,
                    Size = f.Size
                });

                var cleanResult = await _duplicateFinderService.DeleteDuplicatesAsync(filesToClean);

                // A partial success still updates the view, because some files are gone from disk
                // even when others failed.
                if (cleanResult.Success || cleanResult.FilesDeleted > 0)
                {
                    // Remove deleted files from the view
                    foreach (var group in DuplicateGroups.ToList())
                    {
                        // Re-applies the same filter used to build filesToDelete, leaving out the
                        // files the service reports as failed, so they stay listed and selected.
                        foreach (var file in group.Files.Where(f => f.IsSelected && !f.IsOriginal && !cleanResult.FailedFiles.Contains(f.FullPath)).ToList())
                        {
                            // Both loops iterate over ToList copies, so removing items does not
                            // alter a collection that is being enumerated.
                            group.Files.Remove(file);
                        }

                        // Remove group if only one file remains
                        if (group.Files.Count <= 1)
                        {
                            // A group with one file or none no longer holds duplicates, so it
                            // leaves the list.
                            DuplicateGroups.Remove(group);
                        }
                        else
                        {
                            // The group's file list has shrunk, so its own wasted-space figure is
                            // refreshed before the totals below sum it.
                            group.UpdateWastedSpace();
                        }
                    }

                    StatusMessage = $"Deleted {cleanResult.FilesDeleted} files, recovered {FormatSize(cleanResult.SpaceRecovered)}" +
                        (cleanResult.FilesFailed > 0 ? $", {cleanResult.FilesFailed} files failed" : "");
                    // Totals are rebuilt from the groups that remain rather than taken from the
                    // service result.
                    WastedSpace = DuplicateGroups.Sum(g => g.WastedSpace);
                    DuplicateCount = DuplicateGroups.Sum(g => g.Files.Count);
                    HasResults = DuplicateGroups.Count > 0;
                    OnPropertyChanged(nameof(FormattedWastedSpace));
                    OnPropertyChanged(nameof(SelectedFilesCount));
                    OnPropertyChanged(nameof(FormattedSelectedSize));
                }
                else
                {
                    // When nothing was deleted the view keeps all groups and files.
                    StatusMessage = $"Delete completed with errors: {cleanResult.FilesFailed} files failed";
                }
            }
            finally
            {
                // There is no catch here, so an exception from the service still clears the flag
                // and then propagates to the command.
                IsCleaning = false;
            }
        }

        [RelayCommand]
        private void SelectAllDuplicates()
        {
            foreach (var group in DuplicateGroups)
            {
                // Select all except the original in each group
                foreach (var file in group.Files.Where(f => !f.IsOriginal))
                {
                    file.IsSelected = true;
                }
            }
            // Setting IsSelected on each file does not notify these totals, so they are raised
            // once after the loop.
            OnPropertyChanged(nameof(SelectedFilesCount));
            OnPropertyChanged(nameof(FormattedSelectedSize));
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var group in DuplicateGroups)
            {
                foreach (var file in group.Files)
                {
                    // Unlike SelectAllDuplicates, this also clears originals, so no file stays
                    // selected.
                    file.IsSelected = false;
                }
            }
            OnPropertyChanged(nameof(SelectedFilesCount));
            OnPropertyChanged(nameof(FormattedSelectedSize));
        }

        [RelayCommand]
        private void OpenInExplorer(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;

            try
            {
                // The /select switch opens the containing folder with the file highlighted. The
                // quotes keep paths with spaces intact, and the empty catch ignores any failure to
                // launch.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
            catch { }
        }

        private static string FormatSize(long bytes)
        {
            // Zero and negative sizes both display as "0 B".
            if (bytes <= 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            // Divides by 1024 until the value is below 1024 or TB is reached. For example,
            // 1,536,000 bytes gives 1500 KB and then about 1.46 MB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            // The "0.##" format keeps at most two decimals and drops trailing zeros, so 1,024
            // bytes shows as "1 KB".
            return $"{size:0.##} {sizes[order]}";
        }
    }
}

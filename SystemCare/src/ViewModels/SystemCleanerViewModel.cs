/*
 * Drives a cleaner screen that lets the user choose categories, scans for removable items and
 * deletes the chosen ones. Categories load once from the cleaner service, and their selections
 * become a CleanerScanOptions when a scan starts. ScanAsync fills Items from the service result,
 * and CleanAsync sends the selected items back to the service, then drops them from the list once
 * it reports success. Totals and status text are plain observable properties that both commands
 * keep updating, and computed properties get their change notices by hand.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;

namespace SystemCare.ViewModels
{
    /// <summary>
    /// ViewModel for the System Cleaner view
    /// </summary>
    public partial class SystemCleanerViewModel : ObservableObject
    {
        /// <summary>
        /// Taken from the application's service provider in the constructor rather than injected,
        /// so App.Services must already be built before this view model is created.
        /// </summary>
        private readonly ISystemCleanerService _cleanerService;

        [ObservableProperty]
        private bool _isScanning;

        [ObservableProperty]
        private bool _isCleaning;

        [ObservableProperty]
        private double _scanProgress;

        [ObservableProperty]
        private ObservableCollection<CleanerCategoryViewModel> _categories = new();

        [ObservableProperty]
        private ObservableCollection<CleanerItemViewModel> _items = new();

        [ObservableProperty]
        private string _statusMessage = "Ready to scan";

        [ObservableProperty]
        private string _currentScanCategory = string.Empty;

        [ObservableProperty]
        private bool _hasItems;

        [ObservableProperty]
        private long _totalSize;

        [ObservableProperty]
        private int _totalFiles;

        /// <summary>
        /// Computed from TotalSize with no notification of its own, so code that changes TotalSize
        /// must also raise a change for this name.
        /// </summary>
        public string FormattedTotalSize => FormatSize(TotalSize);
        /// <summary>
        /// Counts the selected items each time it is read; checkbox changes on single items do not
        /// refresh it, so only the commands here raise its change notice.
        /// </summary>
        public int SelectedItemsCount => Items.Count(i => i.IsSelected);

        public SystemCleanerViewModel()
        {
            // GetRequiredService throws if no ISystemCleanerService is registered, so construction
            // fails instead of leaving a null service.
            _cleanerService = App.Services.GetRequiredService<ISystemCleanerService>();
            LoadCategories();
        }

        private void LoadCategories()
        {
            var categories = _cleanerService.GetCategories();
            // Every top-level category starts selected, while each subcategory starts from the
            // service's IsEnabled flag, so risky subcategories can start off.
            Categories = new ObservableCollection<CleanerCategoryViewModel>(
                categories.Select(c => new CleanerCategoryViewModel
                {
                    Type = c.Type,
                    Name = c.Name,
                    Description = c.Description,
                    Icon = c.Icon,
                    IsSelected = true,
                    SubCategories = new ObservableCollection<CleanerSubCategoryViewModel>(
                        c.SubCategories.Select(sc => new CleanerSubCategoryViewModel
                        {
                            Id = sc.Id,
                            Name = sc.Name,
                            Description = sc.Description,
                            IsSelected = sc.IsEnabled,
                            IsRisky = sc.IsRisky
                        }))
                }));
        }

        [RelayCommand]
        private async Task ScanAsync()
        {
            // Stops a second scan from starting while one is already running, since both would
            // write the same totals and the same Items list.
            if (IsScanning) return;

            IsScanning = true;
            // Clears the old results at once, so stale items are not shown while the new scan
            // runs.
            Items.Clear();
            HasItems = false;
            ScanProgress = 0;
            TotalSize = 0;
            TotalFiles = 0;
            StatusMessage = "Scanning...";

            try
            {
                var options = BuildScanOptions();
                // Progress<T> posts each report to the synchronization context it was created on,
                // so these property updates reach the UI thread when the command runs there.
                var progress = new Progress<CleanerScanProgress>(p =>
                {
                    ScanProgress = p.ProgressPercentage;
                    CurrentScanCategory = p.CurrentCategory;
                    StatusMessage = $"Scanning: {p.CurrentCategory} ({p.FilesFound} files, {FormatSize(p.SizeFound)})";
                });

                var result = await _cleanerService.ScanAsync(options, progress);

                if (result.Success)
                {
                    // Replaces the collection rather than filling the old one, so the view rebinds
                    // once; every found item starts selected.
                    Items = new ObservableCollection<CleanerItemViewModel>(
                        result.Items.Select(i => new CleanerItemViewModel
                        {
                            Id = i.Id,
                            Category = i.Category,
                            Path = i.Path,
                            Description = i.Description,
                            Size = i.Size,
                            FileCount = i.FileCount,
                            IsSelected = true,
                            ItemType = i.ItemType
                        }));

                    HasItems = Items.Count > 0;
                    TotalSize = result.TotalSize;
                    TotalFiles = result.TotalFiles;

                    // Reads FormattedTotalSize after TotalSize is set, so the message shows the
                    // new total, for example 1536 bytes becomes "1.5 KB".
                    StatusMessage = $"Scan complete: {TotalFiles} files, {FormattedTotalSize} can be cleaned";
                    // These two are computed properties, so without these calls the view would
                    // keep showing the old values.
                    OnPropertyChanged(nameof(FormattedTotalSize));
                    OnPropertyChanged(nameof(SelectedItemsCount));
                }
                else
                {
                    StatusMessage = "Scan failed: " + result.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                // Runs on success, failure and exceptions alike, so the scan flag is always
                // cleared and the bar ends full even when the scan failed.
                IsScanning = false;
                ScanProgress = 100;
            }
        }

        [RelayCommand]
        private async Task CleanAsync()
        {
            // Takes a snapshot of the selection before the dialogs, so later removal acts on
            // exactly the items that were confirmed.
            var selectedItems = Items.Where(i => i.IsSelected).ToList();

            if (!selectedItems.Any())
            {
                System.Windows.MessageBox.Show(
                    "No items selected for cleaning.",
                    "Nothing Selected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Uses the sizes found by the scan, so the amount in the dialog is an estimate and not
            // what the service later reports.
            var totalSize = selectedItems.Sum(i => i.Size);

            var result = System.Windows.MessageBox.Show(
                $"Are you sure you want to clean {selectedItems.Count} items?\n\n" +
                $"This will free up approximately {FormatSize(totalSize)}.",
                "Confirm Clean",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes)
                return;

            IsCleaning = true;
            StatusMessage = "Cleaning...";

            try
            {
                // Deferred LINQ projection, so the CleanerItem objects are built only when the
                // service enumerates them.
                var cleanerItems = selectedItems.Select(i => new CleanerItem
                {
                    Id = i.Id,
                    Category = i.Category,
                    Path = i.Path,
                    Description = i.Description,
                    Size = i.Size,
                    ItemType = i.ItemType
                });

                var progress = new Progress<CleanerCleanProgress>(p =>
                {
                    StatusMessage = $"Cleaning: {p.CurrentItem} ({p.CompletedItems}/{p.TotalItems})";
                });

                // No catch block here, so an exception from the service leaves the method after
                // the finally block resets IsCleaning.
                var cleanResult = await _cleanerService.CleanAsync(cleanerItems, progress);

                if (cleanResult.Success)
                {
                    StatusMessage = $"Cleaned {cleanResult.ItemsCleaned} items, recovered {FormatSize(cleanResult.SpaceRecovered)}";

                    // Remove cleaned items from list
                    foreach (var item in selectedItems)
                    {
                        // Removes items by reference, which works because the snapshot holds the
                        // same instances as Items.
                        Items.Remove(item);
                    }
                    HasItems = Items.Count > 0;
                    // Totals are recounted from the items that remain, not taken from the
                    // service's recovered-space figure.
                    TotalSize = Items.Sum(i => i.Size);
                    TotalFiles = Items.Sum(i => i.FileCount);
                    OnPropertyChanged(nameof(FormattedTotalSize));
                    OnPropertyChanged(nameof(SelectedItemsCount));
                }
                else
                {
                    // On failure nothing is removed, so the list still shows every item, including
                    // ones that may have been cleaned.
                    StatusMessage = $"Clean completed with errors: {cleanResult.ItemsFailed} items failed";
                }
            }
            finally
            {
                IsCleaning = false;
            }
        }

        [RelayCommand]
        private void SelectAll()
        {
            foreach (var item in Items)
            {
                item.IsSelected = true;
            }
            // Item IsSelected changes do not reach this view model, so the selected count is
            // refreshed by hand after the loop.
            OnPropertyChanged(nameof(SelectedItemsCount));
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var item in Items)
            {
                item.IsSelected = false;
            }
            // Needed for the same reason as in SelectAll, so the count shows zero after the loop.
            OnPropertyChanged(nameof(SelectedItemsCount));
        }

        private CleanerScanOptions BuildScanOptions()
        {
            // Maps the UI selection onto scan flags: some flags come from a whole category by
            // type, others from a subcategory by id, and an id that is not found gives false.
            return new CleanerScanOptions
            {
                ScanTempFiles = IsCategoryEnabled(CleanerCategoryType.WindowsTemp),
                ScanRecycleBin = IsSubCategoryEnabled("recycle"),
                ScanWindowsLogs = IsSubCategoryEnabled("logs"),
                ScanWindowsUpdateCache = IsSubCategoryEnabled("update"),
                ScanThumbnailCache = IsSubCategoryEnabled("thumbs"),
                ScanMemoryDumps = IsSubCategoryEnabled("dumps"),
                ScanChrome = IsCategoryEnabled(CleanerCategoryType.ChromeCache),
                ScanEdge = IsCategoryEnabled(CleanerCategoryType.EdgeCache),
                ScanFirefox = IsCategoryEnabled(CleanerCategoryType.FirefoxCache),
                ScanOffice = IsCategoryEnabled(CleanerCategoryType.Office),
                ScanBrowserCache = true, // Always scan browser cache
                ScanBrowserCookies = IsSubCategoryEnabled("chrome_cookies") || IsSubCategoryEnabled("edge_cookies"),
                ScanBrowserHistory = IsSubCategoryEnabled("chrome_history") || IsSubCategoryEnabled("edge_history")
            };
        }

        private bool IsCategoryEnabled(CleanerCategoryType type)
        {
            // A category type that is missing from Categories counts as not selected, so it is
            // left out of the scan.
            return Categories.FirstOrDefault(c => c.Type == type)?.IsSelected ?? false;
        }

        private bool IsSubCategoryEnabled(string id)
        {
            // Searches the subcategories of every category, including ones whose parent is
            // unselected, and takes the first id that matches, so a duplicate id elsewhere is
            // ignored.
            return Categories
                .SelectMany(c => c.SubCategories)
                .FirstOrDefault(s => s.Id == id)?.IsSelected ?? false;
        }

        private static string FormatSize(long bytes)
        {
            // Zero and negative sizes both show as "0 B", which also keeps the loop below away
            // from them.
            if (bytes <= 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double size = bytes;
            // Divides by 1024 until the value is under 1024 or GB is reached, so 5 TB shows as
            // "5120 GB" and never moves past GB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            // The "0.##" format keeps up to two decimals and drops trailing zeros, so 1024 bytes
            // shows as "1 KB" and 1100 bytes as "1.07 KB".
            return $"{size:0.##} {sizes[order]}";
        }
    }

    public partial class CleanerCategoryViewModel : ObservableObject
    {
        public CleanerCategoryType Type { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;

        /// <summary>
        /// Only this member raises change notices; Name, Description, Icon and SubCategories are
        /// plain properties set once by the object initializer.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;

        public ObservableCollection<CleanerSubCategoryViewModel> SubCategories { get; set; } = new();
    }

    public partial class CleanerSubCategoryViewModel : ObservableObject
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Starts false here, but LoadCategories copies in the service's IsEnabled flag, which the
        /// scan options read through IsSubCategoryEnabled.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;
        public bool IsRisky { get; set; }
    }

    public partial class CleanerItemViewModel : ObservableObject
    {
        public string Id { get; set; } = string.Empty;
        public CleanerCategoryType Category { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public long Size { get; set; }
        public int FileCount { get; set; }
        public CleanerItemType ItemType { get; set; }

        /// <summary>
        /// Starts selected, so a fresh scan offers every found item for cleaning until the user
        /// clears some.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;

        /// <summary>
        /// Size is a plain property with no change notice, so this text is only right if Size is
        /// set before the view binds to it.
        /// </summary>
        public string FormattedSize => FormatSize(Size);

        /// <summary>
        /// Uses the same algorithm as the view model's FormatSize, so item sizes and totals are
        /// formatted the same way.
        /// </summary>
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
}

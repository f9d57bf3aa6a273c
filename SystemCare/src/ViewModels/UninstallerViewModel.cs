/*
 * Backs an uninstaller screen. Installed programs come from IUninstallerService into a master
 * list, and a filtered copy built from category flags and search text is what the view binds to.
 * The selected program can be uninstalled or force uninstalled after a confirmation, and the list
 * is then reloaded. Leftovers from ILeftoverScanner are shown as pre-selected items that can then
 * be cleaned. IsLoading and StatusMessage are shared by every operation, and the computed counts
 * and sizes are refreshed only by explicit OnPropertyChanged calls after the data they read
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SystemCare.Core.Services;
using SystemCare.Models;

namespace SystemCare.ViewModels;

public partial class UninstallerViewModel : ObservableObject
{
    private readonly IUninstallerService _uninstallerService;
    private readonly ILeftoverScanner _leftoverScanner;

    [ObservableProperty]
    private ObservableCollection<InstalledProgram> _programs = new();
    
    /// <summary>
    /// Master list from the last successful load; Programs is rebuilt from it by FilterPrograms,
    /// and TotalProgramsCount and TotalInstalledSize read it directly.
    /// </summary>
    private List<InstalledProgram> _allPrograms = new();

    [ObservableProperty]
    private InstalledProgram? _selectedProgram;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    // Leftovers
    [ObservableProperty]
    private bool _showLeftovers;

    [ObservableProperty]
    private ObservableCollection<LeftoverItem> _leftovers = new();

    // Filters
    [ObservableProperty]
    private bool _showAllPrograms = true;

    [ObservableProperty]
    private bool _showRecentPrograms;

    [ObservableProperty]
    private bool _showLargePrograms;

    [ObservableProperty]
    private bool _showWindowsApps;

    // Computed Properties
    public int TotalProgramsCount => _allPrograms.Count;
    /// <summary>
    /// These computed values are not tracked by the toolkit, so each one updates only when a method
    /// below raises its change notification.
    /// </summary>
    public int FilteredProgramsCount => Programs.Count;
    public int SelectedProgramsCount => Programs.Count(p => p.IsSelected);
    public string TotalInstalledSize => FormatSize(_allPrograms.Sum(p => p.EstimatedSize));
    /// <summary>
    /// The precedence here (recent, then large, then Windows apps) matches the if/else chain in
    /// FilterPrograms, so the title agrees with the filter applied when several flags are true.
    /// </summary>
    public string CurrentCategoryTitle => ShowRecentPrograms ? "Recently Installed" : 
                                          ShowLargePrograms ? "Large Programs" : 
                                          ShowWindowsApps ? "Windows Apps" : "All Programs";
    public string SelectedLeftoversSize => FormatSize(Leftovers.Where(l => l.IsSelected).Sum(l => l.Size));

    public UninstallerViewModel()
    {
        // Resolves services from App.Services, which must already be built; GetRequiredService
        // throws if a service is not registered. The load started after this is not awaited, so
        // the view model is returned before any programs arrive.
        _uninstallerService = App.Services.GetRequiredService<IUninstallerService>();
        _leftoverScanner = App.Services.GetRequiredService<ILeftoverScanner>();
        
        // Auto-load on startup
        _ = LoadProgramsCommand.ExecuteAsync(null);
    }

    partial void OnSearchTextChanged(string value)
    {
        FilterPrograms();
    }

    /// <summary>
    /// Only a flag becoming true refilters. Clearing a flag is ignored, so if every flag ends up
    /// false the list keeps its last filter until a flag is set or the search text changes.
    /// </summary>
    partial void OnShowAllProgramsChanged(bool value)
    {
        if (value) FilterPrograms();
    }

    partial void OnShowRecentProgramsChanged(bool value)
    {
        if (value) FilterPrograms();
    }

    partial void OnShowLargeProgramsChanged(bool value)
    {
        if (value) FilterPrograms();
    }

    partial void OnShowWindowsAppsChanged(bool value)
    {
        if (value) FilterPrograms();
    }

    [RelayCommand]
    private async Task LoadProgramsAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading installed programs...";

        try
        {
            var programs = await _uninstallerService.GetInstalledProgramsAsync();
            
            // Each service record is copied into a new InstalledProgram without IsSelected, so a
            // reload drops any selection marks.
            _allPrograms = programs.Select(p => new InstalledProgram
            {
                Id = p.Id,
                Name = p.Name,
                Publisher = p.Publisher,
                Version = p.Version,
                InstallDate = p.InstallDate,
                EstimatedSize = p.EstimatedSize,
                InstallLocation = p.InstallLocation,
                UninstallString = p.UninstallString,
                QuietUninstallString = p.QuietUninstallString,
                ModifyPath = p.ModifyPath,
                IconPath = p.IconPath,
                RegistryKeyPath = p.RegistryKeyPath,
                IsSystemComponent = p.IsSystemComponent,
                Is64Bit = p.Is64Bit
            }).ToList();

            // Programs must be rebuilt before the notifications so bound counts read the new list.
            FilterPrograms();
            StatusMessage = $"Found {_allPrograms.Count} installed programs";
            OnPropertyChanged(nameof(TotalProgramsCount));
            OnPropertyChanged(nameof(TotalInstalledSize));
        }
        catch (Exception ex)
        {
            // On failure _allPrograms and Programs keep whatever the previous load produced.
            StatusMessage = $"Error loading programs: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void FilterPrograms()
    {
        var filtered = _allPrograms.AsEnumerable();

        // Apply category filter
        if (ShowRecentPrograms)
        {
            // Uses local time; a program installed 30 days and one hour ago is excluded.
            var thirtyDaysAgo = DateTime.Now.AddDays(-30);
            filtered = filtered.Where(p => p.InstallDate >= thirtyDaysAgo);
        }
        else if (ShowLargePrograms)
        {
            // The threshold is 104,857,600 bytes, and this is the only category that reorders,
            // putting the largest first; the others keep the service's order.
            filtered = filtered.Where(p => p.EstimatedSize > 100 * 1024 * 1024) // > 100 MB
                              .OrderByDescending(p => p.EstimatedSize);
        }
        else if (ShowWindowsApps)
        {
            filtered = filtered.Where(p => p.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));
        }

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Search narrows the category result, matching name or publisher case-insensitively.
            filtered = filtered.Where(p => 
                p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                p.Publisher.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // A new collection is assigned each time rather than edited in place, so SelectedProgram
        // can point at an item no longer in the list.
        Programs = new ObservableCollection<InstalledProgram>(filtered);
        OnPropertyChanged(nameof(FilteredProgramsCount));
        OnPropertyChanged(nameof(CurrentCategoryTitle));
    }

    [RelayCommand]
    private async Task UninstallSelectedAsync()
    {
        if (SelectedProgram == null) return;

        var result = MessageBox.Show(
            $"Are you sure you want to uninstall '{SelectedProgram.Name}'?",
            "Confirm Uninstall",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Uninstalling {SelectedProgram.Name}...";

        try
        {
            // Name and location are kept for the leftover scan, which runs after the program is
            // gone and before the list reload replaces the items.
            var programName = SelectedProgram.Name;
            var installLocation = SelectedProgram.InstallLocation;

            var uninstallResult = await _uninstallerService.UninstallProgramAsync(SelectedProgram.Id);

            if (uninstallResult.Success)
            {
                StatusMessage = $"Successfully uninstalled {programName}";
                
                // Ask to scan for leftovers
                var scanResult = MessageBox.Show(
                    "Uninstall completed. Would you like to scan for leftover files and registry entries?",
                    "Scan for Leftovers",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // The scan runs before the reload. Its own finally clears IsLoading, and
                // LoadProgramsAsync then sets and clears it again.
                if (scanResult == MessageBoxResult.Yes)
                {
                    await ScanForLeftoversAsync(programName, installLocation);
                }

                // Refresh the list
                await LoadProgramsAsync();
            }
            else
            {
                StatusMessage = $"Uninstall failed: {uninstallResult.ErrorMessage}";
                MessageBox.Show(
                    $"Failed to uninstall {programName}.\n\n{uninstallResult.ErrorMessage}",
                    "Uninstall Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ForceUninstallSelectedAsync()
    {
        if (SelectedProgram == null) return;

        var result = MessageBox.Show(
            $"Force uninstall will remove '{SelectedProgram.Name}' and delete its files and registry entries.\n\n" +
            "This action cannot be undone. Are you sure?",
            "Confirm Force Uninstall",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Force uninstalling {SelectedProgram.Name}...";

        try
        {
            // The name is taken before the await, as the selection may be cleared or changed
            // while the force uninstall runs.
            var programName = SelectedProgram.Name;
            // Unlike the normal path, success here offers no leftover scan, and failure only
            // updates StatusMessage with no dialog.
            var uninstallResult = await _uninstallerService.ForceUninstallProgramAsync(SelectedProgram.Id);

            if (uninstallResult.Success)
            {
                StatusMessage = $"Successfully force uninstalled {programName}";
                await LoadProgramsAsync();
            }
            else
            {
                StatusMessage = $"Force uninstall failed: {uninstallResult.ErrorMessage}";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ScanLeftoversForSelectedAsync()
    {
        if (SelectedProgram == null) return;
        // Passes explicit values so ScanForLeftoversAsync does not fall back to the selection
        // itself.
        await ScanForLeftoversAsync(SelectedProgram.Name, SelectedProgram.InstallLocation);
    }

    /// <summary>
    /// Null arguments fall back to the current selection. A null or empty name returns without
    /// touching IsLoading or the panel.
    /// </summary>
    private async Task ScanForLeftoversAsync(string? programName = null, string? installLocation = null)
    {
        var name = programName ?? SelectedProgram?.Name;
        var location = installLocation ?? SelectedProgram?.InstallLocation;

        if (string.IsNullOrEmpty(name)) return;

        IsLoading = true;
        StatusMessage = $"Scanning for leftovers from {name}...";
        // Hides the previous results while the scan runs.
        ShowLeftovers = false;

        try
        {
            var options = new LeftoverScanOptions
            {
                ProgramName = name,
                InstallLocation = location,
                ScanFileSystem = true,
                ScanRegistry = true
            };

            var result = await _leftoverScanner.ScanAsync(options);

            // A failed scan and a scan with no items both report "No leftover items found"; the
            // old Leftovers collection stays but is hidden.
            if (result.Success && result.Leftovers.Any())
            {
                // Every item starts selected, so cleaning without changes removes everything
                // found.
                Leftovers = new ObservableCollection<LeftoverItem>(
                    result.Leftovers.Select(l => new LeftoverItem
                    {
                        Type = l.Type,
                        Path = l.Path,
                        Description = l.Description,
                        Size = l.Size,
                        RelatedProgram = name,
                        IsSelected = true
                    }));

                ShowLeftovers = true;
                // Reports raw bytes with thousands separators, e.g. 1234567 shows as "1,234,567
                // bytes", while the panel uses the FormatSize text from SelectedLeftoversSize.
                StatusMessage = $"Found {Leftovers.Count} leftover items ({result.Leftovers.Sum(l => l.Size):N0} bytes)";
                // This is the only place SelectedLeftoversSize is re-raised, so toggling items
                // afterwards does not update it from this class.
                OnPropertyChanged(nameof(SelectedLeftoversSize));
            }
            else
            {
                StatusMessage = "No leftover items found";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error scanning for leftovers: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenInstallLocation()
    {
        if (SelectedProgram == null || string.IsNullOrEmpty(SelectedProgram.InstallLocation))
            return;

        try
        {
            // Explorer is started only for an existing directory, with the path as its argument; a
            // missing folder gets a warning instead.
            if (Directory.Exists(SelectedProgram.InstallLocation))
            {
                Process.Start("explorer.exe", SelectedProgram.InstallLocation);
            }
            else
            {
                MessageBox.Show("Install location not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void CloseLeftovers()
    {
        ShowLeftovers = false;
    }

    [RelayCommand]
    private async Task CleanLeftoversAsync()
    {
        // Takes a snapshot of the checked items so later changes to checkboxes don't alter what is
        // cleaned.
        var selectedItems = Leftovers.Where(l => l.IsSelected).ToList();
        if (selectedItems.Count == 0)
        {
            MessageBox.Show("No leftover items selected.", "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to remove {selectedItems.Count} leftover items?",
            "Confirm Cleanup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = $"Cleaning leftover items...";

        try
        {
            // Only type, path and size go back to the scanner. The Select is lazy and is
            // enumerated inside CleanAsync.
            var leftoverItems = selectedItems.Select(l => new LeftoverInfo
            {
                Type = l.Type,
                Path = l.Path,
                Size = l.Size
            });

            var cleanResult = await _leftoverScanner.CleanAsync(leftoverItems);

            StatusMessage = $"Cleaned {cleanResult.ItemsCleaned} items, {cleanResult.ItemsFailed} failed";
            
            // On any failure the panel stays open with all items, including ones already removed;
            // the return still runs the finally.
            if (cleanResult.ItemsFailed > 0)
            {
                MessageBox.Show(
                    $"Cleaned {cleanResult.ItemsCleaned} items.\n{cleanResult.ItemsFailed} items could not be removed.",
                    "Cleanup Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            ShowLeftovers = false;
            // Clears the existing collection in place; SelectedLeftoversSize is not re-raised
            // here.
            Leftovers.Clear();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectAllPrograms()
    {
        // Only the filtered items are affected; programs hidden by the current filter keep their
        // IsSelected value.
        foreach (var program in Programs)
        {
            program.IsSelected = true;
        }
        OnPropertyChanged(nameof(SelectedProgramsCount));
    }

    [RelayCommand]
    private void DeselectAllPrograms()
    {
        foreach (var program in Programs)
        {
            program.IsSelected = false;
        }
        OnPropertyChanged(nameof(SelectedProgramsCount));
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints up to two
    /// decimals. For example, 1,572,864 becomes 1536 KB and then 1.5 MB, giving "1.5 MB"; zero or
    /// negative input gives "0 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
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

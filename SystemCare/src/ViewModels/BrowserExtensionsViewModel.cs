/*
 * Detects installed browsers, lists the extensions of the selected one, and lets the user filter,
 * select, remove or open them in a WPF view. The constructor starts browser detection, which
 * selects the first detected browser; that selection change starts the extension load. The
 * extension load fills the master list _allExtensions, and FilterExtensions rebuilds the visible
 * Extensions collection from it whenever the list or SearchText changes. Removal acts on checked
 * items in the visible list and deletes them from both lists. The count properties are computed on
 * read, so the code raises their change notifications itself after each step that alters them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;
using SystemCare.Models;

namespace SystemCare.ViewModels;

/// <summary>
/// ViewModel for managing browser extensions
/// </summary>
public partial class BrowserExtensionsViewModel : ObservableObject
{
    /// <summary>
    /// Resolved from App.Services in the constructor, so the service must be registered before this
    /// view model is created.
    /// </summary>
    private readonly IBrowserExtensionService _extensionService;

    [ObservableProperty]
    private ObservableCollection<InstalledBrowser> _browsers = new();

    [ObservableProperty]
    private InstalledBrowser? _selectedBrowser;

    [ObservableProperty]
    private ObservableCollection<BrowserExtension> _extensions = new();

    [ObservableProperty]
    private BrowserExtension? _selectedExtension;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Select a browser to view extensions";

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Master list for the current browser; Extensions holds filtered, name-sorted references to
    /// these same objects, so an item's IsSelected flag survives refiltering.
    /// </summary>
    private List<BrowserExtension> _allExtensions = new();

    public int TotalExtensionsCount => _allExtensions.Count;
    public int FilteredExtensionsCount => Extensions.Count;
    /// <summary>
    /// Counts only visible items; change notification for it is raised only by SelectAll,
    /// DeselectAll and removal.
    /// </summary>
    public int SelectedExtensionsCount => Extensions.Count(e => e.IsSelected);

    public BrowserExtensionsViewModel()
    {
        _extensionService = App.Services.GetRequiredService<IBrowserExtensionService>();
        // Not awaited, so the constructor returns before detection finishes; errors end up in
        // StatusMessage.
        _ = LoadBrowsersCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadBrowsersAsync()
    {
        IsLoading = true;
        StatusMessage = "Detecting installed browsers...";

        try
        {
            var browsers = await _extensionService.GetInstalledBrowsersAsync();
            
            // Keeps only detected browsers and copies them into new objects; replacing the whole
            // collection raises a single Browsers change.
            Browsers = new ObservableCollection<InstalledBrowser>(
                browsers.Where(b => b.IsDetected).Select(b => new InstalledBrowser
                {
                    Type = b.Type,
                    Name = b.Name,
                    Version = b.Version,
                    InstallPath = b.InstallPath,
                    UserDataPath = b.UserDataPath,
                    IsDetected = b.IsDetected
                }));

            if (Browsers.Count > 0)
            {
                StatusMessage = $"Found {Browsers.Count} browser(s). Select one to view extensions.";
                // Setting the selection triggers OnSelectedBrowserChanged, which starts loading
                // this browser's extensions.
                SelectedBrowser = Browsers.First();
            }
            else
            {
                StatusMessage = "No supported browsers found.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error detecting browsers: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadExtensionsAsync(InstalledBrowser? browser)
    {
        if (browser == null) return;

        IsLoading = true;
        StatusMessage = $"Loading extensions from {browser.Name}...";
        // Cleared before the await so the previous browser's extensions are not shown while the
        // new list loads.
        _allExtensions.Clear();
        Extensions.Clear();

        try
        {
            var extensions = await _extensionService.GetExtensionsAsync(browser.Type);
            // Another browser selected meanwhile has started its own load; this older result must
            // not replace that browser's list.
            if (browser != SelectedBrowser) return;
            
            _allExtensions = extensions.Select(e => new BrowserExtension
            {
                Id = e.Id,
                Name = e.Name,
                Version = e.Version,
                Description = e.Description,
                Browser = e.Browser,
                BrowserProfile = e.BrowserProfile,
                IsEnabled = e.IsEnabled,
                IconPath = e.IconPath,
                InstallPath = e.InstallPath,
                InstallDate = e.InstallDate
            }).ToList();

            // Stores the unfiltered count on the browser object itself.
            browser.ExtensionCount = _allExtensions.Count;
            FilterExtensions();

            StatusMessage = $"Found {_allExtensions.Count} extension(s) in {browser.Name}";
            // TotalExtensionsCount is computed, so its change must be raised by hand.
            OnPropertyChanged(nameof(TotalExtensionsCount));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading extensions: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A null selection starts no load and leaves the current lists as they are.
    /// </summary>
    partial void OnSelectedBrowserChanged(InstalledBrowser? value)
    {
        if (value != null)
        {
            // Fire-and-forget again; selecting another browser while one is loading starts a
            // second load that can finish in either order, and only the selected browser's applies.
            _ = LoadExtensionsCommand.ExecuteAsync(value);
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        FilterExtensions();
    }

    private void FilterExtensions()
    {
        // Whitespace-only search text shows every extension; otherwise "ad" matches a name like
        // "AdBlock" or any description containing "ad", ignoring case.
        var filtered = _allExtensions.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(e =>
                e.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                e.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }

        // A new collection each call, raising one Extensions change instead of one per item.
        Extensions = new ObservableCollection<BrowserExtension>(filtered.OrderBy(e => e.Name));
        OnPropertyChanged(nameof(FilteredExtensionsCount));
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        // Only checked items that pass the current filter are removed; checked items hidden by the
        // search stay.
        var selected = Extensions.Where(e => e.IsSelected).ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show("No extensions selected.", "Nothing Selected", 
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to remove {selected.Count} extension(s)?\n\n" +
            "This will delete the extension files. You may need to restart your browser.",
            "Confirm Removal",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        int removed = 0;
        int failed = 0;

        // Removes one extension at a time; a failed removal is counted and the loop goes on with
        // the next.
        foreach (var extension in selected)
        {
            StatusMessage = $"Removing {extension.Name}...";

            // The service gets only the id, name, browser and install path of the extension.
            var info = new BrowserExtensionInfo
            {
                Id = extension.Id,
                Name = extension.Name,
                Browser = extension.Browser,
                InstallPath = extension.InstallPath
            };

            var removeResult = await _extensionService.RemoveExtensionAsync(info);
            
            if (removeResult.Success)
            {
                // Removed from both lists so they stay in step without a reload.
                _allExtensions.Remove(extension);
                Extensions.Remove(extension);
                removed++;
            }
            else
            {
                failed++;
            }
        }

        IsLoading = false;
        // With 3 selected, 2 removed and 1 failed, this reads "Removed 2 extension(s), 1 failed".
        StatusMessage = $"Removed {removed} extension(s){(failed > 0 ? $", {failed} failed" : "")}";
        OnPropertyChanged(nameof(TotalExtensionsCount));
        OnPropertyChanged(nameof(FilteredExtensionsCount));
        OnPropertyChanged(nameof(SelectedExtensionsCount));

        // When nothing was removed, no summary box appears and failures show only in the status
        // message.
        if (removed > 0)
        {
            MessageBox.Show(
                $"Successfully removed {removed} extension(s).\n" +
                (failed > 0 ? $"{failed} extension(s) could not be removed.\n" : "") +
                "\nPlease restart your browser for changes to take effect.",
                "Removal Complete",
                MessageBoxButton.OK,
                failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Touches only the items visible under the current filter.
        foreach (var extension in Extensions)
        {
            extension.IsSelected = true;
        }
        OnPropertyChanged(nameof(SelectedExtensionsCount));
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var extension in Extensions)
        {
            extension.IsSelected = false;
        }
        OnPropertyChanged(nameof(SelectedExtensionsCount));
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (SelectedBrowser != null)
        {
            // Runs the same reload as a browser selection, and FilterExtensions then applies the
            // current search text again.
            await LoadExtensionsAsync(SelectedBrowser);
        }
    }

    [RelayCommand]
    private void OpenExtensionFolder()
    {
        if (SelectedExtension == null || string.IsNullOrEmpty(SelectedExtension.InstallPath))
            return;

        try
        {
            var path = SelectedExtension.InstallPath;
            // InstallPath may name a file; in that case its containing folder is opened.
            if (File.Exists(path))
            {
                path = Path.GetDirectoryName(path) ?? path;
            }

            if (Directory.Exists(path))
            {
                // Opens the folder in Windows Explorer, passing the path as its argument.
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            else
            {
                MessageBox.Show("Extension folder not found.", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open folder: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/*
 * Drives a registry scan-and-clean page. It loads selectable categories from the registry cleaner
 * service, turns the checked categories into scan options, runs the scan with progress updates,
 * and turns the results into selectable issue rows. Preset scan commands first overwrite the
 * category checkboxes for their level and then run the shared scan, while QuickClean and AutoClean
 * chain a scan into the clean step. Cleaning asks for confirmation, sends the selected issues to
 * the service and removes them from the list on success. SelectedIssuesCount and TotalIssuesCount
 * are computed, so every method that changes Issues or selection raises their notifications by
 * hand.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;
using Microsoft.Win32;
using SystemCare.Models;

namespace SystemCare.ViewModels;

/// <summary>
/// ViewModel for the Registry Cleaner page
/// </summary>
public partial class RegistryCleanerViewModel : ObservableObject
{
    /// <summary>
    /// Resolved from the application's service provider in the constructor rather than injected.
    /// </summary>
    private readonly IRegistryCleanerService _registryCleanerService;

    [ObservableProperty]
    private ObservableCollection<RegistryCategoryItem> _categories = new();

    [ObservableProperty]
    private ObservableCollection<RegistryIssue> _issues = new();

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isCleaning;

    [ObservableProperty]
    private string _statusMessage = "Ready to scan";

    [ObservableProperty]
    private double _scanProgress;

    [ObservableProperty]
    private string _currentScanCategory = string.Empty;

    [ObservableProperty]
    private bool _hasIssues;

    [ObservableProperty]
    private bool _showRegistryCleaner = true;

    [ObservableProperty]
    private bool _showRegistryTuner;

    [ObservableProperty]
    private bool _showBackupCenter;

    /// <summary>
    /// Only written by the scan commands; the scan options themselves come from the category
    /// checkboxes, not from this value.
    /// </summary>
    [ObservableProperty]
    private ScanLevel _currentScanLevel;

    /// <summary>
    /// Plain computed properties with no backing field, so they only refresh in bindings when a
    /// method explicitly raises OnPropertyChanged for them.
    /// </summary>
    public int SelectedIssuesCount => Issues.Count(i => i.IsSelected);
    public int TotalIssuesCount => Issues.Count;

    /// <summary>
    /// Called when ShowRegistryCleaner changes, closes other panels
    /// </summary>
    partial void OnShowRegistryCleanerChanged(bool value)
    {
        // Only a true value closes the others, so setting a flag to false leaves every panel
        // hidden. The nested false assignments re-enter the sibling handlers, which ignore false,
        // so there is no loop.
        if (value)
        {
            ShowRegistryTuner = false;
            ShowBackupCenter = false;
        }
    }

    /// <summary>
    /// Called when ShowRegistryTuner changes, closes other panels
    /// </summary>
    partial void OnShowRegistryTunerChanged(bool value)
    {
        if (value)
        {
            ShowRegistryCleaner = false;
            ShowBackupCenter = false;
        }
    }

    /// <summary>
    /// Called when ShowBackupCenter changes, closes other panels
    /// </summary>
    partial void OnShowBackupCenterChanged(bool value)
    {
        if (value)
        {
            ShowRegistryCleaner = false;
            ShowRegistryTuner = false;
        }
    }

    public RegistryCleanerViewModel()
    {
        // GetRequiredService throws if the service is not registered, so the provider must be
        // configured before this view model is constructed.
        _registryCleanerService = App.Services.GetRequiredService<IRegistryCleanerService>();
        LoadCategories();
    }

    private void LoadCategories()
    {
        var categories = _registryCleanerService.GetCategories();
        // Every category starts checked, so a Custom scan run before any preset covers all
        // categories.
        Categories = new ObservableCollection<RegistryCategoryItem>(
            categories.Select(c => new RegistryCategoryItem
            {
                Category = c.Category,
                Name = c.Name,
                Description = c.Description,
                IsSelected = true
            }));
    }

    [RelayCommand]
    private async Task ScanQuickAsync()
    {
        CurrentScanLevel = ScanLevel.Quick;
        SetCategoriesForLevel(ScanLevel.Quick);
        await ScanRegistryAsync();
    }

    [RelayCommand]
    private async Task ScanSafeAsync()
    {
        CurrentScanLevel = ScanLevel.Safe;
        SetCategoriesForLevel(ScanLevel.Safe);
        await ScanRegistryAsync();
    }

    [RelayCommand]
    private async Task ScanModerateAsync()
    {
        CurrentScanLevel = ScanLevel.Moderate;
        SetCategoriesForLevel(ScanLevel.Moderate);
        await ScanRegistryAsync();
    }

    [RelayCommand]
    private async Task ScanAdvancedAsync()
    {
        CurrentScanLevel = ScanLevel.Advanced;
        SetCategoriesForLevel(ScanLevel.Advanced);
        await ScanRegistryAsync();
    }

    [RelayCommand]
    private async Task ScanCustomAsync()
    {
        // Skips SetCategoriesForLevel, so whatever checkboxes are set right now decide the scan.
        CurrentScanLevel = ScanLevel.Custom;
        // Uses current checkbox selection
        await ScanRegistryAsync();
    }

    [RelayCommand]
    private async Task QuickCleanAsync()
    {
        // CleanSelectedAsync still shows its confirmation dialog, so the user can decline after
        // the scan.
        await ScanQuickAsync();
        if (HasIssues)
        {
            await CleanSelectedAsync();
        }
    }

    [RelayCommand]
    private async Task AutoCleanAsync()
    {
        await ScanSafeAsync();
        if (HasIssues)
        {
            // Auto clean - select all issues except high severity ones
            foreach (var issue in Issues)
            {
                // Overrides the all-selected state set by the scan: for issues of Low, Medium and
                // High severity, only the first two stay selected.
                issue.IsSelected = issue.Severity != RegistryIssueSeverityLevel.High;
            }
            // The loop changes selection without touching Issues itself, so the count notification
            // has to be raised here.
            OnPropertyChanged(nameof(SelectedIssuesCount));
            await CleanSelectedAsync();
        }
    }

    private void SetCategoriesForLevel(ScanLevel level)
    {
        foreach (var cat in Categories)
        {
            // Quick checks 3 categories, Safe checks 5, Moderate checks everything except COM
            // entries and shared DLLs, and Advanced checks all. Any other level, such as Custom,
            // keeps each checkbox as it is.
            cat.IsSelected = level switch
            {
                ScanLevel.Quick => cat.Category is
                    RegistryIssueCategoryType.InvalidFileReference or
                    RegistryIssueCategoryType.ObsoleteSoftware or
                    RegistryIssueCategoryType.BrokenShortcut,
                ScanLevel.Safe => cat.Category is
                    RegistryIssueCategoryType.InvalidFileReference or
                    RegistryIssueCategoryType.InvalidFolderReference or
                    RegistryIssueCategoryType.ObsoleteSoftware or
                    RegistryIssueCategoryType.BrokenShortcut or
                    RegistryIssueCategoryType.OrphanedMuiCache,
                ScanLevel.Moderate => cat.Category is
                    not RegistryIssueCategoryType.InvalidComEntry and
                    not RegistryIssueCategoryType.InvalidSharedDll,
                ScanLevel.Advanced => true,
                _ => cat.IsSelected
            };
        }
    }

    [RelayCommand]
    private async Task ScanRegistryAsync()
    {
        // Re-entry guard: a second scan request while one runs returns at once, though a preset
        // command that called it has already rewritten the checkboxes.
        if (IsScanning) return;

        IsScanning = true;
        // Clears the current collection in place so the list empties immediately; on success the
        // collection is replaced wholesale further down.
        Issues.Clear();
        HasIssues = false;
        OnPropertyChanged(nameof(TotalIssuesCount));
        OnPropertyChanged(nameof(SelectedIssuesCount));
        ScanProgress = 0;
        StatusMessage = "Starting registry scan...";

        try
        {
            var options = new RegistryScanOptions
            {
                ScanInvalidFileReferences = IsCategorySelected(RegistryIssueCategoryType.InvalidFileReference),
                ScanInvalidFolderReferences = IsCategorySelected(RegistryIssueCategoryType.InvalidFolderReference),
                ScanObsoleteSoftware = IsCategorySelected(RegistryIssueCategoryType.ObsoleteSoftware),
                ScanInvalidComEntries = IsCategorySelected(RegistryIssueCategoryType.InvalidComEntry),
                ScanInvalidFileAssociations = IsCategorySelected(RegistryIssueCategoryType.InvalidFileAssociation),
                ScanBrokenShortcuts = IsCategorySelected(RegistryIssueCategoryType.BrokenShortcut),
                ScanOrphanedMuiCache = IsCategorySelected(RegistryIssueCategoryType.OrphanedMuiCache),
                ScanInvalidFonts = IsCategorySelected(RegistryIssueCategoryType.InvalidFont),
                ScanInvalidStartupEntries = IsCategorySelected(RegistryIssueCategoryType.InvalidStartupEntry),
                ScanObsoleteHelpFiles = IsCategorySelected(RegistryIssueCategoryType.ObsoleteHelpFile),
                ScanInvalidInstallers = IsCategorySelected(RegistryIssueCategoryType.InvalidInstaller),
                ScanInvalidSharedDlls = IsCategorySelected(RegistryIssueCategoryType.InvalidSharedDll),
                ScanInvalidAppPaths = IsCategorySelected(RegistryIssueCategoryType.InvalidAppPath)
            };

            // Progress<T> posts its callback to the synchronization context captured at
            // construction, so when created on the UI thread these bound properties are updated
            // there.
            var progress = new Progress<RegistryScanProgress>(p =>
            {
                ScanProgress = p.ProgressPercentage;
                CurrentScanCategory = p.CurrentCategory;
                StatusMessage = $"Scanning: {p.CurrentCategory} ({p.IssuesFound} issues found)";
            });

            var result = await _registryCleanerService.ScanAsync(options, progress);

            // A service-reported failure leaves Issues empty and HasIssues false, so the chained
            // clean commands skip cleaning.
            if (result.Success)
            {
                // Each result is copied into a new row that starts selected; assigning a new
                // collection raises the Issues change through the generated property.
                Issues = new ObservableCollection<RegistryIssue>(
                    result.Issues.Select(i => new RegistryIssue
                    {
                        Id = i.Id,
                        Category = i.Category,
                        KeyPath = i.KeyPath,
                        ValueName = i.ValueName,
                        CurrentValue = i.CurrentValue,
                        Description = i.Description,
                        Severity = i.Severity,
                        IsSelected = true
                    }));
                HasIssues = Issues.Count > 0;
                StatusMessage = $"Scan complete. Found {Issues.Count} issues.";
                OnPropertyChanged(nameof(TotalIssuesCount));
                OnPropertyChanged(nameof(SelectedIssuesCount));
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
            // Runs after success, reported failure or exception alike, so the progress bar always
            // ends at 100.
            IsScanning = false;
            ScanProgress = 100;
        }
    }

    [RelayCommand]
    private async Task CleanSelectedAsync()
    {
        // Materialised as a list so the rows can later be removed from Issues without enumerating
        // the collection being changed.
        var selectedIssues = Issues.Where(i => i.IsSelected).ToList();
        if (!selectedIssues.Any())
        {
            MessageBox.Show("No issues selected for cleaning.", "Nothing Selected",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to clean {selectedIssues.Count} registry issues?\n\n" +
            "A backup will be created before cleaning.",
            "Confirm Registry Clean",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes returns before IsCleaning is set, so nothing changes.
        if (result != MessageBoxResult.Yes) return;

        IsCleaning = true;
        StatusMessage = "Cleaning registry issues...";

        try
        {
            // Maps rows back to the service's issue type, dropping the selection flag. Exceptions
            // from this call are not caught here; the finally block still resets IsCleaning before
            // they propagate.
            var cleanResult = await _registryCleanerService.CleanAsync(
                selectedIssues.Select(i => new RegistryIssueInfo
                {
                    Id = i.Id,
                    Category = i.Category,
                    KeyPath = i.KeyPath,
                    ValueName = i.ValueName,
                    CurrentValue = i.CurrentValue,
                    Description = i.Description,
                    Severity = i.Severity
                }));

            if (cleanResult.Success)
            {
                StatusMessage = $"Successfully cleaned {cleanResult.IssuesCleaned} issues";
                // All selected rows are removed whenever the service reports success, whatever
                // IssuesCleaned says; with 5 selected and 3 reported cleaned, all 5 still leave
                // the list.
                foreach (var issue in selectedIssues)
                {
                    Issues.Remove(issue);
                }
                HasIssues = Issues.Count > 0;
                OnPropertyChanged(nameof(TotalIssuesCount));
                OnPropertyChanged(nameof(SelectedIssuesCount));
                // The completion dialog appears only when the service returns a backup path;
                // otherwise only the status text reports the result.
                if (!string.IsNullOrEmpty(cleanResult.BackupPath))
                {
                    MessageBox.Show(
                        $"Successfully cleaned {cleanResult.IssuesCleaned} registry issues.\n\n" +
                        $"Backup created at:\n{cleanResult.BackupPath}",
                        "Cleanup Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            else
            {
                StatusMessage = "Clean failed: " + cleanResult.ErrorMessage;
                // On failure the rows stay in the list with their selection intact, so the clean
                // can be retried.
                MessageBox.Show(
                    "Failed to clean registry issues.\n\n" + cleanResult.ErrorMessage,
                    "Cleanup Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        finally
        {
            IsCleaning = false;
        }
    }

    [RelayCommand]
    private void SelectAllIssues()
    {
        // Setting IsSelected on each row does not change the collection, so the selected count is
        // refreshed manually after the loop.
        foreach (var issue in Issues)
        {
            issue.IsSelected = true;
        }
        OnPropertyChanged(nameof(SelectedIssuesCount));
    }

    [RelayCommand]
    private void DeselectAllIssues()
    {
        foreach (var issue in Issues)
        {
            issue.IsSelected = false;
        }
        OnPropertyChanged(nameof(SelectedIssuesCount));
    }

    [RelayCommand]
    private void SelectAllCategories()
    {
        // Only changes the checkboxes; it takes effect on the next scan, and a preset scan command
        // overwrites it again.
        foreach (var cat in Categories)
        {
            cat.IsSelected = true;
        }
    }

    [RelayCommand]
    private void DeselectAllCategories()
    {
        foreach (var cat in Categories)
        {
            cat.IsSelected = false;
        }
    }

    private bool IsCategorySelected(RegistryIssueCategoryType category)
    {
        // A category the service did not list counts as unchecked, so its scan option is false.
        return Categories.FirstOrDefault(c => c.Category == category)?.IsSelected ?? false;
    }
}

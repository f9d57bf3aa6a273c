/*
 * Backs the Startup Manager page: it reads startup entries and scheduled tasks from
 * IStartupManagerService, wraps each in a display view model, and lets the user enable, disable or
 * delete the selected entry, toggle the selected task, or show an entry's file in Explorer.
 * Loading starts when the view model is built, and each action works on the row held in
 * SelectedStartupItem or SelectedTask. Every service call sets IsLoading and StatusMessage before
 * awaiting and clears IsLoading in a finally block. After a successful change the row object is
 * updated in place rather than reloaded, so the enabled and disabled counts are raised by hand.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;

namespace SystemCare.ViewModels;

/// <summary>
/// ViewModel for the Startup Manager page.
/// </summary>
public partial class StartupManagerViewModel : ObservableObject
{
    /// <summary>
    /// Resolved from the application's service container in the constructor rather than passed in,
    /// so App.Services must be built before this view model is created.
    /// </summary>
    private readonly IStartupManagerService _startupService;

    /// <summary>
    /// Replaced as a whole on each load rather than cleared and refilled, so bindings see one
    /// StartupItems change; a delete removes a single row in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<StartupItemViewModel> _startupItems = new();

    [ObservableProperty]
    private ObservableCollection<ScheduledTaskViewModel> _scheduledTasks = new();

    /// <summary>
    /// Target of the toggle, delete and open-location commands, each of which returns at once when
    /// it is null.
    /// </summary>
    [ObservableProperty]
    private StartupItemViewModel? _selectedStartupItem;

    [ObservableProperty]
    private ScheduledTaskViewModel? _selectedTask;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Both counts scan StartupItems on every read, and nothing raises them when the collection or
    /// an item's IsEnabled changes, so each command that alters either raises their change events
    /// itself. Example: three items with two enabled give 2 and 1.
    /// </summary>
    public int EnabledStartupCount => StartupItems.Count(i => i.IsEnabled);
    public int DisabledStartupCount => StartupItems.Count(i => !i.IsEnabled);

    public StartupManagerViewModel()
    {
        _startupService = App.Services.GetRequiredService<IStartupManagerService>();
        // LoadDataCommand is the command the toolkit generates for LoadDataAsync; a constructor
        // cannot await, so the load is started and its task discarded, and errors inside its try
        // block end up in StatusMessage.
        _ = LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading startup items...";

        try
        {
            var items = await _startupService.GetStartupItemsAsync();
            StartupItems = new ObservableCollection<StartupItemViewModel>(
                items.Select(i => new StartupItemViewModel
                {
                    Id = i.Id,
                    Name = i.Name,
                    Command = i.Command,
                    Location = i.Location,
                    LocationType = i.LocationType,
                    Publisher = i.Publisher,
                    IsEnabled = i.IsEnabled,
                    Impact = i.Impact,
                    FilePath = i.FilePath,
                    FileExists = i.FileExists
                }));

            StatusMessage = "Loading scheduled tasks...";
            // Startup items are assigned before this call, so if fetching tasks throws, the new
            // startup list stays while ScheduledTasks keeps its previous contents.
            var tasks = await _startupService.GetScheduledTasksAsync();
            ScheduledTasks = new ObservableCollection<ScheduledTaskViewModel>(
                tasks.Select(t => new ScheduledTaskViewModel
                {
                    Name = t.Name,
                    Path = t.Path,
                    Description = t.Description,
                    Author = t.Author,
                    IsEnabled = t.IsEnabled,
                    State = t.State,
                    NextRunTime = t.NextRunTime,
                    LastRunTime = t.LastRunTime
                }));

            // Example: twelve entries and five tasks read "Found 12 startup items, 5 scheduled
            // tasks".
            StatusMessage = $"Found {StartupItems.Count} startup items, {ScheduledTasks.Count} scheduled tasks";
            OnPropertyChanged(nameof(EnabledStartupCount));
            OnPropertyChanged(nameof(DisabledStartupCount));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleStartupItemAsync()
    {
        if (SelectedStartupItem == null) return;
        // Kept for after the await, when another row may be selected or a reload may have cleared
        // the selection.
        var item = SelectedStartupItem;

        // The requested state is the inverse of the current one. The action word also builds the
        // messages by appending "d", so "disable" becomes "Successfully disabled".
        var newState = !SelectedStartupItem.IsEnabled;
        var action = newState ? "enable" : "disable";

        IsLoading = true;
        StatusMessage = $"Trying to {action} {SelectedStartupItem.Name}...";

        try
        {
            var success = await _startupService.SetStartupItemEnabledAsync(SelectedStartupItem.Id, newState);
            if (success)
            {
                // Only the local row changes, and only when the service reports success; setting
                // IsEnabled also refreshes that row's StatusDisplay.
                item.IsEnabled = newState;
                StatusMessage = $"Successfully {action}d {item.Name}";
                OnPropertyChanged(nameof(EnabledStartupCount));
                OnPropertyChanged(nameof(DisabledStartupCount));
            }
            else
            {
                StatusMessage = $"Failed to {action} {item.Name}";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteStartupItemAsync()
    {
        if (SelectedStartupItem == null) return;

        // The modal confirmation runs before any state changes; any answer other than Yes returns
        // without calling the service.
        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to delete the startup entry '{SelectedStartupItem.Name}'?\n\nThis will prevent the program from starting automatically.",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes) return;
        var item = SelectedStartupItem;

        IsLoading = true;
        StatusMessage = $"Deleting {SelectedStartupItem.Name}...";

        try
        {
            var success = await _startupService.DeleteStartupItemAsync(SelectedStartupItem.Id);
            if (success)
            {
                // The item taken before the await is removed, as the selection may have moved to
                // another row or been cleared meanwhile.
                StartupItems.Remove(item);
                // With the selection cleared, the commands that need a row do nothing until the
                // user picks another.
                SelectedStartupItem = null;
                StatusMessage = "Startup entry deleted";
                OnPropertyChanged(nameof(EnabledStartupCount));
                OnPropertyChanged(nameof(DisabledStartupCount));
            }
            else
            {
                StatusMessage = "Failed to delete startup entry";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleScheduledTaskAsync()
    {
        if (SelectedTask == null) return;
        var task = SelectedTask;

        // Same inversion as for startup items, keyed by the task's Path instead of an Id.
        var newState = !SelectedTask.IsEnabled;
        var action = newState ? "enable" : "disable";

        IsLoading = true;
        StatusMessage = $"Trying to {action} {SelectedTask.Name}...";

        try
        {
            var success = await _startupService.SetScheduledTaskEnabledAsync(SelectedTask.Path, newState);
            if (success)
            {
                task.IsEnabled = newState;
                // The displayed state is set locally to Ready or Disabled rather than read back,
                // so the row shows the requested state until the next load replaces it.
                task.State = newState ? ScheduledTaskState.Ready : ScheduledTaskState.Disabled;
                StatusMessage = $"Successfully {action}d {task.Name}";
            }
            else
            {
                StatusMessage = $"Failed to {action} {task.Name}";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenFileLocation()
    {
        // Entries without a resolved file path are skipped.
        if (SelectedStartupItem == null || string.IsNullOrEmpty(SelectedStartupItem.FilePath)) return;

        try
        {
            // Example: C:\Tools\app.exe gives C:\Tools, and Explorer then opens that folder with
            // app.exe highlighted. If the folder is missing, nothing happens and no message is
            // shown.
            var directory = Path.GetDirectoryName(SelectedStartupItem.FilePath);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                // The path is quoted so any spaces in it stay part of the one /select argument.
                Process.Start("explorer.exe", $"/select,\"{SelectedStartupItem.FilePath}\"");
            }
        }
        catch (Exception ex)
        {
            // A failure to start Explorer is reported in a dialog rather than in the status line.
            System.Windows.MessageBox.Show($"Could not open file location.\n\n{ex.Message}", "Error", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// Startup item for display.
/// </summary>
public partial class StartupItemViewModel : ObservableObject
{
    /// <summary>
    /// Only IsEnabled raises change notifications, and it also refreshes StatusDisplay; the other
    /// properties are set once from service data and never notify.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusDisplay))]
    private bool _isEnabled;

    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public StartupLocation LocationType { get; set; }
    public string Publisher { get; set; } = string.Empty;
    public StartupImpact Impact { get; set; }
    public string? FilePath { get; set; }
    public bool FileExists { get; set; }

    /// <summary>
    /// Any value other than the three named ones shows as Unknown.
    /// </summary>
    public string ImpactDisplay => Impact switch
    {
        StartupImpact.High => "High",
        StartupImpact.Medium => "Medium",
        StartupImpact.Low => "Low",
        _ => "Unknown"
    };

    public string StatusDisplay => IsEnabled ? "Enabled" : "Disabled";
}

/// <summary>
/// Scheduled task for display.
/// </summary>
public partial class ScheduledTaskViewModel : ObservableObject
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;

    /// <summary>
    /// Setting IsEnabled notifies only itself; the state text follows State, which the toggle
    /// command sets alongside it.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateDisplay))]
    private ScheduledTaskState _state;

    public DateTime? NextRunTime { get; set; }
    public DateTime? LastRunTime { get; set; }

    /// <summary>
    /// States other than the four named ones show as Unknown.
    /// </summary>
    public string StateDisplay => State switch
    {
        ScheduledTaskState.Ready => "Ready",
        ScheduledTaskState.Running => "Running",
        ScheduledTaskState.Disabled => "Disabled",
        ScheduledTaskState.Queued => "Queued",
        _ => "Unknown"
    };

    /// <summary>
    /// "g" gives the short date and short time in the current culture; a missing next run shows N/A
    /// and a missing last run shows Never.
    /// </summary>
    public string NextRunDisplay => NextRunTime?.ToString("g") ?? "N/A";
    public string LastRunDisplay => LastRunTime?.ToString("g") ?? "Never";
}

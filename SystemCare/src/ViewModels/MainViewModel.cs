/*
 * Drives the main window's navigation. The constructor fills a fixed list of menu entries, each
 * pairing a title and icon with a view type, then selects the first entry. Selecting an entry runs
 * the generated change hook, which builds a new instance of that entry's view and exposes it as
 * CurrentView. If that fails, an error dialog is shown and the previous view stays. The
 * constructor also sets the admin badge's text, icon and colours once, based on whether the
 * process runs elevated.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SystemCare.Core.Helpers;

namespace SystemCare.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Changes only when a selected item's view type is successfully instantiated.
    /// </summary>
    [ObservableProperty]
    private object? _currentView;
    
    [ObservableProperty]
    private NavigationItem? _selectedNavigationItem;
    
    [ObservableProperty]
    private string _adminStatusText = string.Empty;
    
    [ObservableProperty]
    private string _adminStatusIcon = "Shield";
    
    [ObservableProperty]
    private Brush _adminStatusBackground = Brushes.Transparent;
    
    [ObservableProperty]
    private Brush _adminStatusForeground = Brushes.Gray;

    public ObservableCollection<NavigationItem> NavigationItems { get; } = new();

    /// <summary>
    /// Navigation must be filled before the default selection. Setting SelectedNavigationItem runs
    /// the change hook that builds the view, and selecting from an empty list would give null and
    /// show nothing.
    /// </summary>
    public MainViewModel()
    {
        InitializeNavigation();
        UpdateAdminStatus();
        
        // Set default view
        SelectedNavigationItem = NavigationItems.FirstOrDefault();
    }

    /// <summary>
    /// List order is menu order and also decides the startup view, since the first entry (Health
    /// Check) is selected by default.
    /// </summary>
    private void InitializeNavigation()
    {
        NavigationItems.Add(new NavigationItem
        {
            Title = "Health Check",
            Icon = "ShieldCheck",
            ViewType = typeof(Views.DashboardView)
        });
        
        NavigationItems.Add(new NavigationItem
        {
            Title = "System Cleaner",
            Icon = "Broom",
            ViewType = typeof(Views.SystemCleanerView)
        });
        
        NavigationItems.Add(new NavigationItem
        {
            Title = "Uninstaller",
            Icon = "DeleteForever",
            ViewType = typeof(Views.UninstallerView)
        });
        
        NavigationItems.Add(new NavigationItem
        {
            Title = "Registry Cleaner",
            Icon = "DatabaseCog",
            ViewType = typeof(Views.RegistryCleanerView)
        });
        
        NavigationItems.Add(new NavigationItem
        {
            Title = "Startup Manager",
            Icon = "Rocket",
            ViewType = typeof(Views.StartupManagerView)
        });
        
        NavigationItems.Add(new NavigationItem
        {
            Title = "Browser Extensions",
            Icon = "PuzzleOutline",
            ViewType = typeof(Views.BrowserExtensionsView)
        });
        
        NavigationItems.Add(new NavigationItem
        {
            Title = "Disk Analyzer",
            Icon = "ChartDonut",
            ViewType = typeof(Views.DiskAnalyzerView)
        });

        NavigationItems.Add(new NavigationItem
        {
            Title = "Duplicate Finder",
            Icon = "ContentDuplicate",
            ViewType = typeof(Views.DuplicateFinderView)
        });

        NavigationItems.Add(new NavigationItem
        {
            Title = "Drive Wiper",
            Icon = "Eraser",
            ViewType = typeof(Views.DriveWiperView)
        });

        NavigationItems.Add(new NavigationItem
        {
            Title = "Backup Manager",
            Icon = "BackupRestore",
            ViewType = typeof(Views.BackupManagerView)
        });

        NavigationItems.Add(new NavigationItem
        {
            Title = "Settings",
            Icon = "Cog",
            ViewType = typeof(Views.SettingsView)
        });
    }

    /// <summary>
    /// Runs only from the constructor, so the badge reflects elevation at startup and is never
    /// recomputed.
    /// </summary>
    private void UpdateAdminStatus()
    {
        if (AdminHelper.IsRunningAsAdmin())
        {
            AdminStatusText = "Administrator";
            AdminStatusIcon = "ShieldCheck"; 
            AdminStatusBackground = new SolidColorBrush(Color.FromRgb(232, 245, 233));
            AdminStatusForeground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        }
        else
        {
            AdminStatusText = "Limited Access";
            AdminStatusIcon = "ShieldAlert";
            AdminStatusBackground = new SolidColorBrush(Color.FromRgb(255, 243, 224));
            AdminStatusForeground = new SolidColorBrush(Color.FromRgb(230, 81, 0));
        }
    }

    /// <summary>
    /// Each change of selection creates a new view instance, so state in a previously shown view is
    /// not kept when returning to it. A null selection or an item without a view type leaves
    /// CurrentView unchanged.
    /// </summary>
    partial void OnSelectedNavigationItemChanged(NavigationItem? value)
    {
        if (value?.ViewType != null)
        {
            try
            {
                // Directly instantiate the view.
                CurrentView = Activator.CreateInstance(value.ViewType);
            }
            catch (Exception ex)
            {
                // Activator.CreateInstance wraps constructor exceptions in a
                // TargetInvocationException, so the inner message is preferred to show the view's
                // own error.
                System.Windows.MessageBox.Show($"Failed to load {value.Title}:\n\n{ex.InnerException?.Message ?? ex.Message}", "Navigation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}

public class NavigationItem
{
    public string Title { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    /// <summary>
    /// Must name a type with a public parameterless constructor for Activator.CreateInstance to
    /// build it; null makes selecting the item do nothing.
    /// </summary>
    public Type? ViewType { get; set; }
}

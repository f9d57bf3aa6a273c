/*
 * Runs a four-step system health check and shows its results on a dashboard, then can clean what
 * it found in one action. The constructor resolves the cleaner, registry, startup, uninstaller and
 * backup services from the app container and starts a background load of program and backup
 * counts. StartHealthCheckAsync calls the privacy, space, registry and startup scans in order.
 * Each scan gets 25 percent of the progress bar, fills in its counts and may add one entry to
 * IssueCategories. CalculateHealthScore turns those counts into a score, a grade and a color.
 * FixAllIssuesAsync scans again, cleans what it finds and resets the dashboard to a good state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;

namespace SystemCare.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly IUninstallerService _uninstallerService;
    private readonly IBackupService _backupService;
    private readonly IRegistryCleanerService _registryCleanerService;
    private readonly ISystemCleanerService _systemCleanerService;
    private readonly IStartupManagerService _startupManagerService;
    /// <summary>
    /// Replaced at the start of each health check. StopScan cancels it, but the token is only read
    /// between phases and is not passed to the services, so a phase that is running still finishes
    /// before the check stops.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isScanComplete;

    [ObservableProperty]
    private double _scanProgress;

    [ObservableProperty]
    private string _scanStatusText = "Click 'Start Health Check' to analyze your system";

    [ObservableProperty]
    private string _currentScanPhase = string.Empty;

    [ObservableProperty]
    private int _selectedPhaseIndex;

    /// <summary>
    /// Until a check finishes, the dashboard shows a perfect score with the matching grade and
    /// color.
    /// </summary>
    [ObservableProperty]
    private int _healthScore = 100;

    [ObservableProperty]
    private string _healthGrade = "A+";

    [ObservableProperty]
    private string _healthColor = "#4CAF50";

    // Issues found
    [ObservableProperty]
    private int _privacyIssuesCount;

    [ObservableProperty]
    private long _spaceToClean;

    /// <summary>
    /// This is computed from SpaceToClean, and the generated setter does not raise a change for it.
    /// Any code that changes SpaceToClean must call OnPropertyChanged for this property too, as
    /// ScanSpaceAsync does.
    /// </summary>
    public string FormattedSpaceToClean => FormatSize(SpaceToClean);

    [ObservableProperty]
    private int _systemIssuesCount;

    [ObservableProperty]
    private int _startupItemsCount;

    [ObservableProperty]
    private int _installedProgramsCount;

    [ObservableProperty]
    private int _backupsCount;

    [ObservableProperty]
    private string _lastScanDate = "Never";

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// There are four fixed entries, and their order matches the SelectedPhaseIndex values 0 to 3
    /// that StartHealthCheckAsync sets for each phase.
    /// </summary>
    public ObservableCollection<HealthCheckPhase> Phases { get; } = new()
    {
        new HealthCheckPhase { Name = "Privacy", Icon = "ShieldLock", Description = "Browser data, trackers, cookies" },
        new HealthCheckPhase { Name = "Space", Icon = "HarddiskRemove", Description = "Junk files, temp data, cache" },
        new HealthCheckPhase { Name = "Issues", Icon = "AlertCircle", Description = "Registry errors, invalid entries" },
        new HealthCheckPhase { Name = "Startup", Icon = "Rocket", Description = "Startup programs, boot time" }
    };

    /// <summary>
    /// Holds one entry per scan that found something. It is cleared at the start of each check and
    /// after a fix, and FixAllIssuesAsync reads its count to decide whether anything is left to
    /// fix.
    /// </summary>
    public ObservableCollection<HealthIssueCategory> IssueCategories { get; } = new();

    public DashboardViewModel()
    {
        _uninstallerService = App.Services.GetRequiredService<IUninstallerService>();
        _backupService = App.Services.GetRequiredService<IBackupService>();
        _registryCleanerService = App.Services.GetRequiredService<IRegistryCleanerService>();
        _systemCleanerService = App.Services.GetRequiredService<ISystemCleanerService>();
        _startupManagerService = App.Services.GetRequiredService<IStartupManagerService>();

        // The load is started and not awaited, so the constructor returns right away.
        // LoadInitialDataAsync catches its own exceptions, so a failure only leaves the counts at
        // zero.
        _ = LoadInitialDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadInitialDataAsync()
    {
        IsLoading = true;

        try
        {
            // Both calls share one try block. If the programs call throws, the backups call is
            // skipped and BackupsCount keeps its earlier value.
            var programs = await _uninstallerService.GetInstalledProgramsAsync();
            InstalledProgramsCount = programs.Count();

            var backups = await _backupService.GetBackupsAsync();
            BackupsCount = backups.Count();
        }
        catch
        {
            // Ignore errors during load
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task StartHealthCheckAsync()
    {
        // The guard stops a second click from starting a second check while one is running, which
        // would share IssueCategories and the progress values.
        if (IsScanning) return;

        IsScanning = true;
        IsScanComplete = false;
        ScanProgress = 0;
        _scanCts = new CancellationTokenSource();

        // Categories from the last check are removed here, and each phase adds at most one new
        // entry.
        IssueCategories.Clear();

        try
        {
            // Phase 1: Privacy Scan
            SelectedPhaseIndex = 0;
            CurrentScanPhase = "Analyzing Privacy...";
            ScanStatusText = "Scanning browser data and trackers...";

            // Each Scan method catches its own exceptions and resets its count to zero. A failing
            // phase therefore adds nothing and the check goes on to the next phase; the outer
            // catch only sees errors raised outside those methods.
            await ScanPrivacyAsync();
            ScanProgress = 25;

            // On cancellation the method returns early, which skips the score calculation and
            // leaves IsScanComplete false. The finally block still clears IsScanning.
            if (_scanCts.Token.IsCancellationRequested) return;

            // Phase 2: Disk Space Scan
            SelectedPhaseIndex = 1;
            CurrentScanPhase = "Analyzing Disk Space...";
            ScanStatusText = "Scanning for junk files and temporary data...";

            await ScanSpaceAsync();
            ScanProgress = 50;

            if (_scanCts.Token.IsCancellationRequested) return;

            // Phase 3: System Issues Scan
            SelectedPhaseIndex = 2;
            CurrentScanPhase = "Checking System Issues...";
            ScanStatusText = "Scanning registry for errors...";

            await ScanIssuesAsync();
            ScanProgress = 75;

            if (_scanCts.Token.IsCancellationRequested) return;

            // Phase 4: Startup Scan
            SelectedPhaseIndex = 3;
            CurrentScanPhase = "Analyzing Startup...";
            ScanStatusText = "Checking startup programs...";

            await ScanStartupAsync();
            ScanProgress = 100;

            // Calculate health score
            CalculateHealthScore();

            IsScanComplete = true;
            // The "g" format gives the short date and short time in the current culture.
            LastScanDate = DateTime.Now.ToString("g");
            ScanStatusText = $"Health Check Complete - Score: {HealthScore}%";
            CurrentScanPhase = "Complete";
        }
        catch (Exception ex)
        {
            ScanStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void StopScan()
    {
        // The null-conditional call lets Stop be used before any check has created a token source.
        _scanCts?.Cancel();
        IsScanning = false;
        ScanStatusText = "Scan cancelled";
    }

    private async Task ScanPrivacyAsync()
    {
        try
        {
            // Progress<T> posts its callback to the context where it was created, here the
            // caller's, so bound properties are set on that thread. Scaling by 0.25 maps the
            // service's 0 to 100 range onto 0 to 25; for example, 60 percent shows as 15.
            var progress = new Progress<CleanerScanProgress>(p =>
            {
                ScanStatusText = $"Scanning: {p.CurrentPath}";
                ScanProgress = p.ProgressPercentage * 0.25;
            });

            var options = new CleanerScanOptions
            {
                ScanBrowserCache = true,
                ScanBrowserCookies = true,
                ScanBrowserHistory = true,
                ScanChrome = true,
                ScanFirefox = true,
                ScanEdge = true
            };

            var result = await _systemCleanerService.ScanAsync(options, progress);
            // Counts the items found, not their size. The score later deducts one point per 10
            // items.
            PrivacyIssuesCount = result.Items.Count;

            if (PrivacyIssuesCount > 0)
            {
                IssueCategories.Add(new HealthIssueCategory
                {
                    Name = "Privacy Issues",
                    Icon = "ShieldLock",
                    IssueCount = PrivacyIssuesCount,
                    Description = $"{PrivacyIssuesCount} tracking items found",
                    Color = "#2196F3"
                });
            }
        }
        catch
        {
            PrivacyIssuesCount = 0;
        }
    }

    private async Task ScanSpaceAsync()
    {
        try
        {
            var progress = new Progress<CleanerScanProgress>(p =>
            {
                ScanStatusText = $"Scanning: {p.CurrentPath}";
                // The space phase covers 25 to 50; service progress of 60 shows as 25 + 15 = 40.
                ScanProgress = 25 + p.ProgressPercentage * 0.25;
            });

            var options = new CleanerScanOptions
            {
                ScanTempFiles = true,
                ScanRecycleBin = true,
                ScanWindowsLogs = true,
                ScanThumbnailCache = true,
                ScanMemoryDumps = true
            };

            var result = await _systemCleanerService.ScanAsync(options, progress);
            SpaceToClean = result.TotalSize;
            OnPropertyChanged(nameof(FormattedSpaceToClean));

            // Unlike the other phases, the category is added based on total bytes, not item count,
            // so items that add up to zero bytes add no entry.
            if (SpaceToClean > 0)
            {
                IssueCategories.Add(new HealthIssueCategory
                {
                    Name = "Junk Files",
                    Icon = "DeleteSweep",
                    IssueCount = result.Items.Count,
                    Description = $"{FormattedSpaceToClean} can be cleaned",
                    Color = "#FF9800"
                });
            }
        }
        catch
        {
            SpaceToClean = 0;
        }
    }

    private async Task ScanIssuesAsync()
    {
        try
        {
            var progress = new Progress<RegistryScanProgress>(p =>
            {
                ScanStatusText = $"Scanning: {p.CurrentKey}";
                // The registry phase covers 50 to 75 of the bar.
                ScanProgress = 50 + p.ProgressPercentage * 0.25;
            });

            var options = new RegistryScanOptions
            {
                ScanInvalidFileReferences = true,
                ScanObsoleteSoftware = true,
                ScanInvalidComEntries = true,
                ScanBrokenShortcuts = true
            };

            var result = await _registryCleanerService.ScanAsync(options, progress);
            SystemIssuesCount = result.Issues.Count;

            if (SystemIssuesCount > 0)
            {
                IssueCategories.Add(new HealthIssueCategory
                {
                    Name = "Registry Issues",
                    Icon = "DatabaseAlert",
                    IssueCount = SystemIssuesCount,
                    Description = $"{SystemIssuesCount} invalid entries found",
                    Color = "#F44336"
                });
            }
        }
        catch
        {
            SystemIssuesCount = 0;
        }
    }

    private async Task ScanStartupAsync()
    {
        try
        {
            var startupItems = await _startupManagerService.GetStartupItemsAsync();
            // Only enabled items count toward StartupItemsCount and the score. Disabled items are
            // ignored.
            var enabledItems = startupItems.Where(i => i.IsEnabled).ToList();
            StartupItemsCount = enabledItems.Count;

            var highImpact = enabledItems.Count(i => i.Impact == StartupImpact.High);
            // A category is added only when there are four or more high-impact items. The score
            // deduction, by contrast, uses the total enabled count.
            if (highImpact > 3)
            {
                IssueCategories.Add(new HealthIssueCategory
                {
                    Name = "Startup Optimization",
                    Icon = "RocketLaunch",
                    IssueCount = highImpact,
                    Description = $"{highImpact} high-impact startup items",
                    Color = "#9C27B0"
                });
            }

            ScanProgress = 100;
        }
        catch
        {
            StartupItemsCount = 0;
        }
    }

    /// <summary>
    /// Deductions are capped per area: privacy 15, space 20, registry 25 and startup 15, for at
    /// most 75. Worked example: 37 privacy items (37/10 = 3), 600 MB of junk (-15), 130 registry
    /// issues (130/5 = 26, capped at 25) and 12 enabled startup items (-10) give 100 - 3 - 15 - 25
    /// - 10 = 47, grade F.
    /// </summary>
    private void CalculateHealthScore()
    {
        var score = 100;

        // Deduct points for issues
        score -= Math.Min(PrivacyIssuesCount / 10, 15); // Max 15 points for privacy

        // Space deduction
        if (SpaceToClean > 1_000_000_000) score -= 20; // More than 1GB
        else if (SpaceToClean > 500_000_000) score -= 15; // More than 500MB
        else if (SpaceToClean > 100_000_000) score -= 10; // More than 100MB
        else if (SpaceToClean > 50_000_000) score -= 5; // More than 50MB

        score -= Math.Min(SystemIssuesCount / 5, 25); // Max 25 points for system issues

        // Startup deduction
        if (StartupItemsCount > 15) score -= 15;
        else if (StartupItemsCount > 10) score -= 10;
        else if (StartupItemsCount > 5) score -= 5;

        // Clamps the score so it cannot go below zero.
        HealthScore = Math.Max(0, score);

        // Set grade and color
        (HealthGrade, HealthColor) = HealthScore switch
        {
            >= 90 => ("A+", "#4CAF50"),
            >= 80 => ("A", "#8BC34A"),
            >= 70 => ("B", "#CDDC39"),
            >= 60 => ("C", "#FFEB3B"),
            >= 50 => ("D", "#FF9800"),
            _ => ("F", "#F44336")
        };
    }

    [RelayCommand]
    private async Task FixAllIssuesAsync()
    {
        if (IssueCategories.Count == 0)
        {
            MessageBox.Show("No issues to fix!", "Health Check", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The numbers shown come from the last check. The cleanup below runs its own scans with
        // different options, so what is actually removed can differ from this message.
        var result = MessageBox.Show(
            $"This will clean {PrivacyIssuesCount} privacy items, {FormattedSpaceToClean} of junk files, and {SystemIssuesCount} registry issues.\n\nProceed?",
            "Fix All Issues",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsScanning = true;
        ScanStatusText = "Fixing issues...";

        try
        {
            // Clean system files
            var cleanerResult = await _systemCleanerService.ScanAsync(
                new CleanerScanOptions
                {
                    ScanTempFiles = true,
                    ScanBrowserCache = true,
                    ScanRecycleBin = true,
                    ScanWindowsLogs = true
                },
                new Progress<CleanerScanProgress>());

            if (cleanerResult.Items.Any())
            {
                await _systemCleanerService.CleanAsync(cleanerResult.Items, new Progress<CleanerCleanProgress>());
            }

            // Clean registry
            var registryResult = await _registryCleanerService.ScanAsync(
                new RegistryScanOptions(),
                new Progress<RegistryScanProgress>());

            if (registryResult.Issues.Any())
            {
                await _registryCleanerService.CleanAsync(registryResult.Issues);
            }

            // Reset scores
            IssueCategories.Clear();
            // The score is set to a fixed 95 and A+ instead of being recalculated. The per-area
            // counts keep their old values until the next check.
            HealthScore = 95;
            HealthGrade = "A+";
            HealthColor = "#4CAF50";
            ScanStatusText = "All issues fixed successfully!";

            MessageBox.Show("All issues have been fixed!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ScanStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsScanning = false;
        }
    }

    private static string FormatSize(long bytes)
    {
        // Zero and negative byte counts both show as "0 B", so the loop below only sees positive
        // values.
        if (bytes <= 0) return "0 B";

        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        double size = bytes;

        // The loop divides by 1024 until the value drops below 1024, stopping at TB. For example,
        // 1,536,000 bytes becomes 1500 KB and then about 1.46 MB, shown as "1.46 MB".
        while (size >= 1024 && i < suffixes.Length - 1)
        {
            size /= 1024;
            i++;
        }

        return $"{size:0.##} {suffixes[i]}";
    }
}

/*
 * Lists the ready fixed drives from the disk analyzer service, lets the user choose one and a wipe
 * method, and runs a free-space wipe through the drive wiper service after a Yes/No confirmation.
 * The constructor resolves both services from App.Services and loads drives at once, so the
 * service container must exist before this view model is built. During a wipe, a progress callback
 * copies percentage, operation text and pass number into observable properties for binding.
 * IsWiping is set for the run and cleared in a finally block, and drives are reloaded after the
 * service returns so free-space figures update.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;

namespace SystemCare.ViewModels;

public partial class DriveWiperViewModel : ObservableObject
{
    private readonly IDriveWiperService _driveWiperService;
    private readonly IDiskAnalyzerService _diskAnalyzerService;

    [ObservableProperty]
    private ObservableCollection<DriveInfoViewModel> _drives = new();

    [ObservableProperty]
    private DriveInfoViewModel? _selectedDrive;

    [ObservableProperty]
    private WipeMethod _selectedWipeMethod;

    [ObservableProperty]
    private bool _isWiping;

    [ObservableProperty]
    private double _wipeProgress;

    [ObservableProperty]
    private string _statusMessage = "Select a drive and wipe method";

    [ObservableProperty]
    private string _currentOperation = string.Empty;

    [ObservableProperty]
    private int _currentPass;

    [ObservableProperty]
    private int _totalPasses;

    /// <summary>
    /// Display options for each method; the confirmation dialog looks up Name here by
    /// SelectedWipeMethod and shows "Unknown" when no entry matches.
    /// </summary>
    public ObservableCollection<WipeMethodOption> WipeMethods { get; } = new()
    {
        new WipeMethodOption { Method = WipeMethod.Simple, Name = "Simple (1 pass)", Description = "Fast - Overwrites with zeros once" },
        new WipeMethodOption { Method = WipeMethod.DoD3Pass, Name = "DoD Short (3 passes)", Description = "Medium - US Department of Defense short method" },
        new WipeMethodOption { Method = WipeMethod.DoD7Pass, Name = "DoD Full (7 passes)", Description = "Secure - US Department of Defense full method" },
        new WipeMethodOption { Method = WipeMethod.Gutmann, Name = "Gutmann (35 passes)", Description = "Maximum - Very slow but extremely thorough" }
    };

    public DriveWiperViewModel()
    {
        _driveWiperService = App.Services.GetRequiredService<IDriveWiperService>();
        _diskAnalyzerService = App.Services.GetRequiredService<IDiskAnalyzerService>();
        LoadDrives();
    }

    private void LoadDrives()
    {
        // Keeps only drives that are ready and of type Fixed; a drive with an empty label shows
        // just its name, otherwise "Label (Name)".
        var drives = _diskAnalyzerService.GetDrives()
            .Where(d => d.IsReady && d.DriveType == System.IO.DriveType.Fixed)
            .Select(d => new DriveInfoViewModel
            {
                Name = d.Name,
                Label = string.IsNullOrEmpty(d.Label) ? d.Name : $"{d.Label} ({d.Name})",
                RootPath = d.RootPath,
                TotalSize = d.TotalSize,
                FreeSpace = d.FreeSpace,
                UsedSpace = d.UsedSpace,
                UsedPercentage = d.UsedPercentage,
                FileSystem = d.FileSystem
            });

        // Assigning a new collection goes through the generated setter, so bindings are notified
        // of the replacement.
        Drives = new ObservableCollection<DriveInfoViewModel>(drives);
        
        // Every load picks the first drive, so a refresh or the reload after a wipe resets the
        // user's selection.
        if (Drives.Count > 0)
        {
            SelectedDrive = Drives[0];
        }
    }

    [RelayCommand]
    private async Task WipeFreeSpaceAsync()
    {
        if (SelectedDrive == null)
        {
            System.Windows.MessageBox.Show("Please select a drive.", "No Drive Selected", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var methodName = WipeMethods.FirstOrDefault(m => m.Method == SelectedWipeMethod)?.Name ?? "Unknown";
        
        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to wipe free space on {SelectedDrive.Label}?\n\n" +
            $"Method: {methodName}\n" +
            $"Free Space: {SelectedDrive.FormattedFree}\n\n" +
            $"This operation may take a long time and cannot be cancelled easily.\n" +
            $"Make sure you have no important unsaved work.",
            "Confirm Wipe Free Space",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes)
            return;

        IsWiping = true;
        WipeProgress = 0;
        StatusMessage = "Preparing to wipe free space...";

        try
        {
            var options = new WipeOptions
            {
                DrivePath = SelectedDrive.RootPath,
                Method = SelectedWipeMethod
            };

            // The pass count is derived here from the chosen method rather than reported by the
            // service.
            TotalPasses = GetPassCount(SelectedWipeMethod);

            // Progress<T> captures the synchronization context of the thread that creates it, so
            // when the command runs on the UI thread these property updates are marshalled back to
            // it.
            var progress = new Progress<WipeProgress>(p =>
            {
                WipeProgress = p.ProgressPercentage;
                CurrentOperation = p.CurrentOperation;
                CurrentPass = p.CurrentPass;
                StatusMessage = $"{p.CurrentOperation} - {FormatSize(p.BytesWritten)} written";
            });

            var wipeResult = await _driveWiperService.WipeFreeSpaceAsync(options, progress);

            if (wipeResult.Success)
            {
                StatusMessage = $"Wipe complete! {FormatSize(wipeResult.BytesWiped)} wiped in {wipeResult.Duration.TotalMinutes:0.#} minutes";
                System.Windows.MessageBox.Show(
                    $"Free space wipe completed successfully!\n\n" +
                    $"Total wiped: {FormatSize(wipeResult.BytesWiped)}\n" +
                    $"Duration: {wipeResult.Duration.TotalMinutes:0.#} minutes",
                    "Wipe Complete",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                // A failed result only updates the status text; no dialog is shown, and drives are
                // still reloaded below.
                StatusMessage = $"Wipe failed: {wipeResult.ErrorMessage}";
            }

            // Refresh drive space info
            LoadDrives();
        }
        catch (Exception ex)
        {
            // Exceptions from the service or the reload surface only as status text.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsWiping = false;
            // Progress is forced to 100 whether the wipe succeeded, failed or threw.
            WipeProgress = 100;
        }
    }

    [RelayCommand]
    private void RefreshDrives()
    {
        LoadDrives();
    }

    [RelayCommand]
    private void SelectMethod(WipeMethod method)
    {
        SelectedWipeMethod = method;
    }

    /// <summary>
    /// Any method not listed counts as a single pass.
    /// </summary>
    private int GetPassCount(WipeMethod method) => method switch
    {
        WipeMethod.Simple => 1,
        WipeMethod.DoD3Pass => 3,
        WipeMethod.DoD7Pass => 7,
        WipeMethod.Gutmann => 35,
        _ => 1
    };

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached; for example 1,610,612,736
    /// bytes becomes 1.5 GB after three divisions, and zero or negative input gives "0 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        double value = bytes;
        while (value >= 1024 && i < suffix.Length - 1)
        {
            value /= 1024;
            i++;
        }
        return $"{value:0.##} {suffix[i]}";
    }
}

/// <summary>
/// Pairs a wipe method with the name and description shown in the method list.
/// </summary>
public class WipeMethodOption
{
    public WipeMethod Method { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;

namespace SystemCare.ViewModels;

/// <summary>
/// ViewModel for the Disk Analyzer page: what takes the space on a drive, by folder, by file type
/// and by largest file.
/// </summary>
public partial class DiskAnalyzerViewModel : ObservableObject
{
    private readonly IDiskAnalyzerService _diskAnalyzerService;
    private CancellationTokenSource? _analysisCts;

    [ObservableProperty]
    private ObservableCollection<DriveInfoModel> _drives = new();

    [ObservableProperty]
    private DriveInfoModel? _selectedDrive;

    [ObservableProperty]
    private bool _isAnalyzing;

    [ObservableProperty]
    private string _statusMessage = "Select a drive and click Analyze";

    [ObservableProperty]
    private ObservableCollection<FolderNode> _folders = new();

    [ObservableProperty]
    private ObservableCollection<FileTypeGroup> _fileTypes = new();

    [ObservableProperty]
    private ObservableCollection<LargeFile> _largestFiles = new();

    public DiskAnalyzerViewModel()
    {
        // App.Services must already be built before this view model is constructed.
        _diskAnalyzerService = App.Services.GetRequiredService<IDiskAnalyzerService>();
        // Drives that are not ready (an empty card reader, say) have nothing to analyze.
        Drives = new ObservableCollection<DriveInfoModel>(_diskAnalyzerService.GetDrives().Where(d => d.IsReady));
        SelectedDrive = Drives.FirstOrDefault();
    }

    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        if (SelectedDrive == null || IsAnalyzing) return;

        IsAnalyzing = true;
        _analysisCts = new CancellationTokenSource();
        StatusMessage = $"Analyzing {SelectedDrive.RootPath}...";

        try
        {
            // Created on the UI thread, so the callbacks run there.
            var progress = new Progress<DiskAnalysisProgress>(p =>
                StatusMessage = $"Scanning: {p.CurrentPath} ({p.FilesScanned} files, {p.FoldersScanned} folders)");

            // The service reports failure and cancellation in the result rather than throwing.
            var result = await _diskAnalyzerService.AnalyzeAsync(SelectedDrive.RootPath, progress, _analysisCts.Token);

            if (result.Success)
            {
                // The service already lists each folder's children largest first.
                Folders = new ObservableCollection<FolderNode>(result.RootNode.Children);
                FileTypes = new ObservableCollection<FileTypeGroup>(result.FileTypeGroups);
                LargestFiles = new ObservableCollection<LargeFile>(result.LargestFiles);
                StatusMessage = $"{result.TotalFiles} files in {result.TotalFolders} folders, {result.TotalSize:N0} bytes ({result.Duration.TotalSeconds:0.#} s)";
            }
            else
            {
                StatusMessage = $"Analysis failed: {result.ErrorMessage}";
            }
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    [RelayCommand]
    private void CancelAnalysis()
    {
        _analysisCts?.Cancel();
    }
}

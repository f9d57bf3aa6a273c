using CommunityToolkit.Mvvm.ComponentModel;
using SystemCare.Core.Services;

namespace SystemCare.Models;

/// <summary>
/// An installed program as the Uninstaller lists it: the service's record, with a tick the page can
/// set for every row at once.
/// </summary>
[INotifyPropertyChanged]
public partial class InstalledProgram : InstalledProgramInfo
{
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// A file, folder or registry entry left behind by an uninstalled program.
/// </summary>
public class LeftoverItem : LeftoverInfo
{
    public string RelatedProgram { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
}

using CommunityToolkit.Mvvm.ComponentModel;
using SystemCare.Core.Services;

namespace SystemCare.Models;

/// <summary>
/// A detected browser; the Browser Extensions page sets ExtensionCount once its extensions are loaded.
/// </summary>
[INotifyPropertyChanged]
public partial class InstalledBrowser : InstalledBrowserInfo
{
    [ObservableProperty]
    private int _extensionCount;
}

/// <summary>
/// An extension of one browser profile, with a tick the page can set for every row at once.
/// </summary>
[INotifyPropertyChanged]
public partial class BrowserExtension : BrowserExtensionInfo
{
    [ObservableProperty]
    private bool _isSelected;
}

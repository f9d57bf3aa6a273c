using CommunityToolkit.Mvvm.ComponentModel;
using SystemCare.Core.Services;

namespace SystemCare.Models;

/// <summary>
/// A registry issue found by a scan; the page ticks and unticks issues after the scan.
/// </summary>
[INotifyPropertyChanged]
public partial class RegistryIssue : RegistryIssueInfo
{
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// How many registry categories a scan covers, from Quick (fewest) to Advanced (all); Custom keeps
/// the categories the user ticked.
/// </summary>
public enum ScanLevel
{
    Quick,
    Safe,
    Moderate,
    Advanced,
    Custom
}

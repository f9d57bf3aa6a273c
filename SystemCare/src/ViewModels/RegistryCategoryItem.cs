namespace SystemCare.ViewModels;

/// <summary>
/// A selectable registry issue category with checkbox state.
/// </summary>
public partial class RegistryCategoryItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public Core.Services.RegistryIssueCategoryType Category { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// New items start selected, so every category is included until the user unchecks it.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected = true;
}
